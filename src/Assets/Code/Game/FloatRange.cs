/*
 * A serializable closed range of floats: Contains tests whether a value lies in it, ComputeDelta
 * measures how far outside it lies.
 */
using System;

namespace Assets.Code.Game
{
    [Serializable]
    public class FloatRange
    {
        public float Min;
        public float Max;

        public FloatRange(float min, float max)
        {
            Min = min;
            Max = max;
        }

        public bool Contains(float value)
        {
            // Both ends are inclusive: with Min 0 and Max 1, both 0 and 1 count as inside.
            return value >= Min && value <= Max;
        }

        /// <summary>
        /// How far the value lies outside the range (0 when inside).
        /// </summary>
        public float ComputeDelta(float value)
        {
            if (value < Min)
                return Min - value;
            if (value > Max)
                return value - Max;
            return 0f;
        }
    }
}
