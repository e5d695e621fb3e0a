/*
 * Places ladders with the building taskbar and checks where they land and how they turn. The
 * placement styles covered are single, auto column, perimeter and inset, plus moving a placed
 * object, refusing an occupied cell, and a tab change dropping a picked block. The Ladder helper
 * writes the chosen PlacementStyles onto the ladder prefab, then opens the object tab and picks
 * the ladder. Every ladder made after that follows those styles. Placed gathers the live tracked
 * objects with a given ObjectName, and Turn reads the yaw of an object's rotation point. Tests aim
 * at a ground top or a world point and click, then assert through Placed, Turn and the presence of
 * a Builder.
 */
using System.Linq;
using Assets.Code.Entities;
using Assets.Code.Forge;
using Assets.Code.Objects;
using Assets.Code.UI.BuildingTaskbar;
using Assets.Code.Utility;
using UnityEngine;
using Xunit;
using static Game.Tests.Building.Play;

namespace Game.Tests.Building
{
    /// <summary>Objects placed and moved with the building taskbar, on the flat ground of the editor world (at y 0).</summary>
    [Collection("Player")]
    public class ObjectsTests
    {
        /// <summary>
        /// Keeps only objects that still exist and whose ObjectDetails name matches exactly.
        /// </summary>
        static GameObject[] Placed(string name)
        {
            return Engine.ObjectTracker.TrackedObjects.Where(g => g != null && g.GetComponent<ObjectDetails>() != null && g.GetComponent<ObjectDetails>().ObjectName == name).ToArray();
        }

        static float Turn(GameObject go)
        {
            // Euler y in degrees within 0..360.
            return go.FindRotationPoint().rotation.eulerAngles.y;
        }

        [Fact]
        public void ObjectIsPlacedTurnedWithEAndMovedByClickingIt()
        {
            Tool.Editor();
            var bar = Ladder(PlacementStyle.Single);
            Tool.AimTop(C(3, Floor - 1, 4));
            // E is pressed before the click, so the ladder is placed already turned to 90.
            Tool.Press(KeyCode.E);
            Tool.Click();
            var ladder = Placed("Ladder").Single();
            Assert.Equal(C(3, Floor, 4), ladder.transform.position.ToCoordinate());
            // The last argument is xunit's precision: both values are rounded to one decimal
            // place.
            Assert.Equal(90f, Turn(ladder), 1);
            // A Single placement ends its builder after one click.
            Assert.Null(Object.FindObjectOfType<Builder>());

            // With no builder running, a click on an object picks it up; the next click sets it down there.
            Tool.Aim(ladder.transform.position + new Vector3(0.5f, 0.5f, 0.5f));
            Tool.Click();
            Assert.NotNull(Object.FindObjectOfType<Builder>());
            Tool.AimTop(C(5, Floor - 1, 5));
            Tool.Press(KeyCode.Q);
            Tool.Click();
            Assert.Equal(C(5, Floor, 5), ladder.transform.position.ToCoordinate());
            // 270 is the eulerAngles form of −90.
            Assert.Equal(270f, Turn(ladder), 1);
            Assert.Single(Placed("Ladder"));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void ABlockPickedBeforeSwitchingTabsIsNotBuiltInObjectMode()
        {
            Tool.Editor();
            var bar = Tool.OpenBuilding();
            Tool.Pick(bar, "Brick1");
            // a change of tab forgets the picked block: the objects tab starts no builder for it
            World.Click("floors");
            World.Click("objects");
            // With the block dropped, no builder is running on the objects tab.
            Assert.Null(Object.FindObjectOfType<Builder>());
        }

        /// <summary>The building taskbar in object mode with a ladder picked, the ladder placed as the given styles allow.</summary>
        static BuildingTaskbar Ladder(params PlacementStyle[] styles)
        {
            // Assigns the styles to the prefab itself, so every ladder made afterwards uses them.
            Engine.ObjectManager.GetPrefab(new Block(Play.Id("Ladder"))).GetComponent<ObjectDetails>().PlacementStyles = styles;
            var bar = Tool.OpenBuilding();
            Tool.Tap(bar, "objects");
            Tool.Pick(bar, "Ladder");
            return bar;
        }

        [Fact]
        public void AnObjectIsRefusedWhereAnotherObjectStands()
        {
            Tool.Editor();
            NetworkedInstanceHelper.Instance.RequestCreateObject(Play.Id("Ladder"), C(3, Floor, 4), 0);
            Ladder(PlacementStyle.Single);
            Tool.AimTop(C(3, Floor - 1, 4));
            Tool.Click();
            Assert.Single(Placed("Ladder"));
            Assert.NotNull(Object.FindObjectOfType<Builder>());
            // The refused placement leaves the builder running, with its preview shape coloured
            // red.
            Assert.Equal(Color.red, Object.FindObjectOfType<ObjectSingleShape>().GetComponentInChildren<MeshRenderer>().material.color);

            Tool.AimTop(C(4, Floor - 1, 4));
            Tool.Click();
            // A free cell accepts the same ladder, making two.
            Assert.Equal(2, Placed("Ladder").Length);
        }

        [Fact]
        public void AutoColumnRunsFromTheWallFaceDownToTheGroundFacingOut()
        {
            Tool.Editor();
            Play.Build(UpdateInfo.Wall, Play.Id("Brick1"), C(5, Floor, 4), C(5, Floor + 1, 4), C(5, Floor + 2, 4));
            // The camera looks east at the west face of the brick column at x 5, z 4.
            Tool.View(new Vector3(2, Floor + 2, 4.5f), 90, 25, 10); // looking east at the wall's west face
            Ladder(PlacementStyle.AutoColumn);
            // x 4.99 is just west of that face, at height Floor+2.5, so the aim hits brick
            // (5,Floor+2,4).
            Tool.Aim(new Vector3(4.99f, Floor + 2.5f, 4.5f));
            Tool.Click();
            var ladders = Placed("Ladder");
            // The ladders run down x 4, z 4 from Floor+2 to the ground at Floor, three in all,
            // each turned 90 to face out of the wall.
            Assert.Equal(new[] { Floor, Floor + 1, Floor + 2 }, ladders.Select(l => l.transform.position.ToCoordinate()).Where(c => c.X == 4 && c.Z == 4).Select(c => c.Y).OrderBy(y => y));
            Assert.Equal(3, ladders.Length);
            Assert.All(ladders, l => Assert.Equal(90f, Turn(l), 1));
        }

        [Fact]
        public void PerimeterPlacesObjectsAroundTheRectangleOnly()
        {
            Tool.Editor();
            Ladder(PlacementStyle.Perimeter);
            // The two clicks span x 2..4, z 3..5, nine cells. The perimeter holds eight of them,
            // and centre (3,Floor,4) is left out.
            Tool.AimTop(C(2, Floor - 1, 3));
            Tool.Click();
            Tool.AimCell(C(4, Floor, 5));
            Tool.Click();
            var at = Placed("Ladder").Select(l => l.transform.position.ToCoordinate()).ToList();
            Assert.Equal(8, at.Count);
            // Distinct with eight matches means eight different cells inside the rectangle, with
            // no duplicates.
            Assert.Equal(8, at.Distinct().Count(c => c.Y == Floor && c.X >= 2 && c.X <= 4 && c.Z >= 3 && c.Z <= 5));
            Assert.DoesNotContain(C(3, Floor, 4), at);
        }

        [Fact]
        public void InsetObjectTakesTheGroundBlocksPlaceAndGivesItBackButNotAPlayersBlock()
        {
            Tool.Editor();
            // A player's brick, later used as the inset target that must be refused.
            Play.Build(UpdateInfo.Wall, Play.Id("Brick1"), C(5, Floor, 5));
            var ground = Engine.TerrainEntity[C(3, Floor - 1, 4)];
            var stock = Engine.GlobalInventory.ItemCount(ground.GetDefinition().Name);
            var bar = Ladder(PlacementStyle.SingleInset);
            // With SingleInset the ladder takes the aimed ground block's own cell, at Floor−1,
            // rather than the cell above. The removed ground block is added to stock.
            Tool.AimTop(C(3, Floor - 1, 4));
            Tool.Click();
            Assert.Equal(C(3, Floor - 1, 4), Placed("Ladder").Single().transform.position.ToCoordinate());
            Assert.True(Engine.TerrainEntity[C(3, Floor - 1, 4)].Empty);
            Assert.Equal(stock + 1, Engine.GlobalInventory.ItemCount(ground.GetDefinition().Name));

            // Picks the ladder again for the second placement.
            Tool.Pick(bar, "Ladder");
            Tool.AimTop(C(5, Floor, 5));
            Tool.Click();
            Assert.Single(Placed("Ladder"));
            // The inset onto the player's brick is refused: the brick stays and only one ladder
            // exists.
            Assert.Equal(Play.Id("Brick1"), Tool.At(C(5, Floor, 5)));
        }
    }
}
