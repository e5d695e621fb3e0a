// Stand-in for UnityEngine.Texture, RenderTexture and their format enums (Unity engine; not available here). Keeps sizes, draws nothing.

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        internal RenderTexture() : this(256, 256, 24, RenderTextureFormat.Default) { }

        public int depth { get; set; }

        // The texture that ReadPixels reads from.
        public static RenderTexture active { get; set; }

        public void Release() { }
    }
}
