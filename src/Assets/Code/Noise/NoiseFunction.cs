/*
 * Names the noise algorithms; PerlinSimplex is its one value.
 */
namespace Assets.Code.Noise
{
    public enum NoiseFunction
    {
        PerlinSimplex
    }
}
