// Stand-in for the game engine's rendering: meshes, renderers, materials, textures, sprites and cameras kept as data (not the real engine).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }
    public enum SpritePackingRotation { None }

    public partial class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private int[] _triangles = new int[0];
        public Color[] colors = new Color[0];
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        // Assigning triangles recalculates the bounds, as the engine does.
        public int[] triangles { get => (int[])_triangles.Clone(); set { _triangles = value == null ? new int[0] : (int[])value.Clone(); RecalculateBounds(); } }
        // Only a hint for the GPU upload; the data is the same either way.
        public void MarkDynamic() { }
        public void Clear() { _vertices = new Vector3[0]; _triangles = new int[0]; colors = new Color[0]; bounds = new Bounds(); }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public partial class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial;
        /// <summary>
        /// A renderer type without its own override reports a zero-size box at its position. The
        /// engine instead gives the world box around what the renderer draws.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // A local box turned into the world box around its eight transformed corners.
        internal Bounds WorldBox(Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return b;
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? WorldBox(filter.sharedMesh.bounds) : new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public override Bounds bounds => sharedMesh != null ? WorldBox(sharedMesh.bounds) : new Bounds(transform.position, Vector3.zero);
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace = true;
        public bool loop;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount
        {
            get => _positions.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(_positions, p, Math.Min(p.Length, _positions.Length)); _positions = p; }
        }
        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPositions(Vector3[] positions) { Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length)); }
        public override Bounds bounds
        {
            get
            {
                if (_positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3 W(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
                var b = new Bounds(W(_positions[0]), Vector3.zero);
                foreach (var p in _positions) b.Encapsulate(W(p));
                return b;
            }
        }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        /// <summary>
        /// Every name gives a shader here, made on first request and reused after that. The
        /// engine's Shader.Find returns null for a name it has no shader for.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Found.TryGetValue(name, out var s) || s == null) Found[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public partial class Material : Object
    {
        public Shader shader;
        /// <summary>
        /// This is fixed at 2000 whatever the shader. In the engine, a new material takes its queue
        /// from its shader by default.
        /// </summary>
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; }
    }

    // Textures keep their pixels, bottom row first, as the engine's GetPixels gives them.
    public partial class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        internal int w, h;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public int width => w;
        public int height => h;
        internal override void OnClone() { pixels = (Color[])pixels.Clone(); }
        internal void Alloc() { pixels = new Color[Math.Max(0, w * h)]; }
        internal Color Pixel(int x, int y)
        {
            if (w == 0 || h == 0) return new Color(0f, 0f, 0f, 0f);
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1); }
            else { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            return pixels[y * w + x];
        }
        internal Color Nearest(float u, float v) => Pixel(Mathf.FloorToInt(u * w), Mathf.FloorToInt(v * h));
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D _white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The format, mip chain and linear flag are ignored, so every texture keeps one float
        /// Color per pixel and no mip levels. The engine builds mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            w = width; h = height; Alloc();
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < _white.pixels.Length; i++) _white.pixels[i] = Color.white;
                }
                return _white;
            }
        }
        public Color GetPixel(int x, int y) => Pixel(x, y);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(Pixel(x0, y0), Pixel(x0 + 1, y0), fx), Color.Lerp(Pixel(x0, y0 + 1), Pixel(x0 + 1, y0 + 1), fx), fy);
        }
        public void Apply() { Apply(true, false); }
        // The pixels are already the texture's data; there is no GPU copy to upload.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        // Copies from RenderTexture.active, rows counted from the bottom.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            if (src == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    if (sx < 0 || sy < 0 || sx >= src.w || sy >= src.h) continue;
                    SetPixel(destX + i, destY + j, src.pixels[sy * src.w + sx]);
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; Alloc(); }
        /// <summary>
        /// This always makes a new texture and never reuses one from a pool, as the engine's
        /// GetTemporary can. Depth and format are ignored, and ReleaseTemporary destroys the
        /// texture instead of keeping it for reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) DestroyImmediate(temp); }
    }

    public static partial class Graphics
    {
        // Each target pixel takes the nearest source pixel at uv * scale + offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.Nearest((x + 0.5f) / dest.w * scale.x + offset.x, (y + 0.5f) / dest.h * scale.y + offset.y);
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        // Sprite.Create never packs into an atlas, so no sprite here is packed or turned.
        public bool packed => false;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;
        // Pivot is given normalized, kept in pixels as the engine reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        // A full-rect quad: corners in texture UVs and in units around the pivot.
        public Vector2[] uv => texture == null ? new Vector2[0] : new[]
        {
            new Vector2(rect.xMin / texture.width, rect.yMin / texture.height), new Vector2(rect.xMin / texture.width, rect.yMax / texture.height),
            new Vector2(rect.xMax / texture.width, rect.yMax / texture.height), new Vector2(rect.xMax / texture.width, rect.yMin / texture.height)
        };
        public Vector2[] vertices => new[]
        {
            new Vector2(-pivot.x, -pivot.y) / pixelsPerUnit, new Vector2(-pivot.x, rect.height - pivot.y) / pixelsPerUnit,
            new Vector2(rect.width - pivot.x, rect.height - pivot.y) / pixelsPerUnit, new Vector2(rect.width - pivot.x, -pivot.y) / pixelsPerUnit
        };
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled && c.gameObject.activeInHierarchy && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        // Pinhole projection onto Screen.width x Screen.height; z is the depth along the view, negative behind.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            return new Vector3(Screen.width * 0.5f + p.x * f / z, Screen.height * 0.5f + p.y * f / z, p.z);
        }
    }

    public static partial class Sim
    {
        // Shader names and property ids stay (the plugin caches ids in statics); the destroyed active target goes.
        static partial void ResetRendering() { RenderTexture.active = null; }
    }
}
