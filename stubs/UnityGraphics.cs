// Stand-in for Unity's math, textures, materials, renderers, lights and animators. Textures keep
// their pixels bottom row first, as Unity's do; PNG encoding is handed to StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StbImageWriteSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLCore = 17, Null = 4, Vulkan = 21 }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom = 4 }
}

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public static class SystemInfo
    {
        /// <summary>Null when the process was started with -nographics, as in Unity.</summary>
        public static GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.OpenGLCore;
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);

        public static implicit operator Color32(Color c)
        {
            byte B(float v) => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v * 255f)));
            return new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Texture : Object
    {
        internal Color32[] m_pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored: pixels are always kept as Color32 with no
        /// mip levels, whereas Unity allocates the requested format and mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) : base(width, height) { }

        /// <summary>Not streamed: every level is always loaded.</summary>
        public bool streamingMipmaps => false;
        public int requestedMipmapLevel { get; set; }
        public void ClearRequestedMipmapLevel() => requestedMipmapLevel = 0;
        /// <summary>
        /// This always answers true, since nothing is streamed here; Unity reports whether the
        /// requested level has actually been loaded.
        /// </summary>
        public bool IsRequestedMipmapLevelLoaded() => true;

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("pixel count does not match the texture size");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        /// <summary>
        /// This is empty because the pixel array is the texture itself; in Unity, Apply uploads
        /// pending pixel changes to the GPU, and they are not seen there until it is called.
        /// </summary>
        public void Apply(bool updateMipmaps) { }

        /// <summary>Copies a region of the active render texture to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture this stub throws, whereas Unity reads from the screen.
            Texture src = RenderTexture.active ?? throw new InvalidOperationException("no active render target");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < src.width && sy < src.height && dx < width && dy < height)
                        m_pixels[dy * width + dx] = src.m_pixels[sy * src.width + sx];
                }
        }

        public byte[] EncodeToPNG()
        {
            // PNG rows go top first.
            var data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 p = m_pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 4;
                    data[i] = p.r; data[i + 1] = p.g; data[i + 2] = p.b; data[i + 3] = p.a;
                }
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WritePng(data, width, height, ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        /// <summary>The pixel matrix as left, right, bottom, top.</summary>
        internal float[] m_matrix;

        private RenderTexture(int width, int height) : base(width, height) => m_matrix = new float[] { 0, width, 0, height };

        /// <summary>
        /// The depth and format arguments are ignored, and a new texture is made on every call;
        /// Unity hands out pooled textures instead.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class GL
    {
        private static readonly Stack<float[]> Saved = new Stack<float[]>();

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            // clearDepth is ignored, since no depth buffer is kept.
            if (clearColor && RenderTexture.active != null)
                Array.Fill(RenderTexture.active.m_pixels, (Color32)backgroundColor);
        }

        public static void PushMatrix() => Saved.Push(RenderTexture.active?.m_matrix);

        public static void PopMatrix()
        {
            float[] m = Saved.Pop();
            if (m != null && RenderTexture.active != null) RenderTexture.active.m_matrix = m;
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top) =>
            RenderTexture.active.m_matrix = new[] { left, right, bottom, top };
    }

    public static class Graphics
    {
        /// <summary>Draws the region sourceRect (fractions of the texture, from its bottom left)
        /// of texture into screenRect on the active target, nearest pixel.</summary>
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder)
        {
            // The four border arguments are ignored, so nothing is nine-sliced as in Unity.
            RenderTexture target = RenderTexture.active;
            float[] m = target.m_matrix;
            for (int py = 0; py < target.height; py++)
                for (int px = 0; px < target.width; px++)
                {
                    // The pixel's centre in the matrix's units.
                    float x = m[0] + (px + 0.5f) / target.width * (m[1] - m[0]);
                    float y = m[2] + (py + 0.5f) / target.height * (m[3] - m[2]);
                    float fx = (x - screenRect.x) / screenRect.width, fy = (y - screenRect.y) / screenRect.height;
                    if (fx < 0 || fx >= 1 || fy < 0 || fy >= 1) continue;
                    // The texture stands upright: its top row at the rect's top.
                    if (m[3] < m[2]) fy = 1f - fy;
                    int sx = Math.Min(texture.width - 1, (int)((sourceRect.x + fx * sourceRect.width) * texture.width));
                    int sy = Math.Min(texture.height - 1, (int)((sourceRect.y + fy * sourceRect.height) * texture.height));
                    target.m_pixels[py * target.width + px] = texture.m_pixels[sy * texture.width + sx];
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// The pivot is not kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        /// <summary>
        /// This gives a new Shader for any name; Unity returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        public Shader shader { get; }

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            m_colors = new Dictionary<int, Color>(source.m_colors);
            m_textures = new Dictionary<int, Texture>(source.m_textures);
        }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        /// <summary>
        /// This checks only the properties set on this material, whereas Unity asks the shader
        /// whether it declares the property.
        /// </summary>
        public bool HasProperty(int nameID) => m_colors.ContainsKey(nameID) || m_textures.ContainsKey(nameID);
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out Color c) ? c : new Color(0, 0, 0, 0);
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public Texture GetTexture(int nameID) => m_textures.TryGetValue(nameID, out Texture t) ? t : null;
        /// <summary>
        /// Nothing here ever stores a texture, so this is always empty; Unity lists the texture
        /// properties of the shader.
        /// </summary>
        public int[] GetTexturePropertyNameIDs() => m_textures.Keys.ToArray();
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        public bool HasColor(int nameID) => m_colors.ContainsKey(nameID);
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out Color c) ? c : new Color(0, 0, 0, 0);
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
    }

    public class Renderer : Component
    {
        private Dictionary<int, Color> m_block = new Dictionary<int, Color>();
        private bool m_instanced;
        public bool enabled = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];

        /// <summary>This renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                // The copies keep the source names; Unity adds " (Instance)" to the name of each
                // instanced material.
                if (!m_instanced) sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray();
                m_instanced = true;
                return sharedMaterials;
            }
        }

        public bool HasPropertyBlock() => m_block.Count > 0;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.m_colors.Clear();
            foreach (var kv in m_block) properties.m_colors[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = new Dictionary<int, Color>(properties.m_colors);

        internal override void OnCloned()
        {
            m_block = new Dictionary<int, Color>(m_block);
            m_instanced = false;
        }
    }

    public sealed class MeshFilter : Component { }
    public sealed class ParticleSystem : Component { }
    public sealed class Rigidbody : Component { }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];
        /// <summary>
        /// This is always empty; no LODs can be set in this stub.
        /// </summary>
        public LOD[] GetLODs() => m_lods;
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static AmbientMode ambientMode;
        public static Color ambientLight;
        public static float ambientIntensity = 1f;
    }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>Holds its parameters; it plays no animation.</summary>
    public sealed class Animator : Behaviour
    {
        private Dictionary<int, float> m_values = new Dictionary<int, float>();
        public AnimatorCullingMode cullingMode;
        public AnimatorUpdateMode updateMode;
        public bool applyRootMotion;
        /// <summary>What the controller declares; set when the model is built.</summary>
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];

        /// <summary>
        /// The ids come from the same counter as shader property ids, not from a hash of the name
        /// as in Unity.
        /// </summary>
        public static int StringToHash(string name) => Shader.PropertyToID(name);

        public void SetBool(string name, bool value) => m_values[StringToHash(name)] = value ? 1f : 0f;
        public void SetFloat(string name, float value) => m_values[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_values[id] = value;
        public float GetFloat(int id) => m_values.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(int id, int value) => m_values[id] = value;
        public int GetInteger(int id) => (int)GetFloat(id);
        /// <summary>
        /// This is empty: no state machine runs, so parameters change only through the setters.
        /// </summary>
        public void Update(float deltaTime) { }

        internal override void OnCloned() => m_values = new Dictionary<int, float>(m_values);
    }
}
