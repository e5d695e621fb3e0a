// Stand-in for UnityEngine.Texture2D and TextureFormat (Unity engine; not available here). Keeps its pixels; EncodeToPNG writes a real PNG.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mip flag are ignored: every texture keeps one full Color per pixel and no
        /// mip levels, whatever format Unity would store.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        internal Texture2D() : this(2, 2) { }

        private void Resize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped here, and GetPixel below always clamps,
            // where Unity clamps or repeats both by the texture's wrap mode.
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void Apply() { }

        // Nothing is rendered here, so the active render texture reads as opaque black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, Color.black);
        }

        // PNG rows run top to bottom; Unity's pixel rows run bottom to top.
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 c = _pixels[y * width + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            WriteInt(ihdr, 0, width);
            WriteInt(ihdr, 4, height);
            ihdr[8] = 8;   // bit depth
            ihdr[9] = 6;   // RGBA
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", z.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        // Reads an 8-bit, non-interlaced grey, RGB, grey+alpha or RGBA PNG (what EncodeToPNG and common tools write).
        public bool LoadImage(byte[] data)
        {
            // JPG data, which Unity's LoadImage also decodes, is not decoded here.
            try
            {
                int pos = 8, w = 0, h = 0, type = 0;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = ReadInt(data, pos);
                    string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    if (kind == "IHDR")
                    {
                        w = ReadInt(data, pos + 8);
                        h = ReadInt(data, pos + 12);
                        type = data[pos + 17];
                        if (data[pos + 16] != 8 || data[pos + 20] != 0 || type == 3) return false;
                    }
                    else if (kind == "IDAT") idat.Write(data, pos + 8, len);
                    else if (kind == "IEND") break;
                    pos += len + 12;
                }
                int bpp = type == 0 ? 1 : type == 2 ? 3 : type == 4 ? 2 : 4;
                int stride = w * bpp;
                var raw = new MemoryStream();
                idat.Position = 0;
                using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
                byte[] src = raw.ToArray();
                var prev = new byte[stride];
                var cur = new byte[stride];
                Resize(w, h);
                for (int row = 0; row < h; row++)
                {
                    int off = row * (stride + 1);
                    byte filter = src[off];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        int pred = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                        cur[i] = (byte)(src[off + 1 + i] + pred);
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int i = x * bpp;
                        byte r = cur[i], g = bpp >= 3 ? cur[i + 1] : r, bl = bpp >= 3 ? cur[i + 2] : r;
                        byte al = bpp == 4 ? cur[i + 3] : bpp == 2 ? cur[i + 1] : (byte)255;
                        _pixels[(h - 1 - row) * w + x] = new Color32(r, g, bl, al);
                    }
                    var t = prev; prev = cur; cur = t;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static int ReadInt(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

        private static void WriteInt(byte[] b, int i, int v)
        {
            b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v;
        }

        private static void WriteChunk(Stream s, string kind, byte[] data)
        {
            var head = new byte[8];
            WriteInt(head, 0, data.Length);
            System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) crc = Crc(crc, head[i]);
            foreach (byte d in data) crc = Crc(crc, d);
            var tail = new byte[4];
            WriteInt(tail, 0, (int)~crc);
            s.Write(tail, 0, 4);
        }

        private static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            return crc;
        }
    }
}
