/*
 * Builds block shapes with the building taskbar in the editor world and counts the blocks that
 * result. The shapes are slab, wall, column and wall loop, plus Alt and Ctrl removal. Each test
 * picks a block, and optionally a shape button, aims at a ground top and clicks once or twice.
 * Count tallies the cells of a box that hold a named block. A wider box shows that nothing spilled
 * out, and a tight box shows that the shape was filled. Some tests also check the tracker's
 * player-change kind or the stock count.
 */
using System.Linq;
using Assets.Code.Entities;
using Assets.Code.Forge;
using Assets.Code.UI.BuildingTaskbar;
using Assets.Code.Utility;
using UnityEngine;
using Xunit;
using static Game.Tests.Building.Play;

namespace Game.Tests.Building
{
    /// <summary>The block shapes of the building taskbar, on the flat ground of the editor world (x 2..6, z 3..6, top at y 0).</summary>
    [Collection("Player")]
    public class ShapesTests
    {
        static int Count(Coordinate min, Coordinate max, string block)
        {
            // Counts cells in the inclusive box min..max whose block ID equals the named block.
            return new CubicIterator(min, max).Count(c => Tool.At(c) == Play.Id(block));
        }

        [Fact]
        public void SlabFillsTheAreaBetweenTwoClicksAsFloor()
        {
            Tool.Editor();
            var bar = Tool.OpenBuilding();
            Tool.Tap(bar, "floors");
            Tool.Pick(bar, "WoodPlank1");
            Tool.AimTop(C(2, Floor - 1, 3));
            Tool.Click();
            Tool.AimCell(C(4, Floor, 5));
            Tool.Click();

            // The box is one cell wider on every side and one layer higher. Still finding nine
            // shows that nothing spilled outside the area.
            Assert.Equal(9, Count(C(1, Floor, 2), C(5, Floor + 1, 6), "WoodPlank1"));
            // The clicks span x 2..4, z 3..5 at y Floor, 3 × 3 = 9 planks.
            Assert.Equal(9, Count(C(2, Floor, 3), C(4, Floor, 5), "WoodPlank1"));
            Assert.Equal(UpdateInfo.Floor, Engine.TerrainEntity.BlockTracker.GetPlayerChangedType(C(4, Floor, 5)));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void WallRunsAlongTheLongerAxisThreeHighAndAltTakesItDown()
        {
            Tool.Editor();
            var bar = Tool.OpenBuilding();
            Tool.Pick(bar, "Brick1");
            var stock = Tool.Count("Brick1");
            Tool.AimTop(C(2, Floor - 1, 4));
            Tool.Click();
            Tool.AimCell(C(5, Floor, 5));
            Tool.Click();
            // The span is x 2..5 (four) against z 4..5 (two), so the wall runs along x at z 4,
            // three high from Floor to Floor+2: 4 × 3 = 12.
            Assert.Equal(12, Count(C(1, Floor, 3), C(6, Floor + 3, 6), "Brick1"));
            Assert.Equal(12, Count(C(2, Floor, 4), C(5, Floor + 2, 4), "Brick1"));
            Assert.Equal(UpdateInfo.Wall, Engine.TerrainEntity.BlockTracker.GetPlayerChangedType(C(5, Floor + 2, 4)));

            // Alt: the shape starts on the block under the cursor and removes what it covers, giving the blocks back.
            UnityPlayer.HoldKey(KeyCode.LeftAlt, true);
            Tool.AimTop(C(3, Floor + 2, 4));
            Tool.Click();
            Tool.AimCell(C(4, Floor + 2, 4));
            Tool.Click();
            UnityPlayer.HoldKey(KeyCode.LeftAlt, false);
            // The Alt shape covers (3,Floor+2,4) and (4,Floor+2,4), so two bricks of the top row
            // go and ten remain.
            Assert.Equal(10, Count(C(2, Floor, 4), C(5, Floor + 2, 4), "Brick1"));
            Assert.True(Engine.TerrainEntity[C(3, Floor + 2, 4)].Empty && Engine.TerrainEntity[C(4, Floor + 2, 4)].Empty);
            // Twelve were spent building, and the two removed bricks came back.
            Assert.Equal(stock - 12 + 2, Tool.Count("Brick1"));
        }

        [Fact]
        public void ColumnIsRefusedWhereAnObjectStandsAndCtrlRemovesFromTheBlockUp()
        {
            Tool.Editor();
            var bar = Tool.OpenBuilding();
            Tool.Pick(bar, "Brick1", "columnShape");
            Tool.AimTop(C(2, Floor - 1, 3));
            Tool.Click();
            // One click builds three bricks from Floor to Floor+2. Counting up to Floor+3 shows it
            // stops there.
            Assert.Equal(3, Count(C(2, Floor, 3), C(2, Floor + 3, 3), "Brick1"));

            NetworkedInstanceHelper.Instance.RequestCreateObject(Play.Id("Ladder"), C(4, Floor, 3), 0);
            UnityPlayer.Frame();
            Tool.AimTop(C(4, Floor - 1, 3));
            Tool.Click();
            // The ladder at (4,Floor,3) occupies the column's first cell, so no brick of that
            // column is built.
            Assert.Equal(0, Count(C(4, Floor, 3), C(4, Floor + 3, 3), "Brick1"));

            // Ctrl: the column starts on the block hit (the column's top) and goes up; its blocks go back to the inventory.
            var stock = Tool.Count("Brick1");
            UnityPlayer.HoldKey(KeyCode.LeftControl, true);
            Tool.AimTop(C(2, Floor + 2, 3));
            Tool.Click();
            UnityPlayer.HoldKey(KeyCode.LeftControl, false);
            // Only the top brick sat at or above (2,Floor+2,3), so two of the three remain.
            Assert.Equal(2, Count(C(2, Floor, 3), C(2, Floor + 3, 3), "Brick1"));
            Assert.True(Engine.TerrainEntity[C(2, Floor + 2, 3)].Empty);
            Assert.Equal(stock + 1, Tool.Count("Brick1"));
        }

        [Fact]
        public void WallLoopBuildsTheFourSidesOfTheRectangle()
        {
            Tool.Editor();
            var bar = Tool.OpenBuilding();
            Tool.Pick(bar, "Brick1", "wallLoopShape");
            Tool.AimTop(C(2, Floor - 1, 3));
            Tool.Click();
            Tool.AimCell(C(5, Floor, 6));
            Tool.Click();
            // The rectangle x 2..5, z 3..6 has 4 + 4 + 2 + 2 = 12 edge cells. Three high, that
            // makes 36.
            Assert.Equal(36, Count(C(1, Floor, 2), C(6, Floor + 3, 7), "Brick1"));
            // The inner 2 by 2 cells, x 3..4, z 4..5, stay empty at every height.
            Assert.Equal(0, Count(C(3, Floor, 4), C(4, Floor + 3, 5), "Brick1"));
            Assert.Equal(UpdateInfo.Wall, Engine.TerrainEntity.BlockTracker.GetPlayerChangedType(C(5, Floor + 2, 6)));
        }
    }
}
