// Stand-in for Unity's rendering objects (UnityEngine.Camera, Renderer, MeshRenderer, SpriteRenderer,
// LineRenderer, Material, MaterialPropertyBlock, Shader, Mesh, MeshFilter, Texture, Texture2D,
// RenderTexture, Sprite, Graphics, ScreenCapture). Nothing is drawn: objects keep the values set on
// them, a camera maps between world and screen with a plain perspective projection, and captured
// images are blank but valid PNG/JPEG files of the requested size.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                var cameras = FindObjectsByType<Camera>(FindObjectsSortMode.None);
                // Unlike Unity, where Camera.main is null when no camera is tagged MainCamera,
                // this falls back to the first camera found.
                return cameras.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? cameras.FirstOrDefault();
            }
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        private float Focal => 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Screen pixels (origin bottom left) and, in z, the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            var x = local.x * Focal / aspect / z;
            var y = local.y * Focal / z;
            return new Vector3((x + 1f) * 0.5f * pixelWidth, (y + 1f) * 0.5f * pixelHeight, local.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            var x = (position.x / pixelWidth * 2f - 1f) * aspect / Focal;
            var y = (position.y / pixelHeight * 2f - 1f) / Focal;
            // Unlike Unity, whose ray starts on the camera's near clip plane, this ray starts at
            // the camera's own position.
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1f));
        }

        public void Render() { }
    }

    public class Renderer : Component
    {
        private Material _material;
        private bool _materialIsInstance;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => _material;
            set { _material = value; _materialIsInstance = false; }
        }

        /// <summary>Like Unity: reading gives this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                if (_material != null && !_materialIsInstance)
                {
                    _material = new Material(_material);
                    _materialIsInstance = true;
                }
                return _material;
            }
            set { _material = value; _materialIsInstance = true; }
        }

        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        private MaterialPropertyBlock _block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties?.Copy();

        /// <summary>Local bounds of what is drawn (the mesh of a MeshFilter, a sprite's rectangle); zero size when none.</summary>
        public virtual Bounds localBounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        /// <summary>World-space box around the local bounds placed by the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var c = local.center;
                var e = local.extents;
                var result = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    var corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    result.Encapsulate(transform.TransformPoint(corner));
                }
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; }

        /// <summary>Sliced and tiled sprites span their size; a simple one its sprite.</summary>
        public override Bounds localBounds =>
            drawMode != SpriteDrawMode.Simple ? new Bounds(Vector3.zero, new Vector3(size.x, size.y, 0f))
            : sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out var id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }

        /// <summary>Every shader name is found: there is no renderer to miss one.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>Named values kept by property id.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => Values[nameID] = value;
        public void Clear() => Values.Clear();

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            foreach (var pair in Values) copy.Values[pair.Key] = pair.Value;
            return copy;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            foreach (var pair in source._values) _values[pair.Key] = pair.Value;
            _keywords.UnionWith(source._keywords);
            foreach (var pair in source._tags) _tags[pair.Key] = pair.Value;
        }

        // Placeholder art from Resources.
        private Material() { }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = (int)Rendering.RenderQueue.Geometry;
        public bool enableInstancing { get; set; }

        public Color color
        {
            get => GetColor(Shader.PropertyToID("_Color"));
            set => SetColor(Shader.PropertyToID("_Color"), value);
        }

        /// <summary>A placeholder material has no declared properties, so only properties set on it exist.</summary>
        public bool HasProperty(int nameID) => _values.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => _values.TryGetValue(nameID, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Unlike Unity, whose vertices, normals, uv and triangles getters and setters copy the
        /// arrays, these properties keep and hand out the same array. Editing a returned array in
        /// place therefore changes the mesh.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        /// <summary>
        /// Unity recalculates the bounds when triangles are assigned, but here bounds change only
        /// through RecalculateBounds or a direct set.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        public void Clear()
        {
            vertices = new Vector3[0];
            normals = new Vector3[0];
            uv = new Vector2[0];
            triangles = new int[0];
        }

        /// <summary>Each vertex's normal: the normalized sum of its triangles' face normals (clockwise is the front).</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                sums[a] += n;
                sums[b] += n;
                sums[c] += n;
            }
            normals = sums.Select(n => n.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; } = 1;
        public virtual int height { get; protected set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
        }

        // Placeholder art from Resources.
        private Texture2D() { }

        /// <summary>Copies from the active render target: nothing is drawn, so the pixels stay blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }

        public byte[] EncodeToPNG() => BlankImage.Png(width, height);
        /// <summary>
        /// The quality argument is ignored, unlike in Unity, and the file is the blank image
        /// whatever the texture holds.
        /// </summary>
        public byte[] EncodeToJPG(int quality) => BlankImage.Jpeg(width, height);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            this.format = format;
        }

        public RenderTextureFormat format { get; }

        /// <summary>
        /// Unity pools temporary render textures and hands released ones out again, but here
        /// GetTemporary always allocates a new texture and ReleaseTemporary does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) { }
        public void Release() { }
    }

    public class Sprite : Object
    {
        private Texture2D _texture;
        private Rect _rect = new Rect(0, 0, 1, 1);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private float _pixelsPerUnit = 100f;

        // Placeholder art from Resources: a blank 1×1 texture.
        private Sprite() { }

        /// <summary>For the host's scene; the pivot is normalized (0..1) within the rectangle, as in Unity.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { _texture = texture, _rect = rect, _pivot = pivot, _pixelsPerUnit = pixelsPerUnit };

        public Texture2D texture => _texture ??= new Texture2D(1, 1) { name = name };

        /// <summary>Local bounds in world units, around the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(_rect.width / _pixelsPerUnit, _rect.height / _pixelsPerUnit, 0f);
                var center = new Vector3((0.5f - _pivot.x) * size.x, (0.5f - _pivot.y) * size.y, 0f);
                return new Bounds(center, size);
            }
        }
    }

    public static class Graphics
    {
        /// <summary>Runs a material pass from one texture into another: nothing is drawn.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of the screen's size times the factor.</summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            var factor = Math.Max(1, superSize);
            // Unity writes the screenshot after the frame has been rendered, but this writes the
            // file at once, before the call returns.
            File.WriteAllBytes(filename, BlankImage.Png(Screen.width * factor, Screen.height * factor));
        }
    }

    /// <summary>Blank (mid-grey) image files: a real PNG and a real baseline JPEG of a given size.</summary>
    internal static class BlankImage
    {
        public static byte[] Png(int width, int height)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + width * 3];
                for (var i = 1; i < row.Length; i++) row[i] = 128;
                for (var y = 0; y < height; y++) z.Write(row, 0, row.Length);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, width);
            WriteBigEndian(header, 4, height);
            header[8] = 8;  // bit depth
            header[9] = 2;  // truecolour RGB
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", raw.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>
        /// One grey component; every 8×8 block has a zero DC difference and no AC terms, so with
        /// one-symbol Huffman tables each block is two bits.
        /// </summary>
        public static byte[] Jpeg(int width, int height)
        {
            var s = new MemoryStream();
            s.Write(new byte[] { 0xFF, 0xD8 });                                   // SOI
            s.Write(new byte[] { 0xFF, 0xDB, 0x00, 0x43, 0x00 });                 // DQT, table 0
            for (var i = 0; i < 64; i++) s.WriteByte(1);
            s.Write(new byte[] { 0xFF, 0xC0, 0x00, 0x0B, 0x08,                    // SOF0, 8-bit
                (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width,
                0x01, 0x01, 0x11, 0x00 });                                          // 1 component
            foreach (var tableClass in new byte[] { 0x00, 0x10 })                  // DHT: DC 0, AC 0
            {
                s.Write(new byte[] { 0xFF, 0xC4, 0x00, 0x14, tableClass, 0x01 });
                s.Write(new byte[15]);
                s.WriteByte(0x00);                                                  // the one symbol
            }
            s.Write(new byte[] { 0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00 }); // SOS
            var blocks = (long)((width + 7) / 8) * ((height + 7) / 8);
            var bits = blocks * 2;
            var bytes = (bits + 7) / 8;
            for (long i = 0; i < bytes; i++)
            {
                var used = (int)Math.Min(8, bits - i * 8);
                s.WriteByte((byte)((1 << (8 - used)) - 1));                         // zeros, then 1-padding
            }
            s.Write(new byte[] { 0xFF, 0xD9 });                                   // EOI
            return s.ToArray();
        }

        private static void WriteBigEndian(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBigEndian(length, 0, data.Length);
            s.Write(length);
            var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes);
            s.Write(data);
            var crc = new byte[4];
            WriteBigEndian(crc, 0, (int)Crc32(typeBytes, data));
            s.Write(crc);
        }

        private static uint Crc32(byte[] a, byte[] b)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var part in new[] { a, b })
            {
                foreach (var x in part)
                {
                    crc ^= x;
                    for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
