// Stand-in for Unity's textures, render textures, sprites, GL/Graphics blits and IMGUI (GUI, GUILayout):
// a small software renderer whose textures hold real pixels, and an IMGUI that records what is drawn.
// Only what src and the example call.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public static class SystemInfo
    {
        // A software device by default; a host sets Null to stand for -batchmode.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() { return "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")"; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);

        public static implicit operator Color32(Color c) { return new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a)); }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
        static byte Byte(float v) { return (byte)Math.Round(Mathf.Clamp01(v) * 255f); }
        public override string ToString() { return "RGBA(" + r.ToString("F3") + ", " + g.ToString("F3") + ", " + b.ToString("F3") + ", " + a.ToString("F3") + ")"; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() { return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")"; }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    /// <summary>A texture as the graphics card holds it: width * height pixels, bottom row first.</summary>
    public abstract class Texture : Object
    {
        internal Color32[] gpu;
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public FilterMode filterMode = FilterMode.Bilinear;

        protected Texture(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture has out of range width / height");
            this.width = width; this.height = height;
            gpu = new Color32[width * height];
        }

        // Sampling always clamps at the edges (whatever wrapMode says); Point is nearest, the others bilinear.
        internal Color Sample(float u, float v)
        {
            if (filterMode == FilterMode.Point)
                return gpu[Mathf.Clamp(Mathf.FloorToInt(v * height), 0, height - 1) * width + Mathf.Clamp(Mathf.FloorToInt(u * width), 0, width - 1)];
            float tx = u * width - 0.5f, ty = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(tx), y0 = Mathf.FloorToInt(ty);
            float fx = tx - x0, fy = ty - y0;
            Color a = Texel(x0, y0), b = Texel(x0 + 1, y0), c = Texel(x0, y0 + 1), d = Texel(x0 + 1, y0 + 1);
            return new Color(Mix(a.r, b.r, c.r, d.r, fx, fy), Mix(a.g, b.g, c.g, d.g, fx, fy), Mix(a.b, b.b, c.b, d.b, fx, fy), Mix(a.a, b.a, c.a, d.a, fx, fy));
        }

        Color Texel(int x, int y) { return gpu[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        static float Mix(float a, float b, float c, float d, float fx, float fy) { return (a + (b - a) * fx) * (1f - fy) + (c + (d - c) * fx) * fy; }
    }

    /// <summary>Keeps a CPU copy (what GetPixels32/SetPixels32/ReadPixels touch) apart from the GPU copy
    /// (what Blit samples); Apply uploads the one to the other.</summary>
    public sealed class Texture2D : Texture
    {
        Color32[] cpu;
        public TextureFormat format { get; }
        public bool isReadable => cpu != null;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            format = textureFormat;
            cpu = new Color32[width * height];
        }

        Color32[] Readable()
        {
            if (cpu == null) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
            return cpu;
        }

        public Color32[] GetPixels32() { return (Color32[])Readable().Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            Color32[] to = Readable();
            if (colors == null || colors.Length != to.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, to, to.Length);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Array.Copy(Readable(), gpu, gpu.Length);
            if (makeNoLongerReadable) cpu = null;
        }

        /// <summary>Copies the active render texture's pixels in source (bottom-up) to (destX, destY) of the
        /// CPU copy; what falls outside either texture is left out.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Color32[] to = Readable();
            RenderTexture from = RenderTexture.active;
            if (from == null) throw new UnityException("ReadPixels: no active render texture to read from");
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

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : base(width, height)
        {
            this.depth = depth; this.format = format;
        }

        // A released one of the same size and format is handed out again, with whatever it still holds.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            RenderTexture rt = pool.Find(p => p.width == width && p.height == height && p.depth == depthBuffer && p.format == format);
            if (rt != null) { pool.Remove(rt); return rt; }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !pool.Contains(temp)) pool.Add(temp);
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            RenderTexture rt = RenderTexture.active;
            if (clearColor && rt != null) for (int i = 0; i < rt.gpu.Length; i++) rt.gpu[i] = backgroundColor;
        }
    }

    public static class Graphics
    {
        /// <summary>Draws source over all of dest: each dest pixel samples the source at
        /// ((x + 0.5) / w, (y + 0.5) / h) * scale + offset. Leaves dest active.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            RenderTexture.active = dest;
            if (dest == null) return;   // the screen: nothing to keep here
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
        public Rect textureRect => rect;              // never tightly packed here
        public Vector2 pivot { get; private set; }    // in pixels from the rect's lower-left corner
        public float pixelsPerUnit { get; private set; }

        Sprite() { }

        /// <summary>pivot is normalised (0.5, 0.5 = centre). Unity logs an error and returns null for a bad
        /// texture or rect; this throws instead.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.width <= 0 || rect.height <= 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create a sprite " + rect + " from a " + texture.width + "x" + texture.height + " texture");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyle
    {
        public string name = "";
        public TextAnchor alignment;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { name = other.name; alignment = other.alignment; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { name = "label" };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        static GUISkin current = new GUISkin();
        public static GUISkin skin { get => current; set => current = value ?? new GUISkin(); }
    }

    public sealed class GUILayoutOption
    {
        public readonly string Kind;   // "Width", "MinWidth", "ExpandWidth"
        public readonly object Value;
        internal GUILayoutOption(string kind, object value) { Kind = kind; Value = value; }
        public override string ToString() { return Kind + "(" + Value + ")"; }
    }

    /// <summary>Nothing reaches a screen: every Label and Button is recorded in Drawn, in order, and a
    /// Button answers true only for a click queued beforehand with Click.</summary>
    public static class GUILayout
    {
        public sealed class Drawing
        {
            public readonly string Kind;   // "Label" or "Button"
            public readonly string Text;
            public readonly GUIStyle Style;
            public readonly GUILayoutOption[] Options;
            internal Drawing(string kind, string text, GUIStyle style, GUILayoutOption[] options) { Kind = kind; Text = text ?? ""; Style = style; Options = options ?? new GUILayoutOption[0]; }
            public override string ToString() { return Kind == "Button" ? "[" + Text + "]" : Text; }   // a button shows as [text]
        }

        public static readonly List<Drawing> Drawn = new List<Drawing>();
        static readonly List<string> clicks = new List<string>();

        /// <summary>Queues one click for the next Button drawn with this text; each click is used once.</summary>
        public static void Click(string buttonText) { clicks.Add(buttonText); }
        public static int PendingClicks => clicks.Count;
        public static void Reset() { Drawn.Clear(); clicks.Clear(); }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption("Width", width); }
        public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption("MinWidth", minWidth); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("ExpandWidth", expand); }

        public static void Label(string text, params GUILayoutOption[] options) { Label(text, GUI.skin.label, options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Drawn.Add(new Drawing("Label", text, style, options)); }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Drawn.Add(new Drawing("Button", text, GUI.skin.button, options));
            int at = clicks.IndexOf(text ?? "");
            if (at < 0) return false;
            clicks.RemoveAt(at);
            return true;
        }
    }
}
