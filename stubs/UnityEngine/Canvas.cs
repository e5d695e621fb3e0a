// Stand-in for UnityEngine.Canvas, CanvasGroup and CanvasRenderer (Unity engine; not available here). They keep their values; nothing is drawn.
namespace UnityEngine
{
    public class Canvas : Behaviour
    {
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class CanvasRenderer : Component
    {
        public void SetAlpha(float alpha)
        {
        }
    }
}
