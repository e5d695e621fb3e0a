/*
 * Checks generated worlds through the running game: the chunk grid for each world size, the layers
 * of every sampled column, the water level, the terrain types' shade colours, where grass tufts go
 * and what a new colony starts with. Most tests use the prefab editor's world from World.Editor;
 * one types a seed at the new game's seed panel. The helpers R and Columns turn positions into
 * blocks and pick sample columns; VegetationTests also uses R.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Entities;
using Assets.Code.Game;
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
        /// <summary>
        /// Rounds a world position to a block coordinate; Math.Round rounds halves to even, so 2.5
        /// gives 2 and 3.5 gives 4.
        /// </summary>
        internal static int R(float v)
        {
            return (int)System.Math.Round(v);
        }

        /// <summary>
        /// Yields columns at y 0 on an x, z grid from from to to inclusive; with -128, 127 and 9
        /// that is 29 values per axis (-128, -119, and so on up to 124), 841 columns.
        /// </summary>
        static IEnumerable<Coordinate> Columns(int from, int to, int step)
        {
            for (int x = from; x <= to; x += step)
                for (int z = from; z <= to; z += step)
                    yield return new Coordinate(x, 0, z);
        }

        [Fact]
        public void ChunkColumnsCoverTheWorldAndGetTerrainThenMeshes()
        {
            World.Editor();
            var chunks = Engine.ChunkManager;
            // The editor world runs from -32 to 31 in x and z, so 32-block columns make a 2 by 2
            // grid.
            Assert.Equal(4, chunks.Chunks.Length);
            Assert.Equal(4, chunks.ChunksWithTerrain);
            Assert.Equal(GenerationPass.Meshes, chunks.Pass);
            Assert.True(chunks.ProcessFinished);
            Assert.Contains(chunks.Chunks, c => c.TerrainRange.Start == new Coordinate(-32, 0, -32) && c.TerrainRange.End == new Coordinate(-1, Engine.GameManager.TerrainHeight - 1, -1));

            // The grid follows the world size and ends where the world does (radius 128: x, z from -128 to 127, 8 x 8
            // columns; radius 192: 12 x 12).
            chunks.ResetChunks();
            Assert.Empty(chunks.Chunks);
            chunks.WorldSize = WorldSize.Small;
            chunks.Configure();
            // 64 columns are 8 by 8 of 32 blocks, reaching x from -128 to 127.
            Assert.Equal(64, chunks.Chunks.Length);
            Assert.Equal(127, chunks.Chunks.Max(c => c.TerrainRange.End.X));
            Assert.Equal(-128, chunks.Chunks.Min(c => c.TerrainRange.Start.Z));
            chunks.ResetChunks();
            chunks.WorldSize = WorldSize.Medium;
            chunks.Configure();
            // 144 columns are 12 by 12, reaching 191.
            Assert.Equal(144, chunks.Chunks.Length);
            Assert.Equal(191, chunks.Chunks.Max(c => c.TerrainRange.End.Z));
        }

        [Fact]
        public void ColumnsAreSurfaceDirtAndStoneWithWaterUpToItsLevelInTheTerrainTypesColours()
        {
            // A new game of a fixed seed, typed at the seed panel.
            World.Menu();
            World.Click("New");
            // Waits only for the scene, not for SceneReady, so the seed panel is still open to
            // type into.
            World.Until(() => Host.Scenes.LastBuilt == "MainScene" && GameManager.Instance != null && GameManager.GameMode == GameMode.New, "the new game's scene");
            World.Frames(2);
            // The seed is typed before Translocate, so the world is built from it.
            World.Text("SeedInput", "Kin");
            World.Click("Translocate");
            World.Ready();
            var terrain = Engine.TerrainEntity;
            var biomes = Engine.BiomeManager;
            var surfaces = new HashSet<string>();
            var waterTops = new HashSet<int>();
            int land = 0;
            foreach (var column in Columns(-128, 127, 9))
            {
                Coordinate top;
                Assert.True(HelperMethods.FindTopTerrainBlock(column.X, column.Z, out top));
                Assert.True(top.Y < terrain.GenerateHeight, top.ToString()); // a selection takes no block at or above it
                var ground = top;
                while (terrain[ground].GetDefinition().Name == "Ocean") ground -= Coordinate.Up;
                if (ground != top)
                {
                    waterTops.Add(top.Y);
                    Assert.Equal("Dirt", terrain[ground].GetDefinition().Category);
                }
                else
                {
                    land++;
                    surfaces.Add(terrain[top].GetDefinition().Category);
                    Assert.Equal(biomes.ComputeSurface(column.X, column.Z).Name, terrain[top].GetDefinition().Category);
                }
                // Ground and the four blocks below it are dirt, stone starts five blocks below,
                // and the bottom block at y 0 is stone too.
                Assert.Equal("Dirt", terrain[ground - new Coordinate(0, 4, 0)].GetDefinition().Category);
                Assert.Equal("Stone", terrain[ground - new Coordinate(0, 5, 0)].GetDefinition().Category);
                Assert.Equal("Stone", terrain[column].GetDefinition().Category);
            }
            // Every water column's top is at the same height.
            Assert.Single(waterTops); // one water level
            // Of the 841 sampled columns, more than 100 must be land with at least two surface
            // categories.
            Assert.True(land > 100 && surfaces.Count > 1, land + " land columns of " + string.Join(",", surfaces));

            // Each terrain type's shades run from its own lightest to its own darkest colour.
            foreach (var type in terrain.TerrainTypes)
            {
                // Shade blocks are named type name plus 1 to Shades; shade 1 is Lightest, and the
                // last lerps by (Shades - 1) / Shades, so with 4 shades it sits 0.75 of the way to
                // Darkest.
                Assert.Equal(type.Lightest, Engine.BlockManager.GetDefinition(type.Name + 1).Colour);
                Assert.Equal(Color.Lerp(type.Lightest, type.Darkest, (type.Shades - 1f) / type.Shades), Engine.BlockManager.GetDefinition(type.Name + type.Shades).Colour);
            }
        }

        [Fact]
        public void GrassTuftsGrowOnFreshGrassOnly()
        {
            World.Editor();
            var decorations = GameObject.Find("Decorations").transform;
            var terrain = Engine.TerrainEntity;
            var plotted = decorations.childCount;
            Assert.True(plotted > 0, "no grass");
            // A Delta update over the whole world must leave the tuft count unchanged.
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
                // The block under each tuft's rounded position must be grass with nothing in the
                // block above.
                var below = new Coordinate(R(at.x), R(at.y) - 1, R(at.z));
                Assert.Equal("Grass", terrain[below].GetDefinition().Category);
                Assert.True(terrain[below + Coordinate.Up].Empty);
            }
        }

        [Fact]
        public void InitialColonyArrivesWithItsStores()
        {
            var gm = World.Editor();
            // The axes in stock beforehand, so the check below counts only what the colony brings.
            var axes = Engine.GlobalInventory.ItemCount("Axe");
            Assets.Code.UI.Controls.Instance.NewGameControls();
            // 80 frames give the colony time to arrive.
            UnityPlayer.Frames(80);
            var kin = Engine.ObjectTracker.GetComponentsInChildren<KinInfo>();
            Assert.Equal(gm.StartingKin, kin.Length);
            Assert.NotNull(GameObject.Find("Teleporter(Clone)"));
            Assert.Equal(axes + 2, Engine.GlobalInventory.ItemCount("Axe"));
            Assert.True(World.Go("Canvas", "WelcomeDialog").activeSelf);
            // The camera must look at the first kin's x and z.
            var look = Engine.MainCamera.GetComponent<RtsVoxelCamera>().LookAt;
            Assert.Equal(kin[0].transform.position.x, look.x);
            Assert.Equal(kin[0].transform.position.z, look.z);
        }
    }
}
