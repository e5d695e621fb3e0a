// Stand-in for UnityStandardAssets.Water.PlanarReflection (Unity Standard Assets; not available here). Draws nothing.
using UnityEngine;

namespace UnityStandardAssets.Water
{
    public class PlanarReflection : MonoBehaviour
    {
    }
}
