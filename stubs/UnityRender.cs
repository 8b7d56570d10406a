// Stand-in for Unity's textures, sprites, GL/Graphics blits and IMGUI: a small software renderer and a recording IMGUI.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public static class SystemInfo
    {
        // A software device by default; Null stands for -batchmode.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        static byte Byte(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, sRGB }

    public abstract class Texture : Object
    {
        internal Color32[] gpu;
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public FilterMode filterMode = FilterMode.Bilinear;

        protected Texture(int width, int height) { this.width = width; this.height = height; gpu = new Color32[width * height]; }

        // Bilinear, clamped at the edges.
        internal Color Sample(float u, float v)
        {
            // wrapMode is never read, so a Repeat texture (the default) is clamped too, unlike
            // Unity, which tiles it.
            float tx = u * width - 0.5f, ty = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(tx), y0 = Mathf.FloorToInt(ty);
            float fx = tx - x0, fy = ty - y0;
            Color a = Texel(x0, y0), b = Texel(x0 + 1, y0), c = Texel(x0, y0 + 1), d = Texel(x0 + 1, y0 + 1);
            return new Color(Mix(a.r, b.r, c.r, d.r, fx, fy), Mix(a.g, b.g, c.g, d.g, fx, fy), Mix(a.b, b.b, c.b, d.b, fx, fy), Mix(a.a, b.a, c.a, d.a, fx, fy));
        }

        Color Texel(int x, int y) => gpu[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        static float Mix(float a, float b, float c, float d, float fx, float fy) => (a + (b - a) * fx) * (1f - fy) + (c + (d - c) * fx) * fy;
    }

    // A CPU copy (Get/SetPixels32, ReadPixels) apart from the GPU copy (Blit); Apply uploads it.
    public sealed class Texture2D : Texture
    {
        Color32[] cpu;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) => cpu = new Color32[width * height];

        Color32[] Readable() => cpu ?? throw new UnityException("Texture '" + name + "' is not readable");

        public Color32[] GetPixels32() => (Color32[])Readable().Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Readable(), gpu.Length);

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { Array.Copy(Readable(), gpu, gpu.Length); if (makeNoLongerReadable) cpu = null; }


        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var to = Readable();
            // With no active RenderTexture this throws NullReferenceException here, whereas Unity
            // then reads from the screen.
            var from = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    to[ty * width + tx] = from.gpu[fy * from.width + fx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : base(width, height) { this.depth = depth; this.format = format; }

        // A released one of the same size and format is handed out again, as it was left.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = pool.Find(p => p.width == width && p.height == height && p.depth == depthBuffer && p.format == format);
            if (rt != null) { pool.Remove(rt); return rt; }
            return new RenderTexture(width, height, depthBuffer, format, readWrite);
        }

        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !pool.Contains(temp)) pool.Add(temp); }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            var rt = RenderTexture.active;
            if (clearColor && rt != null) for (int i = 0; i < rt.gpu.Length; i++) rt.gpu[i] = backgroundColor;
        }
    }

    public static class Graphics
    {
        // Each dest pixel samples source at its centre's UV * scale + offset; leaves dest active.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dest;
            // A null dest draws nothing here, whereas Unity's Blit draws to the screen then.
            if (dest == null) return;
            var pixels = new Color32[dest.gpu.Length];
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width * scale.x + offset.x, (y + 0.5f) / dest.height * scale.y + offset.y);
            dest.gpu = pixels;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };

    }

    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) => alignment = other.alignment;
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI { public static GUISkin skin { get; set; } = new GUISkin(); }

    public sealed class GUILayoutOption { }

    // Records every Label and Button in Drawn; a Button is true only for a Click queued for it.
    public static class GUILayout
    {
        public sealed class Drawing
        {
            public readonly string Kind;   // "Label" or "Button"
            public readonly string Text;
            internal Drawing(string kind, string text) { Kind = kind; Text = text ?? ""; }
        }

        public static readonly List<Drawing> Drawn = new List<Drawing>();
        static readonly List<string> clicks = new List<string>();

        public static void Click(string buttonText) => clicks.Add(buttonText);
        public static void Reset() { Drawn.Clear(); clicks.Clear(); }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) => Drawn.Add(new Drawing("Label", text));
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Drawn.Add(new Drawing("Label", text));

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Drawn.Add(new Drawing("Button", text));
            return clicks.Remove(text ?? "");
        }

    }
}
