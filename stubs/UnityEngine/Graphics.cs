// Stand-in for UnityEngine.Graphics, Gizmos and GUILayout (Unity engine; not available here). Nothing is drawn here.

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>
        /// Copies nothing here; Unity's writes source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public static class GUILayout
    {
        public static void Label(string text) { }
        public static void Space(float pixels) { }
    }
}
