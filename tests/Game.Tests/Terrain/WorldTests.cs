/*
 * Tests world processors that act without player input. Fences placed through the building toolbar
 * swap to models that join their neighbours, and dirt left exposed beside grass turns to grass
 * over time. FenceAt finds the placed object at a coordinate and returns its object name, or null
 * when none is there.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Objects;
using Assets.Code.Utility;
using Game.Tests.Building;
using UnityEngine;
using Xunit;

namespace Game.Tests.Terrain
{
    /// <summary>Processors that change the world by themselves: connected fences and grass regrowth.</summary>
    [Collection("Player")]
    public class WorldTests
    {
        static string FenceAt(Coordinate at)
        {
            // SingleOrDefault throws when two objects share the coordinate, so a swap that left
            // the old fence behind would fail the test.
            return Engine.ObjectManager.ObjectInstances.Values.SelectMany(s => s)
                .Where(g => g != null && g.transform.position.ToCoordinate() == at)
                .Select(g => g.GetComponent<ObjectDetails>().ObjectName).SingleOrDefault();
        }

        [Fact]
        public void FencesPlacedFromTheBuildTaskbarSwapModelsToJoinTheirNeighbours()
        {
            Tool.Editor();
            Assets.Code.Game.GameManager.GameMode = Assets.Code.Game.GameMode.New;
            var bar = Tool.OpenBuilding();
            Tool.Tap(bar, "objects");
            var a = new Coordinate(3, Play.Floor, 3);
            var front = a + new Coordinate(0, 0, 1);
            var right = a + new Coordinate(1, 0, 0);
            foreach (var at in new[] { a, front, right })
            {
                Tool.Pick(bar, "FenceWhiteRight");
                Tool.AimTop(at + Coordinate.Down);
                Tool.Click(5);
                if (at == a) Assert.Equal("FenceWhiteRight", FenceAt(a)); // alone: the placed model
                // Placing a second fence in front changes both the new fence and the first one to
                // the front-facing model.
                if (at == front) Assert.Equal(new[] { "FenceWhiteFront", "FenceWhiteFront" }, new[] { FenceAt(a), FenceAt(front) });
            }
            // With neighbours both in front and to the right, the first fence becomes a post,
            // while each neighbour keeps the model facing it.
            Assert.Equal(new[] { "FenceWhitePost", "FenceWhiteFront", "FenceWhiteRight" }, new[] { FenceAt(a), FenceAt(front), FenceAt(right) });
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void ExposedDirtNextToGrassRegrowsGrass()
        {
            World.Editor();
            var terrain = Engine.TerrainEntity;
            var grass = Play.Id("Grass7");
            var spots = new List<Coordinate>();
            // There is one hollow in each of four areas around the origin, at negative and
            // positive x and z.
            foreach (var chunk in new[] { new Coordinate(-32, 0, -32), new Coordinate(-32, 0, 0), new Coordinate(0, 0, -32), new Coordinate(0, 0, 0) })
            {
                // A hollow whose dirt floor (y 20) lies within the layers the regrowth scans, with a grass block in its middle.
                var centre = chunk + new Coordinate(3, 20, 3);
                for (int x = -1; x <= 1; x++)
                    for (int z = -1; z <= 1; z++)
                    {
                        // Everything above the floor, from y 21 to 63 across the 3x3 area, is
                        // emptied.
                        for (int y = 21; y < 64; y++) terrain[centre.X + x, y, centre.Z + z] = new Block(0);
                        if (x != 0 || z != 0) spots.Add(centre + new Coordinate(x, 0, z));
                        if (x != 0 || z != 0) terrain[centre + new Coordinate(x, 0, z)] = new Block(Play.Id("Dirt1")); // its dirt floor
                    }
                terrain[centre] = new Block(grass);
            }
            // Covered dirt stays dirt.
            var covered = spots[0];
            // A brick five blocks above the first floor spot covers it, and the asserts expect
            // that spot to remain dirt.
            terrain[covered + Coordinate.Up * 5] = new Block(Play.Id("Brick1"));

            // Regrowth is slow, so the test allows up to 20000 polls for any one spot to become
            // grass.
            Assert.True(World.FastUntil(() => spots.Any(s => terrain[s].ID == grass), 20000));
            Assert.Equal("Dirt", Engine.BlockManager[terrain[covered].ID].Category);
        }
    }
}
