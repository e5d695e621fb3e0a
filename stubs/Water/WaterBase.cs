// Stand-in for UnityStandardAssets.Water.WaterBase (Unity Standard Assets; not available here). Draws nothing.
using UnityEngine;

namespace UnityStandardAssets.Water
{
    public class WaterBase : MonoBehaviour
    {
    }
}
