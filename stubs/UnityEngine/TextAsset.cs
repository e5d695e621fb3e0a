// Stand-in for UnityEngine.TextAsset (Unity engine; not available here).
namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly string content;

        public TextAsset(string text) { content = text; }

        public string text { get { return content; } }

        public override string ToString() { return content; }
    }
}
