/*
 * Base type for 2D noise sources that map coordinates to floats.
 */
using UnityEngine;

namespace Assets.Code.Noise
{
    public abstract class Noise
    {
        public abstract float Generate(float x, float y);
    }
}
