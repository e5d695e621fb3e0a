/*
 * Holds the settings for one terrain type and turns a map position into a shaded colour by
 * sampling 2D noise, then banding it into a fixed number of steps between two colours. The
 * property setters raise a modified flag and MarkProcessed clears it, so other code can poll
 * Modified to see whether the settings changed since they were last handled.
 */
using UnityEngine;
using Newtonsoft.Json;
using Assets.Code.Noise;

namespace Assets.Code.Terrain
{
    [System.Serializable]
    public class TerrainDefinition
    {
        public string Name;
        public string Category;
        /// <summary>
        /// The private granularity fields carry JsonProperty so Newtonsoft serializes them; the
        /// noise field has no such attribute and is rebuilt on construction.
        /// </summary>
        [JsonProperty] private float granularityX = 1f;
        [JsonProperty] private float granularityZ = 1f;
        public int shades = 32;
        public Color lightest = Color.green;
        public Color darkest = Color.green * 0.3f;
        /// <summary>
        /// Only the properties set this flag; writing the public fields shades, lightest or darkest
        /// directly leaves it unchanged.
        /// </summary>
        private bool modified = false;
        private Noise.Noise noise = new PerlinSimplexNoise2D();

        public float GranularityX
        {
            get { return granularityX; }
            set
            {
                granularityX = value;
                modified = true;
            }
        }

        public float GranularityZ
        {
            get { return granularityZ; }
            set
            {
                if (granularityZ != value)
                {
                    granularityZ = value;
                    modified = true;
                }
            }
        }

        public int Shades
        {
            get { return shades; }
            set
            {
                if (shades != value)
                {
                    shades = value;
                    modified = true;
                }
            }
        }

        public Color Lightest
        {
            get { return lightest; }
            set
            {
                if (lightest != value)
                {
                    lightest = value;
                    modified = true;
                }
            }
        }
        public Color Darkest
        {
            get { return darkest; }
            set
            {
                if (darkest != value)
                {
                    darkest = value;
                    modified = true;
                }
            }
        }

        public bool Modified { get { return modified; } }

        public Color ComputeColor(Coordinate position, float seed, float subDivX = 1f, float subDivZ = 1f)
        {
            // Seed shifts only the X axis, and larger granularity or subdivision stretches the
            // pattern. For example, X=100, seed=0, granularityX=1 and subDivX=1 samples at 0.5.
            float val = noise.Generate((position.X + seed) / granularityX / subDivX * 0.005f, position.Z / granularityZ / subDivZ * 0.005f) * shades;
            // Truncating to an int bands the value into the number of steps set by shades. With
            // shades=32 and a sample of 0.4, 12.8 becomes 12, giving 0.375.
            val = (int)val / (float)shades;

            // Unity's Color.Lerp clamps the band to [0,1], so 0 gives lightest and 1 gives
            // darkest.
            return Color.Lerp(lightest, darkest, val);
        }

        public void MarkProcessed() { modified = false; }
    }
}
