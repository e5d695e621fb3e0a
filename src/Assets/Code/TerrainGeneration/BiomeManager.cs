/*
 * Turns a world x/z column into a climate of rainfall and temperature, then picks a biome or
 * surface for that climate. ComputeClimate blends three Perlin simplex noise samples per quantity
 * and reshapes the result through the distribution curve, read from a lookup table. Awake, or
 * Init, must run before any lookup, because it fills the child biome array, the gradient-by-name
 * dictionary and that curve table.
 */
using Assets.Code.Game;
using Assets.Code.Utility;

using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

namespace Assets.Code.TerrainGeneration {
    /// <summary>
    /// Responsible for computing the climate and determining which biome would be at a specific location in the world.
    /// </summary>
    public class BiomeManager : MonoBehaviour {
        /// <summary>
        /// The curve is sampled at i / 1000 for i from 0 to 1000, giving 1001 table entries.
        /// </summary>
        private const int CURVE_GRANULARITY = 1000;

        private BiomeTerrain[] _biomes;
        private Dictionary<string, BlockGradientDefinition> _blockGradientDefinitionsCache;

        [Header("Gradients")]
        [SerializeField]
        private BlockGradientDefinition[] _blockGradientDefinitions;

        [SerializeField]
        private AnimationCurve _distributionCurve;
        Dictionary<int, float> _curveCache;

        [Header("Surfaces")]
        [SerializeField]
        private ClimateSurface[] _surfaces = new ClimateSurface[] {
            new ClimateSurface("Grass", new FloatRange(0.2f, 1f), new FloatRange(0.2f, 1f), true),
            new ClimateSurface("Default Sand", new FloatRange(0.8f, 1f), new FloatRange(0f, 0.2f)),
            new ClimateSurface("Snow", new FloatRange(0f, 0.2f), new FloatRange(0f, 0.2f)),
        };

        [Header("Climate")]
        [SerializeField]
        private float _climateTemperatureScaleX = 0.01f;
        [SerializeField]
        private float _climateTemperatureScaleZ = 0.01f;
        [SerializeField]
        private float _climateRainfallScaleX = 0.01f;
        [SerializeField]
        private float _climateRainfallScaleZ = 0.01f;

        public BiomeTerrain[] Biomes {
            get {
                return _biomes;
            }
        }

        public IEnumerable<BlockGradientDefinition> BlockGradientDefinitions {
            get {
                return _blockGradientDefinitions;
            }
        }

        /// <summary>
        /// Runs the same setup as Awake, so the manager can be used before Unity calls Awake; each
        /// run rebuilds every cache.
        /// </summary>
        public void Init() {
            Awake();
        }

        private void Awake() {
            _biomes = GetComponentsInChildren<BiomeTerrain>(true);
            // Gradient names must be unique, because ToDictionary throws on a duplicate key.
            _blockGradientDefinitionsCache = _blockGradientDefinitions.ToDictionary(b => b.Name, b => b);

            _curveCache = new Dictionary<int, float>();

            // The bound is inclusive so that key 1000 holds the curve's value at exactly 1.
            for (int i = 0; i <= CURVE_GRANULARITY; i++) {
                _curveCache.Add(i, _distributionCurve.Evaluate((float)i / CURVE_GRANULARITY));
            }
        }

        public BlockGradientDefinition GetBlockGradientDefinition(string defName) {
            return _blockGradientDefinitionsCache[defName];
        }

        public BiomeTerrain ComputeBiome(Coordinate pos) {
            Climate climate = ComputeClimate(pos.X, pos.Z);

            foreach (BiomeTerrain biome in _biomes) {
                if (biome.RainfallRange.Contains(climate.Rainfall)) {
                    if (biome.TemperatureRange.Contains(climate.Temperature)) {
                        return biome;
                    }
                }
            }

            // Reached only when no biome's ranges contain the climate; with no child biomes this
            // index throws.
            BiomeTerrain closest = _biomes[0];

            if (_biomes.Length > 1) {
                // Score is the sum of the two range deltas; the lowest wins and, on a tie, the
                // earlier biome is kept.
                float closestDelta = closest.RainfallRange.ComputeDelta(climate.Rainfall) + closest.TemperatureRange.ComputeDelta(climate.Temperature);

                for (int i = 1; i < _biomes.Length; i++) {
                    BiomeTerrain candidate = _biomes[i];
                    float candidateDelta = candidate.RainfallRange.ComputeDelta(climate.Rainfall) + candidate.TemperatureRange.ComputeDelta(climate.Temperature);

                    if (candidateDelta < closestDelta) {
                        closest = candidate;
                        closestDelta = candidateDelta;
                    }
                }
            }

            return closest;
        }

        public Climate ComputeClimate(int x, int z) {
            // Temperature puts the seed on x and rainfall puts it on z, with different fixed
            // offsets, so the two fields differ for the same seed.
            float temperatureX = x + (float)GameManager.Instance.Seed;
            float temperatureZ = z + 2048f;

            float rainfallX = x;
            float rainfallZ = z + (float)GameManager.Instance.Seed;

            float temperature = ComputeOctaveNoise(temperatureX, temperatureZ, _climateTemperatureScaleX, _climateTemperatureScaleZ);
            float rainfall = ComputeOctaveNoise(rainfallX, rainfallZ, _climateRainfallScaleX, _climateRainfallScaleZ);

            return new Climate(rainfall, temperature);
        }

        private float ComputeOctaveNoise(float x, float z, float granX, float granZ) {
            var c1 = PerlinSimplexNoise.Noise((x + 256) * granX, z * granZ);
            var c2 = PerlinSimplexNoise.Noise(x * granX, (z - 1024) * granZ);
            var c3 = PerlinSimplexNoise.Noise((x - 512) * granX, (z + 512) * granZ);
            // The weights add up to 1, so the blend is a weighted average of the three samples.
            var composite = c1 * .5f + c2 * .3f + c3 * .2f;

            // Truncates to a table key, e.g. 0.4567 gives 456; a value outside [0, 1.001) has no
            // key and the lookup throws.
            var j = (int)(composite * CURVE_GRANULARITY);
            composite = _curveCache[j];

            return composite;
        }

        public ClimateSurface ComputeSurface(int x, int z) {
            Climate climate = ComputeClimate(x, z);

            foreach (ClimateSurface surface in _surfaces) {
                if (surface.IsInClimate(climate)) {
                    return surface;
                }
            }

            // When no surface matches, the first entry is returned, which is Grass in the default
            // list.
            return _surfaces[0];
        }
    }
}
