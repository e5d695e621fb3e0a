// Stand-in for UnityStandardAssets.Utility.AutoMoveAndRotate (Unity Standard Assets; not available here). Turns its transform in its own space.
using System;
using UnityEngine;

namespace UnityStandardAssets.Utility
{
    public class AutoMoveAndRotate : MonoBehaviour
    {
        public Vector3andSpace rotateDegreesPerSecond = new Vector3andSpace();

        private void Update()
        {
            transform.rotation = transform.rotation * Quaternion.Euler(rotateDegreesPerSecond.value * Time.deltaTime);
        }

        [Serializable]
        public class Vector3andSpace
        {
            public Vector3 value;
        }
    }
}
