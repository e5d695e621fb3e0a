// Stand-in for UnityEngine.Projector (Unity engine; not available here). Keeps its material; nothing is drawn.
namespace UnityEngine
{
    public class Projector : Behaviour
    {
        public Material material { get; set; }
    }
}
