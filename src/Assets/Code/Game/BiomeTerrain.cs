using Assets.Code.TerrainGeneration;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Game
{
    /// <summary>
    /// A biome under the BiomeManager: the climate it covers, the plants that grow in it and the blocks they grow on.
    /// </summary>
    public class BiomeTerrain : MonoBehaviour
    {
        public Biome Biome;
        public FloatRange TemperatureRange = new FloatRange(0f, 1f);
        public FloatRange RainfallRange = new FloatRange(0f, 1f);
        public GameObject[] Plants = new GameObject[0];
        public string[] PlantableBlockCategories = new string[] { "Grass" };

        /// <summary>
        /// The surface block for a climate at a column of the world.
        /// </summary>
        public static Block ComputeTerrainBlock(Climate climate, int x, int z)
        {
            var biomeManager = Engine.BiomeManager;
            var surface = biomeManager.ComputeSurface(x, z);
            return biomeManager.GetBlockGradientDefinition(surface.Name).ComputeBlock(climate);
        }
    }
}
