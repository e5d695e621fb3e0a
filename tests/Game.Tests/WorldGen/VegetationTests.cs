using System.Linq;
using Assets.Code.Game;
using Assets.Code.Plants;
using Assets.Code.TerrainGeneration;
using Assets.Code.Utility;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests.WorldGen
{
    /// <summary>Vegetation in the prefab editor's world, with the biomes' plants the host ships.</summary>
    [Collection("Player")]
    public class VegetationTests
    {
        /// <summary>
        /// Tests in the same xUnit collection never run in parallel, so these tests drive the
        /// shared player one at a time.
        /// </summary>
        [Fact]
        public void PlanterFillsTheRangeButNotTheSpawnArea()
        {
            var gm = World.Editor();
            var before = Engine.ObjectTracker.transform.childCount;
            gm.TerrainMethod = TerrainGenerationMethod.Terrain;
            // The whole editor world: x and z from -32 to 31, every height below TerrainHeight.
            Engine.Planter.CreateAtRange(new CoordinateRange(new Coordinate(-32, 0, -32), new Coordinate(31, gm.TerrainHeight - 1, 31)));
            UnityPlayer.Frame();
            // The planting runs on the game's parallel worker, whose count can read empty while it still runs: wait for its plants too.
            World.Until(() => !Engine.Planter.Processing && !Engine.WorkFactory.HasWork && Object.FindObjectsOfType<Plant>().Length > 0);
            UnityPlayer.Frame();
            var plants = Object.FindObjectsOfType<Plant>();
            Assert.True(plants.Length > 0, "nothing planted");
            // Planted objects go under the object tracker, so its child count must grow.
            Assert.True(Engine.ObjectTracker.transform.childCount > before);
            foreach (var plant in plants)
            {
                var at = plant.transform.position;
                // The spawn area, x and z both from -8 to 8, must stay free of plants.
                Assert.False(Mathf.Abs(at.x) <= 8 && Mathf.Abs(at.z) <= 8, plant.name + " at the spawn " + at);
                Coordinate top;
                HelperMethods.FindTopTerrainBlock(WorldGenTests.R(at.x), WorldGenTests.R(at.z), out top);
                // Each plant stands on the block just above its column's top terrain block, with
                // positions rounded to whole blocks.
                Assert.Equal(top.Y + 1, WorldGenTests.R(at.y));
            }
        }
    }
}
