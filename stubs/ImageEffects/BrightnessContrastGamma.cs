// Stand-in for Colorful.BrightnessContrastGamma (Colorful FX asset; not available here). Keeps its settings, draws nothing.
using UnityEngine;

namespace Colorful
{
    public class BrightnessContrastGamma : MonoBehaviour
    {
        public float Brightness = 0f;
        public float Contrast = 0f;
        public float Gamma = 1f;
    }
}
