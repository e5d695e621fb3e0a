using System.Collections.Generic;
using Assets.Code.Game;
using Assets.Code.Terrain;
using Assets.Code.TerrainGeneration;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// MainScene's terrain data, held on the TerrainEntity (terrain types) and the BiomeManager (gradients,
    /// distribution curve and the biomes as its children).
    /// </summary>
    public static class TerrainPresets
    {
        /// <summary>
        /// The terrain types: TerrainEntity registers the blocks Name1 .. NameShades of category Name for each.
        /// </summary>
        public static List<TerrainDefinition> TerrainTypes()
        {
            return new List<TerrainDefinition>
            {
                Terrain("Grass", "Grass", 100, new Color(0.55f, 0.78f, 0.3f), new Color(0.18f, 0.42f, 0.12f)),
                Terrain("Dirt", "Dirt", 32, new Color(0.58f, 0.42f, 0.27f), new Color(0.36f, 0.25f, 0.15f)),
                Terrain("Default Sand", "Sand", 32, new Color(0.93f, 0.86f, 0.6f), new Color(0.8f, 0.7f, 0.45f)),
                Terrain("Snow", "Snow", 32, new Color(1f, 1f, 1f), new Color(0.82f, 0.88f, 0.95f)),
                Terrain("Stone", "Stone", 32, new Color(0.62f, 0.62f, 0.6f), new Color(0.36f, 0.36f, 0.38f)),
            };
        }

        /// <summary>
        /// One gradient for each terrain type, as the surfaces of the BiomeManager and the generator's subsurface and stone name them.
        /// </summary>
        public static BlockGradientDefinition[] BlockGradientDefinitions()
        {
            return new BlockGradientDefinition[]
            {
                new BlockGradientDefinition("Grass", 100),
                new BlockGradientDefinition("Dirt", 32),
                new BlockGradientDefinition("Default Sand", 32),
                new BlockGradientDefinition("Snow", 32),
                new BlockGradientDefinition("Stone", 32),
            };
        }

        /// <summary>
        /// Spreads the climate noise (which gathers around 0.5) over the whole 0 to 1 range.
        /// </summary>
        public static AnimationCurve DistributionCurve()
        {
            return new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.35f, 0.1f), new Keyframe(0.5f, 0.5f), new Keyframe(0.65f, 0.9f), new Keyframe(1f, 1f));
        }

        /// <summary>
        /// Adds the biomes as children of the BiomeManager's transform.
        /// </summary>
        public static void AddBiomes(Transform biomeManager)
        {
            AddBiome(biomeManager, Biome.Meadow, new FloatRange(0.3f, 0.75f), new FloatRange(0.2f, 0.5f), "Grass");
            AddBiome(biomeManager, Biome.Forest, new FloatRange(0.2f, 0.8f), new FloatRange(0.5f, 1f), "Grass");
            AddBiome(biomeManager, Biome.Desert, new FloatRange(0.75f, 1f), new FloatRange(0f, 0.3f), "Default Sand", "Grass");
            AddBiome(biomeManager, Biome.Tundra, new FloatRange(0f, 0.25f), new FloatRange(0f, 1f), "Snow", "Grass");
        }

        private static TerrainDefinition Terrain(string name, string category, int shades, Color lightest, Color darkest)
        {
            // Through the properties, as the inspector sets them: a modified type gives its colours to its blocks
            // (TerrainEntity.RegisterBlockDefinitions).
            return new TerrainDefinition { Name = name, Category = category, Shades = shades, Lightest = lightest, Darkest = darkest };
        }

        private static void AddBiome(Transform parent, Biome biome, FloatRange temperature, FloatRange rainfall, params string[] plantable)
        {
            var go = new GameObject(biome.ToString());
            go.transform.SetParent(parent, false);
            var terrain = go.AddComponent<BiomeTerrain>();
            terrain.Biome = biome;
            terrain.TemperatureRange = temperature;
            terrain.RainfallRange = rainfall;
            terrain.PlantableBlockCategories = plantable;
        }
    }
}
