// Stand-in for the Unity engine: meshes, materials, shaders, textures, sprites, renderers and cameras as plain data.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public sealed class Mesh : Object
    {
        [SerializeField] Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] Vector3[] m_Normals = new Vector3[0];
        [SerializeField] Vector2[] m_UV = new Vector2[0];
        [SerializeField] List<int> m_Triangles = new List<int>();
        [field: SerializeField] public Bounds bounds { get; set; }
        [field: SerializeField] public IndexFormat indexFormat { get; set; }

        public int vertexCount => m_Vertices.Length;
        /// <summary>
        /// This returns the stored array itself, so writing into it changes the mesh, whereas Unity
        /// returns a fresh copy on every read.
        /// </summary>
        public Vector3[] vertices => m_Vertices;
        public Vector3[] normals => m_Normals;
        public int[] triangles => m_Triangles.ToArray();

        public void SetVertices(List<Vector3> inVertices) { m_Vertices = inVertices.ToArray(); RecalculateBounds(); }
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept and other channels are dropped silently, whereas Unity stores UVs
        /// for channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_UV = uvs.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            foreach (int i in triangles)
                if (i < 0 || i >= m_Vertices.Length) throw new ArgumentException($"Mesh.SetTriangles: index {i} is out of bounds (vertices: {m_Vertices.Length})");
            // The submesh argument is ignored and a single index list is kept, whereas Unity keeps
            // a separate list per submesh.
            m_Triangles = new List<int>(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        /// <summary>
        /// The empty body means no tangents are ever produced, whereas Unity computes them from the
        /// normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = m_Vertices[0], max = min;
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>
        {
            ["Standard"] = new Shader("Standard", "_Color", "_MainTex", "_Metallic", "_Glossiness"),
            ["Legacy Shaders/Diffuse"] = new Shader("Legacy Shaders/Diffuse", "_Color", "_MainTex"),
        };
        internal readonly HashSet<int> _properties = new HashSet<int>();

        Shader(string name, params string[] properties)
        {
            this.name = name;
            hideFlags = HideFlags.DontUnloadUnusedAsset;
            foreach (var p in properties) _properties.Add(PropertyToID(p));
        }

        /// <summary>
        /// Only the two names in Known resolve, and any other name gives null, whereas Unity finds
        /// any shader included in the build.
        /// </summary>
        public static Shader Find(string name) => name != null && Known.TryGetValue(name, out var s) ? s : null;
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
            mainTextureScale = source.mainTextureScale;
        }

        public Shader shader { get; set; }
        public Color color { get => _values.TryGetValue(ColorId, out var c) ? (Color)c : Color.white; set => _values[ColorId] = value; }
        public Texture mainTexture { get => _values.TryGetValue(MainTexId, out var t) ? (Texture)t : null; set => _values[MainTexId] = value; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1, 1);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => _values.ContainsKey(nameID) || (shader != null && shader._properties.Contains(nameID));
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        [field: SerializeField] public virtual int width { get; set; }
        [field: SerializeField] public virtual int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// The format and mipChain arguments are ignored in this stub.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        // Reading the (blank) screen or render target: nothing to copy.
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// This always allocates a new texture and ignores depthBuffer and format, whereas Unity
        /// may hand back a pooled texture.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture { width = width, height = height, name = "TempBuffer" };
        /// <summary>
        /// The texture is destroyed at once, whereas Unity returns it to its pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Object.DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// Nothing is copied here, unlike Unity, which draws source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class ScreenCapture
    {
        // Nothing is drawn here: the screenshot is an empty file.
        public static void CaptureScreenshot(string filename)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(filename, new byte[0]);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture != null ? texture.name : "" };
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        // World-space box of the drawn mesh; a point at the transform when there is none.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer sk ? sk.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public class LODGroup : Component { }

    public class Camera : Behaviour
    {
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (!c.enabled) continue;
                    if (c.tag == "MainCamera") return c;
                    first ??= c;
                }
                // With no enabled camera tagged MainCamera, this stub returns the first enabled
                // camera in instance ID order, whereas Unity returns null.
                return first;
            }
        }
    }
}
