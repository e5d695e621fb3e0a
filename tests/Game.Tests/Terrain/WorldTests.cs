using System.Collections.Generic;
using System.Linq;
using Assets.Code.Objects;
using Assets.Code.Processors;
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
        static GameObject FencePrefab(string name)
        {
            var prefab = new GameObject(name) { tag = "Fence" };
            prefab.SetActive(false);
            prefab.AddComponent<ObjectDetails>().SetDetails(name, name, "Fence");
            UnityPlayer.RegisterResource("Test/" + name, prefab);
            prefab.SetActive(true);
            return prefab;
        }

        static GameObject Place(GameObject prefab, Coordinate at)
        {
            var go = Object.Instantiate(prefab);
            Engine.ObjectTracker.TrackObject(go);
            go.transform.position = at.ToVector3();
            return go;
        }

        static string FenceAt(Coordinate at)
        {
            return Engine.ObjectManager.ObjectInstances.Values.SelectMany(s => s)
                .Where(g => g != null && g.transform.position.ToCoordinate() == at)
                .Select(g => g.GetComponent<ObjectDetails>().ObjectName).SingleOrDefault();
        }

        [Fact]
        public void D8_FencesSwapModelsToJoinTheirNeighbours()
        {
            World.Editor();
            var line = FencePrefab("FenceLine");
            var lineZ = FencePrefab("FenceLineZ");
            var corner = FencePrefab("FenceCorner");
            var holder = new GameObject("FenceConnections");
            holder.SetActive(false);
            var processor = holder.AddComponent<ConnectedBlocksProcessor>();
            processor.validDirections = new[] { Direction.Left, Direction.Right, Direction.Front, Direction.Back };
            processor.ConnectableObjects = new[] { line, lineZ, corner };
            processor.ObjectGroup = "Fence";
            processor.connectionLookup = new ConnectionDefinitions
            {
                { new BlockConnections(Direction.Left, Direction.Right), line },
                { new BlockConnections(Direction.Front, Direction.Back), lineZ },
                { new BlockConnections(Direction.Front, Direction.Right), corner },
            };
            holder.SetActive(true);
            var a = World.Ground(2, 2);
            var front = a + new Coordinate(0, 0, 1);
            var right = a + new Coordinate(1, 0, 0);

            Place(line, a);
            UnityPlayer.Frames(3);
            Assert.Equal("FenceLine", FenceAt(a));

            Place(line, front);
            UnityPlayer.Frames(5);
            Assert.Equal("FenceLineZ", FenceAt(a));
            Assert.Equal("FenceLineZ", FenceAt(front));

            Place(line, right);
            UnityPlayer.Frames(5);
            Assert.Equal("FenceCorner", FenceAt(a));
            Assert.Equal("FenceLine", FenceAt(right));
        }

        [Fact]
        public void D9_ExposedDirtNextToGrassRegrowsGrass()
        {
            World.Editor();
            var terrain = Engine.TerrainEntity;
            var grass = Play.Id("Grass7");
            var spots = new List<Coordinate>();
            foreach (var chunk in new[] { new Coordinate(-32, 0, -32), new Coordinate(-32, 0, 0), new Coordinate(0, 0, -32), new Coordinate(0, 0, 0) })
            {
                // A hollow whose dirt floor (y 20) lies within the layers the regrowth scans, with a grass block in its middle.
                var centre = chunk + new Coordinate(3, 20, 3);
                for (int x = -1; x <= 1; x++)
                    for (int z = -1; z <= 1; z++)
                    {
                        for (int y = 21; y < 64; y++) terrain[centre.X + x, y, centre.Z + z] = new Block(0);
                        if (x != 0 || z != 0) spots.Add(centre + new Coordinate(x, 0, z));
                        if (x != 0 || z != 0) terrain[centre + new Coordinate(x, 0, z)] = new Block(Play.Id("Dirt1")); // its dirt floor
                    }
                terrain[centre] = new Block(grass);
            }
            // Covered dirt stays dirt.
            var covered = spots[0];
            terrain[covered + Coordinate.Up * 5] = new Block(Play.Id("Brick1"));

            Assert.True(World.FastUntil(() => spots.Any(s => terrain[s].ID == grass), 20000));
            Assert.Equal("Dirt", Engine.BlockManager[terrain[covered].ID].Category);
        }
    }
}
