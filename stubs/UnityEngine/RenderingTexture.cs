// Stand-in for Unity's Texture, Texture2D and RenderTexture: pixels kept as Color[] (bottom row first,
// as Unity indexes them), stored as the format would (8-bit formats round to 1/255, one-channel formats
// keep red), sampled point or bilinear with the wrap modes. A Texture2D has a CPU copy (GetPixels,
// SetPixels, ReadPixels) and the uploaded pixels that Apply makes, which Graphics.Blit reads;
// LoadImage decodes PNG.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object
    {
        /// <summary>The pixels the GPU would hold: what Graphics.Blit reads and MeanColor averages.</summary>
        internal Color[] uploaded;
        internal bool bytes = true;
        internal int channels = 4;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = value; } }
        public virtual bool isReadable { get { return false; } }
        internal Color[] Uploaded() { return uploaded ?? (uploaded = new Color[width * height]); }
        /// <summary>Not Unity's: the mean of the uploaded pixels (clear for an empty texture).</summary>
        public Color MeanColor()
        {
            var p = Uploaded(); if (p.Length == 0) return Color.clear;
            double r = 0, g = 0, b = 0, a = 0;
            foreach (var c in p) { r += c.r; g += c.g; b += c.b; a += c.a; }
            return new Color((float)(r / p.Length), (float)(g / p.Length), (float)(b / p.Length), (float)(a / p.Length));
        }
        /// <summary>The colour as the format stores it.</summary>
        internal Color Encode(Color c)
        {
            if (channels == 1) c = new Color(c.r, 0, 0, 1); else if (channels == 3) c.a = 1;
            return bytes ? new Color(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a)) : c;
        }
        static float Byte(float v) { return (float)Math.Round(Mathf.Clamp01(v) * 255) / 255f; }
        internal static int Wrap(int i, int n, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat: return (i % n + n) % n;
                case TextureWrapMode.Mirror: { int m = (i % (2 * n) + 2 * n) % (2 * n); return m < n ? m : 2 * n - 1 - m; }
                case TextureWrapMode.MirrorOnce: return Mathf.Clamp(i < 0 ? -i - 1 : i, 0, n - 1);
                default: return Mathf.Clamp(i, 0, n - 1);
            }
        }
        internal Color Texel(Color[] p, int x, int y) { return p[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)]; }
        /// <summary>Unity's sampling: texel centres at (i + 0.5) / size, neighbours by the wrap modes.</summary>
        internal Color Sample(Color[] p, float u, float v, bool bilinear)
        {
            if (width == 0 || height == 0) return Color.clear;
            if (!bilinear) return Texel(p, (int)Math.Floor(u * (double)width), (int)Math.Floor(v * (double)height));
            double x = u * (double)width - .5, y = v * (double)height - .5;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y); float fx = (float)(x - x0), fy = (float)(y - y0);
            Color bottom = Color.Lerp(Texel(p, x0, y0), Texel(p, x0 + 1, y0), fx), top = Color.Lerp(Texel(p, x0, y0 + 1), Texel(p, x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }
        internal void SetFormat(bool eightBit, int channelCount) { bytes = eightBit; channels = channelCount; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] cpu;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>The pixels start clear; mipmaps and the linear flag change nothing here.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture has out of range width / height");
            this.width = width; this.height = height; Format(textureFormat); cpu = new Color[width * height];
        }
        void Format(TextureFormat f)
        {
            format = f;
            SetFormat(f == TextureFormat.RGB24 || f == TextureFormat.RGBA32 || f == TextureFormat.ARGB32 || f == TextureFormat.R8,
                f == TextureFormat.RHalf || f == TextureFormat.RFloat || f == TextureFormat.R8 ? 1 : f == TextureFormat.RGB24 ? 3 : 4);
        }
        /// <summary>False after Apply(_, true) or LoadImage(_, true); then the CPU calls throw, as Unity's do.</summary>
        public override bool isReadable { get { return cpu != null; } }
        Color[] Cpu() { if (cpu == null) throw new InvalidOperationException("Texture '" + name + "' is not readable, the memory for it can not be accessed from scripts."); return cpu; }
        public Color GetPixelBilinear(float u, float v) { return Sample(Cpu(), u, v, true); }
        public Color[] GetPixels() { return (Color[])Cpu().Clone(); }
        public Color32[] GetPixels32() { return Cpu().Select(c => (Color32)c).ToArray(); }
        public void SetPixels(Color[] colors)
        {
            var p = Cpu();
            if (colors == null || colors.Length < p.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < p.Length; i++) p[i] = Encode(colors[i]);
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < width * height) throw new ArgumentException("Array size must be at least width*height");
            SetPixels(colors.Select(c => (Color)c).ToArray());
        }
        /// <summary>Uploads the CPU copy; makeNoLongerReadable drops it.</summary>
        public void Apply() { Apply(true, false); }
        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { uploaded = (Color[])Cpu().Clone(); if (makeNoLongerReadable) cpu = null; }
        /// <summary>Copies the rectangle of RenderTexture.active (bottom-left origin) into the CPU copy at destX, destY; Apply uploads it.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active; var p = Cpu();
            if (from == null) { Debug.LogError("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame."); return; }
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            if (sx < 0 || sy < 0 || sx + w > from.width || sy + h > from.height) Debug.LogError("Trying to read pixel out of bounds");
            var src = from.Uploaded();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx >= 0 && fy >= 0 && fx < from.width && fy < from.height && tx >= 0 && ty >= 0 && tx < width && ty < height)
                        p[ty * width + tx] = Encode(src[fy * from.width + fx]);
                }
        }
        /// <summary>Decodes a PNG (8- or 16-bit grey, grey-alpha, RGB, RGBA, palette; not interlaced) into RGBA32, resized to the image, and uploads it; false when the bytes do not decode.</summary>
        public bool LoadImage(byte[] data) { return LoadImage(data, false); }
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            int w, h; var pixels = PngDecoder.Decode(data, out w, out h);
            if (pixels == null) return false;
            width = w; height = h; Format(TextureFormat.RGBA32); cpu = pixels.Select(Encode).ToArray();
            Apply(false, markNonReadable);
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        RenderTextureReadWrite readWrite;
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; private set; }
        public int depth { get; private set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("RenderTexture has out of range width / height");
            this.width = width; this.height = height; this.depth = depth; this.format = format; this.readWrite = readWrite;
            var f = format;
            SetFormat(f == RenderTextureFormat.ARGB32 || f == RenderTextureFormat.Default || f == RenderTextureFormat.R8,
                f == RenderTextureFormat.RFloat || f == RenderTextureFormat.RHalf || f == RenderTextureFormat.R8 || f == RenderTextureFormat.Depth ? 1 : f == RenderTextureFormat.RGB111110Float ? 3 : 4);
        }
        /// <summary>The pixels are made (clear) on Create or first use, and dropped by Release.</summary>
        public bool Create() { Uploaded(); return true; }
        public void Release() { uploaded = null; }
        /// <summary>Reuses a released temporary of the same description (its pixels kept, as in Unity), else makes one.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = pool.FirstOrDefault(t => t != null && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format && t.readWrite == readWrite);
            if (rt != null) { pool.Remove(rt); return rt; }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + width + "x" + height };
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !pool.Contains(temp)) pool.Add(temp); }
    }
}
