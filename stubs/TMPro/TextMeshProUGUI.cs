// Stand-in for TMPro.TextMeshProUGUI (TextMesh Pro; not available here). A file imports TMPro without using any of its types; this keeps the namespace.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
    }
}
