/*
 * Computes repeatable 2D simplex noise in 0..1. A 256-entry shuffle seeded with a constant picks
 * one of twelve gradients for each corner of the skewed triangle holding the point. The three
 * corner contributions are summed, scaled and clamped.
 */
using System;

namespace Assets.Code.Utility
{
    /// <summary>
    /// Two dimensional simplex noise (Ken Perlin's simplex grid, after Stefan Gustavson's public domain version),
    /// returned in the range 0 to 1.
    /// </summary>
    public static class PerlinSimplexNoise
    {
        private static readonly int[][] Gradients = new int[][]
        {
            new int[] { 1, 1 }, new int[] { -1, 1 }, new int[] { 1, -1 }, new int[] { -1, -1 },
            new int[] { 1, 0 }, new int[] { -1, 0 }, new int[] { 0, 1 }, new int[] { 0, -1 },
            new int[] { 1, 1 }, new int[] { -1, 1 }, new int[] { 1, -1 }, new int[] { -1, -1 }
        };

        private static readonly int[] Permutation = CreatePermutation();

        /// <summary>
        /// F2 skews x and y onto a square grid to find the cell; G2 unskews the cell origin back
        /// into input space.
        /// </summary>
        private static readonly float F2 = 0.5f * ((float)Math.Sqrt(3.0) - 1f);
        private static readonly float G2 = (3f - (float)Math.Sqrt(3.0)) / 6f;

        private static int[] CreatePermutation()
        {
            // A fixed shuffle so that the same coordinates always give the same value.
            var random = new Random(1337);
            var p = new int[256];
            for (int i = 0; i < 256; i++)
            {
                p[i] = i;
            }
            // Swaps each slot, from the top down, with a random slot at or below it, giving a
            // shuffle of 0..255.
            for (int i = 255; i > 0; i--)
            {
                int j = random.Next(i + 1);
                int t = p[i];
                p[i] = p[j];
                p[j] = t;
            }

            // Doubled to 512 entries so lookups such as ii + 1 + Permutation[jj + 1], at most 255
            // + 1 + 255, need no wrap.
            var perm = new int[512];
            for (int i = 0; i < 512; i++)
            {
                perm[i] = p[i & 255];
            }
            return perm;
        }

        public static float Noise(float x, float y)
        {
            float s = (x + y) * F2;
            int i = FastFloor(x + s);
            int j = FastFloor(y + s);

            float t = (i + j) * G2;
            float x0 = x - (i - t);
            float y0 = y - (j - t);

            // The half of the skewed square the point lies in picks the middle corner: x0 > y0
            // steps in X first, otherwise in Y.
            int i1 = x0 > y0 ? 1 : 0;
            int j1 = x0 > y0 ? 0 : 1;

            float x1 = x0 - i1 + G2;
            float y1 = y0 - j1 + G2;
            float x2 = x0 - 1f + 2f * G2;
            float y2 = y0 - 1f + 2f * G2;

            // Masking to 0..255 makes the pattern repeat every 256 cells of the skewed grid.
            int ii = i & 255;
            int jj = j & 255;

            // The % 12 maps table entries onto the twelve gradients, the last four repeating the
            // diagonals.
            float n = Corner(Permutation[ii + Permutation[jj]] % 12, x0, y0)
                    + Corner(Permutation[ii + i1 + Permutation[jj + j1]] % 12, x1, y1)
                    + Corner(Permutation[ii + 1 + Permutation[jj + 1]] % 12, x2, y2);

            // 70 scales the sum to about -1..1
            float value = (70f * n + 1f) * 0.5f;
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }

        private static float Corner(int gradient, float x, float y)
        {
            // A corner's influence falls to zero at squared distance 0.5 and is raised to the
            // fourth power before the dot product with its gradient.
            float t = 0.5f - x * x - y * y;
            if (t < 0f)
            {
                return 0f;
            }
            t *= t;
            return t * t * (Gradients[gradient][0] * x + Gradients[gradient][1] * y);
        }

        private static int FastFloor(float v)
        {
            // The cast truncates toward zero, so negatives need one step down: -1.5 casts to -1,
            // and since -1.5 < -1 the result is -2.
            int i = (int)v;
            return v < i ? i - 1 : i;
        }
    }
}
