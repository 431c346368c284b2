// Stand-in for UnityEngine's rendering types (Renderer, Material, Shader, Texture2D, Mesh, Light, ...):
// plain holders that keep what is set on them and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class Renderer : Component
    {
        bool _enabled = true;
        Material[] _materials = new Material[0];
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool castShadows = true;
        public bool receiveShadows = true;
        /// <summary>
        /// Unity gives the world-space box around the rendered mesh. This stub always gives a box
        /// of zero size at the transform's position, whatever mesh, scale or material the renderer
        /// has.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        public Material[] sharedMaterials { get { return (Material[])_materials.Clone(); } set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); } }
        // Like Unity, reading material(s) gives this renderer its own copies.
        public Material material
        {
            get { if (_materials.Length == 0) return null; MakeOwn(0); return _materials[0]; }
            set { sharedMaterial = value; }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < _materials.Length; i++) MakeOwn(i); return (Material[])_materials.Clone(); }
            set { sharedMaterials = value; }
        }
        void MakeOwn(int i)
        {
            if (_materials[i] == null || ReferenceEquals(_materials[i].instanceOf, this)) return;
            Material m = new Material(_materials[i]);
            m.name = _materials[i].name + " (Instance)";
            m.instanceOf = this;
            _materials[i] = m;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public bool updateWhenOffscreen;
        public Bounds localBounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh
        {
            // Unity's MeshFilter.mesh gives the filter its own copy of the shared mesh on first
            // read. Here the getter returns sharedMesh itself and only creates an empty Mesh when
            // none is set, so edits reach every user of that mesh.
            get { if (sharedMesh == null) sharedMesh = new Mesh(); return sharedMesh; }
            set { sharedMesh = value; }
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public Bounds bounds;
        List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Mesh() { name = string.Empty; }
        public int vertexCount { get { return vertices.Length; } }
        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (value >= 0 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        public int[] triangles
        {
            get { List<int> all = new List<int>(); foreach (int[] s in subMeshes) all.AddRange(s); return all.ToArray(); }
            set { subMeshes = new List<int[]> { value ?? new int[0] }; }
        }
        public int[] GetTriangles(int submesh) { return (int[])subMeshes[submesh].Clone(); }
        public void SetTriangles(int[] tris, int submesh) { subMeshes[submesh] = tris ?? new int[0]; }
        public void Clear()
        {
            vertices = new Vector3[0]; normals = new Vector3[0];
            uv = new Vector2[0]; colors = new Color[0];
            subMeshes = new List<int[]> { new int[0] };
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[vertices.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            List<Vector3> v = new List<Vector3>(); List<Vector3> n = new List<Vector3>(); List<Vector2> u = new List<Vector2>();
            List<int[]> subs = new List<int[]>(); List<int> merged = new List<int>();
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null) continue;
                int offset = v.Count;
                foreach (Vector3 p in ci.mesh.vertices) v.Add(useMatrices ? ci.transform.MultiplyPoint3x4(p) : p);
                foreach (Vector3 p in ci.mesh.normals) n.Add(useMatrices ? ci.transform.MultiplyPoint3x4(p) - ci.transform.MultiplyPoint3x4(Vector3.zero) : p);
                u.AddRange(ci.mesh.uv);
                int[] tris = ci.mesh.GetTriangles(ci.subMeshIndex);
                for (int i = 0; i < tris.Length; i++) tris[i] += offset;
                if (mergeSubMeshes) merged.AddRange(tris); else subs.Add(tris);
            }
            // Clear empties colors and nothing refills them, so the inputs' vertex colours are
            // dropped here. Unity's CombineMeshes carries them into the combined mesh.
            Clear();
            vertices = v.ToArray();
            normals = n.Count == v.Count ? n.ToArray() : new Vector3[0];
            uv = u.Count == v.Count ? u.ToArray() : new Vector2[0];
            subMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (subs.Count > 0 ? subs : new List<int[]> { new int[0] });
            RecalculateBounds();
        }
    }

    public class Shader : Object
    {
        public Shader(string name) { this.name = name; }
        /// <summary>
        /// Unity returns null for a name that matches no shader. This stub always makes a new
        /// Shader with that name, so a lookup never fails and two lookups never give the same
        /// object.
        /// </summary>
        public static Shader Find(string name) { return new Shader(name); }
    }

    public class Material : Object
    {
        public Shader shader;
        internal Renderer instanceOf;     // the renderer whose own copy this is (Renderer.material)
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        /// <summary>
        /// Unity compiles this string as shader source. Here it only becomes the name of a new
        /// Shader.
        /// </summary>
        public Material(string contents) { name = string.Empty; shader = new Shader(contents); }
        public Material(Shader shader) { name = string.Empty; this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors); floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        /// <summary>
        /// The pass count is fixed at one, and SetPass always reports success without doing
        /// anything. In Unity, both depend on the shader.
        /// </summary>
        public int passCount { get { return 1; } }

        /// <summary>
        /// Unity answers from the material's shader. Here a name counts only once something has
        /// been set under it, except _Color and _MainTex, which always count.
        /// </summary>
        public bool HasProperty(string propertyName)
        {
            return colors.ContainsKey(propertyName) || floats.ContainsKey(propertyName) || textures.ContainsKey(propertyName)
                || propertyName == "_Color" || propertyName == "_MainTex";
        }
        public void SetColor(string propertyName, Color color) { colors[propertyName] = color; }
        public Color GetColor(string propertyName) { Color c; return colors.TryGetValue(propertyName, out c) ? c : Color.white; }
        public void SetFloat(string propertyName, float value) { floats[propertyName] = value; }
        public float GetFloat(string propertyName) { float f; return floats.TryGetValue(propertyName, out f) ? f : 0f; }
        public void SetTexture(string propertyName, Texture texture) { textures[propertyName] = texture; }
        public Texture GetTexture(string propertyName) { Texture t; return textures.TryGetValue(propertyName, out t) ? t : null; }
        public void Lerp(Material start, Material end, float t)
        {
            foreach (KeyValuePair<string, Color> kv in start.colors) colors[kv.Key] = Color.Lerp(kv.Value, end.GetColor(kv.Key), t);
            foreach (KeyValuePair<string, float> kv in start.floats) floats[kv.Key] = Mathf.Lerp(kv.Value, end.GetFloat(kv.Key), t);
        }
        public bool SetPass(int pass) { return true; }
    }

    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get { return w; } set { w = value; } }
        public virtual int height { get { return h; } set { h = value; } }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        byte[] imageBytes;
        public TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            name = string.Empty;
            this.format = format;
            Size(width, height);
        }
        void Size(int width, int height)
        {
            w = Math.Max(width, 0); h = Math.Max(height, 0);
            pixels = new Color[w * h];
        }
        public Color GetPixel(int x, int y)
        {
            if (w == 0 || h == 0) return Color.clear;
            // Out-of-range coordinates are always clamped to the edge here. Unity clamps or
            // repeats them according to wrapMode.
            x = Math.Min(Math.Max(x, 0), w - 1); y = Math.Min(Math.Max(y, 0), h - 1);
            return pixels[y * w + x];
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public Color[] GetPixels() { return (Color[])pixels.Clone(); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Color[] r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public void SetPixels(Color[] colors) { if (colors != null) Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        /// <summary>
        /// These Apply overloads are empty. Unity uploads the pixel changes to the graphics card,
        /// but this stub reads pixels straight from its array, so nothing is needed.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Resize(int width, int height) { Size(width, height); return true; }
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; Size(width, height); return true; }
        /// <summary>
        /// Both ReadPixels overloads leave the texture untouched. Unity copies the given area of
        /// the active render target into it.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }

        // The bytes given to LoadImage are kept and handed back; with nothing drawn, a blank texture
        // is encoded as a minimal uncompressed PNG of its size.
        public byte[] EncodeToPNG() { return imageBytes != null ? (byte[])imageBytes.Clone() : BlankPNG(w, h); }

        /// <summary>
        /// Unity decodes the image into the texture's pixels. Here only the size is read from the
        /// header: Size leaves every pixel cleared, the format stays as it was, and EncodeToPNG
        /// later returns these bytes even after SetPixel changes.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            int pw, ph;
            if (!ImageSize(data, out pw, out ph)) return false;
            Size(pw, ph);
            imageBytes = (byte[])data.Clone();
            return true;
        }

        // Width and height of a PNG (IHDR) or JPEG (SOF marker).
        internal static bool ImageSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                width = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                height = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return true;
            }
            if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length && d[i] == 0xFF)
                {
                    int marker = d[i + 1];
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = (d[i + 5] << 8) | d[i + 6];
                        width = (d[i + 7] << 8) | d[i + 8];
                        return true;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        static byte[] BlankPNG(int width, int height)
        {
            width = Math.Max(width, 1); height = Math.Max(height, 1);
            MemoryStream raw = new MemoryStream();
            for (int y = 0; y < height; y++) { raw.WriteByte(0); raw.Write(new byte[width * 4], 0, width * 4); }
            MemoryStream z = new MemoryStream();
            using (System.IO.Compression.ZLibStream zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true))
                zs.Write(raw.ToArray(), 0, (int)raw.Length);
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, 0, 8);
            byte[] ihdr = new byte[13];
            BE(ihdr, 0, width); BE(ihdr, 4, height); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void BE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8]; BE(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= i < 8 ? head[i] : data[i - 8];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            byte[] c = new byte[4]; BE(c, 0, (int)~crc); s.Write(c, 0, 4);
        }
    }

    public class RenderTexture : Texture
    {
        public int depth;
        public RenderTexture(int width, int height, int depth) { w = width; h = height; this.depth = depth; name = string.Empty; }
    }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 0.5f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        internal Vector3[] positions = new Vector3[0];
        internal float startWidth = 1f, endWidth = 1f;
        internal Color startColor = Color.white, endColor = Color.white;
        public void SetVertexCount(int count) { Array.Resize(ref positions, Math.Max(count, 0)); }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < positions.Length) positions[index] = position; }
        public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
        public void SetColors(Color start, Color end) { startColor = start; endColor = end; }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float startWidth = 1f, endWidth = 1f;
        public bool autodestruct;
    }

    public class Skybox : Behaviour
    {
        public Material material;
    }

    public class Projector : Behaviour
    {
        public Material material;
    }

    public class TextMesh : Component
    {
        public string text = string.Empty;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor anchor;
    }

    public static class Gizmos
    {
        public static Color color = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawRay(Ray r) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawIcon(Vector3 center, string name) { }
    }

    public static class GL
    {
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
    }

    public static class Graphics
    {
        public static void DrawMeshNow(Mesh mesh, Vector3 position, Quaternion rotation) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Color fogColor = Color.gray;
        public static float fogDensity = 0.01f;
        public static Color ambientLight = Color.black;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is fixed at false here. Unity reports whether the graphics hardware supports
        /// shadows.
        /// </summary>
        public static bool supportsShadows { get { return false; } }
    }

    public enum QualityLevel { Fastest = 0, Fast = 1, Simple = 2, Good = 3, Beautiful = 4, Fantastic = 5 }

    public static class QualitySettings
    {
        public static QualityLevel currentLevel = QualityLevel.Good;
    }
}
