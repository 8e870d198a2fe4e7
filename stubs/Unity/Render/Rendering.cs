// Stand-in for UnityEngine rendering objects: renderers, mesh filter, mesh, material, property block,
// shader (property ids and global values), textures, sprites, lights, line/trail renderers, render
// settings, gizmos, GL/Graphics. Nothing is drawn; values are kept so they read back.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        // Plain dictionaries, so Instantiate gives a clone its own copies.
        private Dictionary<int, object> _block = new();
        private Dictionary<int, Dictionary<int, object>> _subBlocks = new();
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // World bounds of the drawn mesh: its local bounds through the transform.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                Bounds local = mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Vector3 min = local.min, max = local.max;
                var world = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    world.Encapsulate(transform.TransformPoint(new Vector3(
                        (i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                }
                return world;
            }
        }

        internal virtual Mesh DrawnMesh
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter ? filter.sharedMesh : null;
            }
        }

        public bool HasPropertyBlock() => _block.Count > 0 || _subBlocks.Count > 0;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties == null ? new() : new(properties._values);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.CopyFrom(_subBlocks.TryGetValue(materialIndex, out Dictionary<int, object> block) ? block : new());

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) _subBlocks.Remove(materialIndex);
            else _subBlocks[materialIndex] = new(properties._values);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }

        internal override Mesh DrawnMesh => sharedMesh;

        /// <summary>
        /// Copies the shared mesh as it is, without posing it by the bones as Unity does, and
        /// leaves the target mesh untouched when no shared mesh is set.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (!sharedMesh) return;
            mesh.CopyFrom(sharedMesh);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private List<int[]> _triangles = new() { new int[0] };

        public Mesh() { }

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => _triangles.Count;
            set
            {
                while (_triangles.Count < value) _triangles.Add(new int[0]);
                if (value < _triangles.Count) _triangles.RemoveRange(value, _triangles.Count - value);
            }
        }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = (Color[])value.Clone(); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in _triangles) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                _triangles = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => _vertices = (Vector3[])inVertices.Clone();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => _normals = (Vector3[])inNormals.Clone();
        public void SetColors(List<Color> inColors) => _colors = inColors.ToArray();

        /// <summary>
        /// Only channel 0 is stored, and any other channel is silently dropped; Unity keeps the
        /// extra UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) _uv = uvs.ToArray();
        }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            if (channel == 0) _uv = (Vector2[])uvs.Clone();
        }

        /// <summary>
        /// Bounds are not recalculated here; in Unity, calculateBounds defaults to true, so this
        /// call also refreshes the bounds there.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => SetTriangles(inTriangles.ToArray(), submesh);
        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds)
        {
            SetTriangles(inTriangles.ToArray(), submesh);
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>
        /// An index at or past subMeshCount makes the mesh grow to fit, so submesh 3 on a
        /// one-submesh mesh gives four submeshes; Unity rejects an out-of-range index with an
        /// error.
        /// </summary>
        public void SetTriangles(int[] inTriangles, int submesh)
        {
            if (submesh >= _triangles.Count) subMeshCount = submesh + 1;
            _triangles[submesh] = (int[])inTriangles.Clone();
        }

        public int[] GetTriangles(int submesh) => (int[])_triangles[submesh].Clone();

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var normals = new Vector3[_vertices.Length];
            foreach (int[] sub in _triangles)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(_vertices[sub[i + 1]] - _vertices[sub[i]], _vertices[sub[i + 2]] - _vertices[sub[i]]);
                    normals[sub[i]] += n;
                    normals[sub[i + 1]] += n;
                    normals[sub[i + 2]] += n;
                }
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            _normals = normals;
        }

        internal void CopyFrom(Mesh source)
        {
            _vertices = source._vertices;
            _normals = source._normals;
            _uv = source._uv;
            _colors = source._colors;
            _triangles = new List<int[]>(source._triangles);
            bounds = source.bounds;
        }

        protected internal override Object CloneAsset()
        {
            var clone = (Mesh)base.CloneAsset();
            clone._triangles = new List<int[]>(_triangles);
            return clone;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new();
        private static readonly Dictionary<int, object> s_globals = new();
        private static readonly Dictionary<string, Shader> s_shaders = new();

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = 1000 + s_ids.Count;
                return id;
            }
        }

        // Every shader the game names is taken as shipped.
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out Shader shader) || !shader)
                s_shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static void SetGlobalFloat(int nameID, float value) => s_globals[nameID] = value;
        public static float GetGlobalFloat(int nameID) => s_globals.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_globals[nameID] = value;
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => s_globals[nameID] = (Vector4[])values.Clone();
    }

    public class Material : Object
    {
        private Dictionary<int, object> _props = new();
        private Shader _shader;

        internal Material() { }
        public Material(Shader shader) { _shader = shader; }

        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            _props = new Dictionary<int, object>(source._props);
        }

        /// <summary>
        /// True only once a value has been set on this material; in Unity it is true for every
        /// property the shader declares, whether or not it was set.
        /// </summary>
        public bool HasProperty(int nameID) => _props.ContainsKey(nameID);
        public void SetFloat(int nameID, float value) => _props[nameID] = value;
        public float GetFloat(int nameID) => _props.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public void SetColor(int nameID, Color value) => _props[nameID] = value;
        public Color GetColor(int nameID) => _props.TryGetValue(nameID, out object v) && v is Color c ? c : default;
        public void SetTexture(int nameID, Texture value) => _props[nameID] = value;
        public Texture GetTexture(int nameID) => _props.TryGetValue(nameID, out object v) ? v as Texture : null;

        protected internal override Object CloneAsset()
        {
            var clone = (Material)base.CloneAsset();
            clone._props = new Dictionary<int, object>(_props);
            return clone;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> _values = new();

        public void Clear() => _values.Clear();
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public Texture GetTexture(int nameID) => _values.TryGetValue(nameID, out object v) ? v as Texture : null;

        internal void CopyFrom(Dictionary<int, object> values)
        {
            _values.Clear();
            foreach (KeyValuePair<int, object> pair in values) _values[pair.Key] = pair.Value;
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color32[] _pixels;

        internal Texture2D() { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture => s_white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;

        public bool Create() => true;
        public void Release() { }
    }

    public class Sprite : Object
    {
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < _positions.Length; i++) _positions[i] = positions[i];
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public sealed class RenderSettings : Object
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Material skybox { get; set; }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// The body is empty, so dest keeps its old contents; Unity copies source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }
    public enum FogMode { Linear = 1, ExponentialSquared = 3 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum LineAlignment { View = 0 }
}
