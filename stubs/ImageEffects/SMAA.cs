// Stand-in for Smaa.SMAA (SMAA asset; its enums are in the game's src/SMAA/VelocityQuality.cs; the effect is not available here). Draws nothing.
using UnityEngine;

namespace Smaa
{
    public class SMAA : MonoBehaviour
    {
    }
}
