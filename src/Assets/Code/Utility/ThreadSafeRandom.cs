/*
 * Gives each instance its own Random, seeded from HelperMethods.Random under a lock on it, and
 * locks every draw so one instance can serve several threads.
 */
using System;

namespace Assets.Code.Utility
{
    /// <summary>
    /// A random source that worker threads can share.
    /// </summary>
    public class ThreadSafeRandom
    {
        private readonly Random random;

        public ThreadSafeRandom()
        {
            lock (HelperMethods.Random)
            {
                random = new Random(HelperMethods.Random.Next());
            }
        }

        public int Next(int maxValue)
        {
            lock (random) return random.Next(maxValue);
        }

        public int Next(int minValue, int maxValue)
        {
            lock (random) return random.Next(minValue, maxValue);
        }
    }
}
