/*
 * Plain data holder pairing an identifier with a world position and an integer rotation.
 */
using UnityEngine;

namespace Assets.Code.Objects
{
    class StaticObject
    {
        public string uniqueID;
        public Vector3 Position;
        public int Rotation;
    }
}
