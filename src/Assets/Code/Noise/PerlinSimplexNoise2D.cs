/*
 * Gives the Noise base type a 2D generator that passes its coordinates straight to
 * PerlinSimplexNoise.Noise.
 */
using Assets.Code.Utility;

namespace Assets.Code.Noise
{
    public class PerlinSimplexNoise2D : Noise
    {
        public override float Generate(float x, float y)
        {
            return PerlinSimplexNoise.Noise(x, y);
        }
    }
}
