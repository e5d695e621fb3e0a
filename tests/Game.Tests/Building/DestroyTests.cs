/*
 * Drives the building taskbar's destroy button with aimed clicks in the editor world, then checks
 * what left the terrain and what came back to stock. Each test starts the editor and sets blocks
 * or objects directly through Play.Build or the networked object helper. It records inventory
 * counts, then opens the taskbar, taps a tab and the destroy button, and waits two frames before
 * clicking. It then clicks one cell, or two cells that span a box. The assertions compare cells,
 * tracked objects and counts against the recorded values. The "Player" collection keeps xunit from
 * running these tests in parallel with others of that collection.
 */
using System.Linq;
using Assets.Code.Entities;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Objects;
using Assets.Code.Utility;
using UnityEngine;
using Xunit;
using static Game.Tests.Building.Play;

namespace Game.Tests.Building
{
    /// <summary>The destroy button of the building taskbar, on the flat ground of the editor world (at y 0).</summary>
    [Collection("Player")]
    public class DestroyTests
    {
        /// <summary>
        /// Counts every tracked object that still exists and carries ObjectDetails, of any kind.
        /// Unity's overloaded null check skips destroyed objects.
        /// </summary>
        static int Ladders()
        {
            return Engine.ObjectTracker.TrackedObjects.Count(g => g != null && g.GetComponent<ObjectDetails>() != null);
        }

        [Fact]
        public void DestroySlabRemovesTheBlocksAndObjectsOfTheAreaAndGivesThemBack()
        {
            Tool.Editor();
            // Four planks fill the square x 2..3, z 3..4. The fifth, at x 5, lies outside the box
            // the clicks will span.
            Play.Build(UpdateInfo.Floor, Play.Id("WoodPlank1"), C(2, Floor, 3), C(3, Floor, 3), C(2, Floor, 4), C(3, Floor, 4), C(5, Floor, 4));
            NetworkedInstanceHelper.Instance.RequestCreateObject(Play.Id("Ladder"), C(4, Floor, 4), 0);
            var planks = Tool.Count("WoodPlank1");
            var ladders = Tool.Count("Ladder");
            var bar = Tool.OpenBuilding();
            Tool.Tap(bar, "floors");
            Tool.Tap(bar, "destroyButton");
            UnityPlayer.Frames(2);
            // The top of (2,Floor,3) and the cell (4,Floor,4) span x 2..4, z 3..4 at y Floor. That
            // box holds the four planks and the ladder, but not the plank at x 5.
            Tool.AimTop(C(2, Floor, 3));
            Tool.Click();
            Tool.AimCell(C(4, Floor, 4));
            Tool.Click();

            Assert.True(new CubicIterator(C(2, Floor, 3), C(4, Floor, 4)).All(c => Engine.TerrainEntity[c].Empty));
            Assert.Equal(0, Ladders());
            Assert.Equal(Play.Id("WoodPlank1"), Tool.At(C(5, Floor, 4)));
            // Plus four because each destroyed plank goes back to stock. The ladder likewise adds
            // one.
            Assert.Equal(planks + 4, Tool.Count("WoodPlank1"));
            Assert.Equal(ladders + 1, Tool.Count("Ladder"));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void InAPlayedWorldOnlyWhatPlayersBuiltIsDestroyed()
        {
            Tool.Editor();
            // Switching mode after the editor starts makes the same world count as played.
            GameManager.GameMode = GameMode.New;
            Play.Build(UpdateInfo.Wall, Play.Id("Brick1"), C(4, Floor, 4));
            var ground = Engine.TerrainEntity[C(3, Floor - 1, 4)].ID;
            var bricks = Tool.Count("Brick1");
            var bar = Tool.OpenBuilding();
            Tool.Tap(bar, "objects");
            Tool.Tap(bar, "destroyButton");
            UnityPlayer.Frames(2);
            // The ground block under the floor layer was never built by a player, so the click
            // leaves its ID unchanged.
            Tool.AimTop(C(3, Floor - 1, 4));
            Tool.Click();
            Assert.Equal(ground, Tool.At(C(3, Floor - 1, 4)));

            // The brick came from Play.Build with a Wall edit, so it counts as a player's block
            // and is removed.
            Tool.AimTop(C(4, Floor, 4));
            Tool.Click();
            Assert.True(Engine.TerrainEntity[C(4, Floor, 4)].Empty);
            Assert.Equal(bricks + 1, Tool.Count("Brick1"));
        }

        [Fact]
        public void DestroyWallTakesAThreeHighLineAlongTheLongerAxis()
        {
            Tool.Editor();
            // A solid block of bricks, x 2..5, y Floor..Floor+3, z 3..5.
            var bricks = new CubicIterator(C(2, Floor, 3), C(5, Floor + 3, 5)).ToArray();
            Play.Build(UpdateInfo.Wall, Play.Id("Brick1"), bricks);
            var bar = Tool.OpenBuilding();
            Tool.Tap(bar, "destroyButton");
            UnityPlayer.Frames(2);
            Tool.AimTop(C(2, Floor + 3, 4));
            Tool.Click();
            Tool.AimCell(C(4, Floor + 3, 5));
            Tool.Click();
            var gone = bricks.Where(c => Engine.TerrainEntity[c].Empty).ToArray();
            // The clicks span x 2..4 (three) against z 4..5 (two), so the line runs along x at the
            // first click's z 4. It starts on the clicked top layer. Only y Floor+3 holds bricks
            // there, so the expected loss is three bricks.
            Assert.Equal(new CubicIterator(C(2, Floor + 3, 4), C(4, Floor + 3, 4)).ToArray(), gone);
        }
    }
}
