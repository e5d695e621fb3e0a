// Stand-in for UnityEngine.TextMesh (Unity engine; not available here). Keeps its text; nothing is drawn.
namespace UnityEngine
{
    public class TextMesh : Component
    {
        public string text { get; set; }
    }
}
