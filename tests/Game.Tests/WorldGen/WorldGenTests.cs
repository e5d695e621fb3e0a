using System.Collections.Generic;
using Assets.Code.Attributes;
using Assets.Code.Entities;
using Assets.Code.Plants;
using Assets.Code.TerrainGeneration;
using Assets.Code.UI;
using Assets.Code.Utility;
using UnityEngine;
using Xunit;

namespace Game.Tests.WorldGen
{
    /// <summary>World generation in the prefab editor's world (radius 8: four 32-block columns), the smallest that runs it.</summary>
    [Collection("Player")]
    public class WorldGenTests
    {
        internal static int R(float v)
        {
            return (int)System.Math.Round(v);
        }

        static IEnumerable<Coordinate> Columns(int from, int to, int step)
        {
            for (int x = from; x <= to; x += step)
                for (int z = from; z <= to; z += step)
                    yield return new Coordinate(x, 0, z);
        }

        [Fact]
        public void C1_ChunkColumnsCoverTheWorldAndGetTerrainThenMeshes()
        {
            World.Editor();
            var chunks = Engine.ChunkManager;
            Assert.Equal(4, chunks.Chunks.Length);
            Assert.Equal(4, chunks.ChunksWithTerrain);
            Assert.Equal(GenerationPass.Meshes, chunks.Pass);
            Assert.True(chunks.ProcessFinished);
            Assert.Contains(chunks.Chunks, c => c.TerrainRange.Start == new Coordinate(-32, 0, -32) && c.TerrainRange.End == new Coordinate(-1, Engine.GameManager.TerrainHeight - 1, -1));

            // The grid follows the world size: a small world is 9 x 9 columns, a medium one 13 x 13.
            chunks.ResetChunks();
            Assert.Empty(chunks.Chunks);
            chunks.WorldSize = WorldSize.Small;
            chunks.Configure();
            Assert.Equal(81, chunks.Chunks.Length);
            chunks.ResetChunks();
            chunks.WorldSize = WorldSize.Medium;
            chunks.Configure();
            Assert.Equal(169, chunks.Chunks.Length);
        }

        [Fact]
        public void C2_ColumnsAreSubsoilUnderTheClimateSurface()
        {
            World.Editor();
            var terrain = Engine.TerrainEntity;
            var biomes = Engine.BiomeManager;
            var surfaces = new HashSet<string>();
            foreach (var column in Columns(-32, 31, 7))
            {
                Coordinate top;
                Assert.True(HelperMethods.FindTopTerrainBlock(column.X, column.Z, out top));
                Assert.InRange(top.Y, terrain.GenerateHeight - 12, terrain.GenerateHeight + 12);
                var surface = biomes.ComputeSurface(column.X, column.Z).Name;
                Assert.Equal(surface, terrain[top].GetDefinition().Category);
                surfaces.Add(surface);
                Assert.Equal("Dirt", terrain[top - Coordinate.Up].GetDefinition().Category);
                Assert.Equal("Dirt", terrain[column].GetDefinition().Category);
                Assert.True(terrain[top + Coordinate.Up].Empty);
            }
            Assert.True(surfaces.Count > 1, "one surface everywhere: " + string.Join(",", surfaces));
        }

        [Fact]
        public void C4_GrassTuftsGrowOnFreshGrassOnly()
        {
            World.Editor();
            var decorations = GameObject.Find("Decorations").transform;
            var terrain = Engine.TerrainEntity;
            var plotted = decorations.childCount;
            Assert.True(plotted > 0, "no grass");
            terrain.FinishedModifying(new Coordinate(-32, 0, -32), new Coordinate(31, 127, 31), UpdateInfo.Delta);
            UnityPlayer.Frames(2);
            Assert.Equal(plotted, decorations.childCount);

            // Freshly generated terrain gets its tufts again.
            terrain.GenerateTerrain(new Coordinate(-32, 0, -32), new Coordinate(31, 127, 31), UpdateInfo.Source);
            UnityPlayer.Frames(2);
            Assert.True(decorations.childCount > plotted);
            foreach (Transform tuft in decorations)
            {
                var at = tuft.position;
                var below = new Coordinate(R(at.x), R(at.y) - 1, R(at.z));
                Assert.Equal("Grass", terrain[below].GetDefinition().Category);
                Assert.True(terrain[below + Coordinate.Up].Empty);
            }
        }

        [Fact]
        public void C5_InitialColonyArrivesWithItsStores()
        {
            var gm = World.Editor();
            var axes = Engine.GlobalInventory.ItemCount("Axe");
            Assets.Code.UI.Controls.Instance.NewGameControls();
            UnityPlayer.Frames(80);
            var kin = Engine.ObjectTracker.GetComponentsInChildren<KinInfo>();
            Assert.Equal(gm.StartingKin, kin.Length);
            Assert.NotNull(GameObject.Find("Teleporter(Clone)"));
            Assert.Equal(axes + 2, Engine.GlobalInventory.ItemCount("Axe"));
            Assert.True(World.Go("Canvas", "WelcomeDialog").activeSelf);
            var look = Engine.MainCamera.GetComponent<RtsVoxelCamera>().LookAt;
            Assert.Equal(kin[0].transform.position.x, look.x);
            Assert.Equal(kin[0].transform.position.z, look.z);
        }
    }
}
