// Stand-in for UnityEngine.Random (Unity engine; not available here).

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random _random = new System.Random(0);

        public static float value => (float)_random.NextDouble();

        public static float Range(float min, float max) => min + (float)_random.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : _random.Next(min, max);
    }
}
