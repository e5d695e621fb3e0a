// Stand-in for UnityStandardAssets.Water.WaterTile (Unity Standard Assets; not available here). Keeps its references, draws nothing.
using UnityEngine;

namespace UnityStandardAssets.Water
{
    public class WaterTile : MonoBehaviour
    {
        public PlanarReflection reflection;
        public WaterBase waterBase;
    }
}
