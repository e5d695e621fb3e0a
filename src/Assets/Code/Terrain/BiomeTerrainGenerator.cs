using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.TerrainGeneration;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Terrain
{
    /// <summary>
    /// Fills columns of the terrain: the ground height comes from octaves of simplex noise, from just below the
    /// entity's GenerateHeight (a selection takes no block at or above it) down by up to twice heightVariation; the
    /// top block is the climate's surface (BiomeManager.ComputeSurface) in the shade of its gradient, below it lie
    /// subsurfaceDepth blocks of the subsurface gradient and stone under those; where the ground is lower than the
    /// water level, water (the "Ocean" block) fills the column up to it, and everything
    /// above is air. The prefab editor's world is a flat floor of the surface at y 0.
    /// </summary>
    public class BiomeTerrainGenerator : MonoBehaviour
    {
        [SerializeField]
        private TerrainEntity terrainEntity;

        [SerializeField]
        private BiomeManager biomeManager;

        [SerializeField]
        private string subsurfaceGradient = "Dirt";

        [SerializeField]
        private int subsurfaceDepth = 4;

        [SerializeField]
        private string stoneGradient = "Stone";

        [SerializeField]
        private string waterBlock = "Ocean";

        [SerializeField]
        private int waterLevel = 15;

        [SerializeField]
        private float heightGranularity = 0.01f;

        [SerializeField]
        private int heightVariation = 12;

        public void Generate(CoordinateRange range)
        {
            var entity = terrainEntity != null ? terrainEntity : Engine.TerrainEntity;
            var biomes = biomeManager != null ? biomeManager : Engine.BiomeManager;
            var subsurface = biomes.GetBlockGradientDefinition(subsurfaceGradient);
            var stone = biomes.GetBlockGradientDefinition(stoneGradient);
            var water = Engine.BlockManager.CreateBlock(waterBlock);
            bool flat = GameManager.Instance.TerrainMethod == TerrainGenerationMethod.PrefabEditor;
            int seed = GameManager.Instance.Seed;

            for (int x = range.Start.X; x <= range.End.X; x++)
            {
                for (int z = range.Start.Z; z <= range.End.Z; z++)
                {
                    int height = flat ? 0 : ComputeHeight(entity.GenerateHeight, x + seed, z);
                    var climate = biomes.ComputeClimate(x, z);
                    var surface = biomes.GetBlockGradientDefinition(biomes.ComputeSurface(x, z).Name).ComputeBlock(climate);
                    var below = subsurface.ComputeBlock(climate);
                    var rock = stone.ComputeBlock(climate);
                    int top = flat ? 0 : waterLevel;

                    for (int y = range.Start.Y; y <= range.End.Y; y++)
                    {
                        var pos = new Coordinate(x, y, z);
                        if (y < height - subsurfaceDepth)
                            entity[pos] = rock;
                        else if (y < height)
                            entity[pos] = below;
                        else if (y == height)
                            entity[pos] = height < top ? below : surface;
                        else if (y <= top)
                            entity[pos] = water;
                        else if (!entity[pos].Empty)
                            entity[pos] = default(Block);
                    }
                }
            }
        }

        private int ComputeHeight(int baseHeight, float x, float z)
        {
            float g = heightGranularity;
            float n = PerlinSimplexNoise.Noise(x * g, z * g) * 0.6f
                    + PerlinSimplexNoise.Noise((x + 512) * g * 3f, (z - 512) * g * 3f) * 0.3f
                    + PerlinSimplexNoise.Noise((x - 1024) * g * 9f, (z + 1024) * g * 9f) * 0.1f;

            int height = baseHeight - 1 - (int)((1f - n) * 2f * heightVariation);
            return height < 1 ? 1 : height;
        }
    }
}
