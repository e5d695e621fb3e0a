// Stand-in for SSAOPro (SSAO Pro asset; not available here). Keeps its settings, draws nothing.
using UnityEngine;

public class SSAOPro : MonoBehaviour
{
    public enum SampleCount
    {
        VeryLow,
        Low,
        Medium,
        High,
        Ultra
    }

    public SampleCount Samples = SampleCount.Medium;
}
