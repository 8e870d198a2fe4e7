/*
 * Builds a layered fog mesh over the map's terrain once, then publishes object positions to the
 * fog shader every frame. Update retries TryBuild until a MapRenderer with a terrain MeshCollider
 * exists. TryBuild raycasts one height per grid node, computes a density grid from terrain height,
 * distance to the rim walls and distance to the bases, builds the mesh in world space and switches
 * on the camera's depth texture. After that, UpdateHoles refreshes the object lists from
 * ObjectPool every quarter second and writes up to MaxHoles spheres, including a fading trail.
 * SampleHeight and SampleDensity read the grids bilinearly, and OnDestroy undoes the global and
 * camera changes.
 */
using System.Collections.Generic;
using Elbevo.Core.Maps;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Elbevo.Game
{
    /// Nebelband in Senken und am Fuss der Arenawaende.
    ///
    /// Die Hoehen kommen per Raycast vom Gelaende-Mesh (MeshCollider). Elbevo,
    /// Fahrzeuge und Items bohren Loecher ins Band (globale Shader-Werte
    /// _FogHoles/_FogHoleCount); hinter einem Hellmet bleibt kurz eine Schneise.
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class GroundFog : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points to this instance, so
        /// the instance that woke last wins.
        /// </summary>
        public static GroundFog Instance { get; private set; }

        [Header("Wo Nebel liegt")]
        [Tooltip("Unter dieser Gelaendehoehe (m) liegt voller Nebel ...")]
        [SerializeField] private float lowFull = 1f;
        [Tooltip("... ueber dieser keiner mehr.")]
        [SerializeField] private float lowNone = 2f;
        [Tooltip("Ab dieser Hoehe gilt das Gelaende als Randmauer.")]
        [SerializeField] private float rimHeight = 6f;
        [Tooltip("Nebelband am Fuss der Randmauer: voll bis zu diesem Abstand (m) ...")]
        [SerializeField] private float rimInner = 1.5f;
        [Tooltip("... und ausgelaufen bei diesem.")]
        [SerializeField] private float rimOuter = 6f;
        [Tooltip("Um die Basen bleibt es frei: kein Nebel bis zu diesem Abstand (m) ...")]
        [SerializeField] private float baseClear = 10f;
        [Tooltip("... voller Nebel erst ab diesem.")]
        [SerializeField] private float baseFade = 15f;

        [Header("Schichten")]
        [Tooltip("Hoehe jeder Schicht ueber dem Boden (m) -- hoechstens kniehoch.")]
        [SerializeField] private float[] layerHeights = { 0.12f, 0.40f, 0.75f };

        [Tooltip("Deckkraft jeder Schicht (gleiche Reihenfolge).")]
        [SerializeField] private float[] layerAlphas = { 1f, 0.7f, 0.4f };


        [Header("Weggedrueckt")]
        [SerializeField] private float hellmetRadius = 1.5f;
        [SerializeField] private float vehicleRadius = 2.8f;
        [SerializeField] private float itemRadius = 0.9f;

        // Die Schneise hinter einem Hellmet: Punkte im Abstand trailSpacing,
        // die nach trailLife verfallen.
        [Tooltip("Wie lange sich eine Schneise hinter einem Hellmet haelt (Sekunden).")]
        [SerializeField] private float trailLife = 1.6f;
        [Tooltip("Abstand der Schneisenpunkte (m).")]
        [SerializeField] private float trailSpacing = 0.5f;

        /// <summary>
        /// Fixed length of _holes. The whole array is always passed to the shader, and
        /// _FogHoleCount says how many entries were written this frame.
        /// </summary>
        private const int MaxHoles = 64;
        /// <summary>
        /// Cap on the trail points shared by all elbevo.
        /// </summary>
        private const int MaxTrail = 40;
        /// <summary>
        /// Node counts per axis, one more than the HeightMap cells. Node (x, z) sits at world
        /// position x, z, with one metre between nodes.
        /// </summary>
        private int _width;
        private int _depth;
        private float[,] _heights;
        private float[,] _density;

        private MeshRenderer _renderer;
        private Mesh _mesh;
        private bool _built;

        // Loch-Liste fuer die Shader-Globale -- einmal allokiert, nicht je Frame.
        private readonly Vector4[] _holes = new Vector4[MaxHoles];
        private readonly List<TrailPoint> _trail = new List<TrailPoint>();
        /// <summary>
        /// Last position at which each tracked transform dropped a trail point.
        /// </summary>
        private readonly Dictionary<Object, Vector3> _lastTrailDrop = new Dictionary<Object, Vector3>();
        private readonly List<Transform> _elbevo = new List<Transform>();
        private readonly List<Transform> _vehicles = new List<Transform>();
        private readonly List<Transform> _items = new List<Transform>();
        private float _nextListRefresh;


        private static readonly int FogHolesId = Shader.PropertyToID("_FogHoles");
        private static readonly int FogHoleCountId = Shader.PropertyToID("_FogHoleCount");

        private struct TrailPoint { public Vector3 Position; public float Time; }

        private void Awake()
        {
            Instance = this;
            _renderer = GetComponent<MeshRenderer>();
            // aus, bis die Karte da ist -- kein sichtbarer Aufbau.
            _renderer.enabled = false;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // globale Shader-Globale zuruecksetzen -- sonst bohren spaetere
            // Szenen (Lobby!) in den Nebel einer toten Runde hinein.
            Shader.SetGlobalFloat(FogHoleCountId, 0f);
            // _depthCamera is only non-null when EnableDepthTexture found URP camera data, so the
            // option is restored only where it was changed.
            if (_depthCamera) _depthCamera.requiresDepthOption = _previousDepthOption;
            if (_mesh) Destroy(_mesh);
        }

        public bool IsReady => _built;

        /// <summary>Gelaendehoehe an einer Position -- fuer Objekte, die im Nebel stehen.</summary>
        public float SampleHeight(Vector3 position)
        {
            return Sample(_heights, position);
        }

        /// <summary>Nebeldichte an einer Position: 1 voll, 0 leer.</summary>
        public float SampleDensity(Vector3 position)
        {
            return Sample(_density, position);
        }

        /// <summary>Kartengroesse in Knoten.</summary>
        public Vector2 Size => new Vector2(_width, _depth);

        // Bilinear zwischen den Knoten.
        private float Sample(float[,] grid, Vector3 position)
        {
            if (grid == null) return 0f;
            // Clamping to size - 1.001 keeps ix + 1 and iz + 1 inside the grid, and positions off
            // the map take the edge value. Example: x = 3.25 gives ix 3 and fx 0.25.
            float x = Mathf.Clamp(position.x, 0f, _width - 1.001f);
            float z = Mathf.Clamp(position.z, 0f, _depth - 1.001f);
            int ix = (int)x;
            int iz = (int)z;
            float fx = x - ix;
            float fz = z - iz;
            return Mathf.Lerp(
                Mathf.Lerp(grid[ix, iz], grid[ix + 1, iz], fx),
                Mathf.Lerp(grid[ix, iz + 1], grid[ix + 1, iz + 1], fx),
                fz);
        }
        private void Update()
        {
            if (!_built)
            {
                TryBuild();
                // Holes are not published in the frames spent waiting or building.
                return;
            }
            UpdateHoles();
        }

        /// Das Gelaende steht nicht sofort bereit -- jeden Frame erneut versuchen,
        /// bis der MeshCollider des Gelaendes da ist.
        private void TryBuild()
        {
            MapRenderer mapRenderer = FindFirstObjectByType<MapRenderer>();
            if (!mapRenderer) return;

            MeshRenderer terrain = mapRenderer.TerrainRenderer;
            MeshCollider collider = terrain ? terrain.GetComponent<MeshCollider>() : null;
            if (!collider || !collider.sharedMesh) return;

            // Ohne Kartendaten gibt es keinen Nebel -- Komponente abschalten.
            if (!MapCatalog.TryBuild(gameObject.scene.name, out MapData map))
            {
                // A disabled component no longer gets Update, so there are no retries and the
                // renderer stays off.
                enabled = false;
                return;
            }

            // The +1 gives the node grid one point per cell corner.
            _width = map.HeightMap.GetLength(0) + 1;
            _depth = map.HeightMap.GetLength(1) + 1;
            _heights = new float[_width, _depth];
            var solid = new bool[_width, _depth];

            for (int x = 0; x < _width; x++)
            for (int z = 0; z < _depth; z++)
            {
                // The ray starts at y 100 and reaches 200 m down, so terrain between -100 and 100
                // is found. A miss leaves height 0 and solid false, which gives density 0.
                var ray = new Ray(new Vector3(x, 100f, z), Vector3.down);
                if (collider.Raycast(ray, out RaycastHit hit, 200f))
                {
                    _heights[x, z] = hit.point.y;
                    solid[x, z] = true;
                }
            }

            // Basen: Spawnpunkte und Basishaeuser aus den Kartendaten.
            var bases = new List<Vector2>();
            // The map's _x and _y are used as grid x and z.
            foreach (var p in map.SpawnPoints) bases.Add(new Vector2(p._x, p._y));
            foreach (var p in map.BaseHouses) bases.Add(new Vector2(p._x, p._y));

            _density = ComputeDensity(solid, bases);
            BuildMesh();
            EnableDepthTexture();
            _renderer.enabled = true;
            _built = true;
        }

        /// Hoehenfenster x Randmauer-Abstand x Basisbereich, danach 3x3 weichgezeichnet.
        private float[,] ComputeDensity(bool[,] solid, List<Vector2> bases)
        {
            float[,] distance = DistanceToRim(solid);
            var raw = new float[_width, _depth];

            for (int x = 0; x < _width; x++)
            for (int z = 0; z < _depth; z++)
            {
                float high = _heights[x, z];
                // Empty nodes and wall nodes keep a raw density of 0.
                if (!solid[x, z] || high >= rimHeight) continue;

                float lowMask = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(lowFull, lowNone, high));
                // Distances are four-neighbour grid steps, so a wall 3 across and 4 along counts
                // as 7, not 5.
                float rimBand = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(rimInner, rimOuter, distance[x, z]));

                float nearest = float.MaxValue;
                foreach (var b in bases)
                    nearest = Mathf.Min(nearest, Vector2.Distance(b, new Vector2(x, z)));
                // With no bases, nearest stays float.MaxValue, InverseLerp gives 1, and the base
                // mask is 1 everywhere.
                float baseMask = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(baseClear, baseFade, nearest));

                // A node gets fog if it is low or near a wall, whichever is stronger, and the base
                // mask then cuts it.
                raw[x, z] = Mathf.Clamp01(Mathf.Max(lowMask, rimBand)) * baseMask;
            }

            var grid = new float[_width, _depth];
            for (int x = 0; x < _width; x++)
            for (int z = 0; z < _depth; z++)
            {
                float sum = 0;
                int count = 0;
                for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    int nx = x + dx, nz = z + dz;
                    if (nx < 0 || nz < 0 || nx >= _width || nz >= _depth) continue;
                    sum += raw[nx, nz];
                    count++;
                }
                // The blur averages only the neighbours that exist, 4 at corners and 6 on edges.
                // Walls and empty nodes are reset to 0 afterwards, but their zeros still soften
                // the values next to them.
                grid[x, z] = solid[x, z] && _heights[x, z] < rimHeight ? sum / count : 0f;
            }
            return grid;
        }

        private float[,] DistanceToRim(bool[,] solid)
        {
            var dist = new float[_width, _depth];
            var queue = new Queue<Vector2Int>();
            for (int x = 0; x < _width; x++)
            for (int z = 0; z < _depth; z++)
            {
                // Every wall node is a source of a breadth-first fill at distance 0.
                bool isRim = solid[x, z] && _heights[x, z] >= rimHeight;
                dist[x, z] = isRim ? 0 : float.MaxValue;
                if (isRim) queue.Enqueue(new Vector2Int(x, z));
            }
            var dirs = new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
            while (queue.Count > 0)
            {
                Vector2Int p = queue.Dequeue();
                float d = dist[p.x, p.y] + 1;
                foreach (var dir in dirs)
                {
                    Vector2Int n = p + dir;
                    if (n.x < 0 || n.y < 0 || n.x >= _width || n.y >= _depth) continue;
                    // With unit steps and a FIFO queue, the first value written is the shortest.
                    // Without any wall, nodes stay at MaxValue and rimBand becomes 0.
                    if (dist[n.x, n.y] <= d) continue;
                    dist[n.x, n.y] = d;
                    queue.Enqueue(n);
                }
            }
            return dist;
        }

        private void BuildMesh()
        {
            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            // Schichten UEBER dem Boden, jede mit eigener Hoehe und Deckkraft.
            for (int l = 0; l < layerHeights.Length; l++)
            {
                float alpha = l < layerAlphas.Length ? layerAlphas[l] : 1f;
                int offset = vertices.Count;
                for (int z = 0; z < _depth; z++)
                for (int x = 0; x < _width; x++)
                {
                    // Vertex index is offset + z * _width + x, the same layout the triangle loop
                    // below relies on.
                    vertices.Add(new Vector3(x, _heights[x, z] + layerHeights[l], z));
                    colors.Add(new Color(1f, 1f, 1f, _density[x, z] * alpha));
                    // uv.x carries the layer index to the shader.
                    uvs.Add(new Vector2(l, 0f)); // Schichtindex
                }

                for (int z = 0; z < _depth - 1; z++)
                for (int x = 0; x < _width - 1; x++)
                {
                    // Quads whose four corners are all almost empty get no triangles, though their
                    // vertices stay in the mesh.
                    if (_density[x, z] + _density[x + 1, z] + _density[x, z + 1] + _density[x + 1, z + 1] < 0.01f)
                        continue;
                    int i = offset + z * _width + x;
                    triangles.Add(i); triangles.Add(i + _width); triangles.Add(i + 1);
                    triangles.Add(i + 1); triangles.Add(i + _width); triangles.Add(i + _width + 1);
                }
            }

            _mesh = new Mesh { name = "Bodennebel" };
            // The default 16-bit index format stops at 65535. Example: 3 layers of 129 x 129 nodes
            // make 49923 vertices, but 3 layers of 150 x 150 make 67500 and need UInt32.
            if (vertices.Count > 65000)
                _mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            _mesh.SetVertices(vertices);
            _mesh.SetColors(colors);
            _mesh.SetUVs(0, uvs);
            _mesh.SetTriangles(triangles, 0);
            _mesh.RecalculateBounds();

            // Das Mesh liegt in Weltkoordinaten -- Transform auf Identitaet.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            transform.localScale = Vector3.one;
            GetComponent<MeshFilter>().sharedMesh = _mesh;
        }

        /// Hole-Punching braucht die Depth-Texture der Kamera im Universal-Renderer.
        private UniversalAdditionalCameraData _depthCamera;
        private CameraOverrideOption _previousDepthOption;

        private void EnableDepthTexture()
        {
            Camera camera = null;
            // Bevorzugt die aktive Kamera namens "Camera", sonst Camera.main.
            foreach (Camera candidate in FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                // If several cameras match, the loop keeps the last one.
                if (candidate.name == "Camera" && candidate.enabled)
                    camera = candidate;
            }
            if (!camera) camera = Camera.main;
            // Without URP camera data nothing is changed, and OnDestroy restores nothing.
            if (!camera || !camera.TryGetComponent(out _depthCamera)) return;

            _previousDepthOption = _depthCamera.requiresDepthOption;
            _depthCamera.requiresDepthOption = CameraOverrideOption.On;
        }

        private void UpdateHoles()
        {
            float now = Time.time;

            if (now >= _nextListRefresh)
            {
                // Between refreshes, destroyed transforms are caught by the null checks below.
                _nextListRefresh = now + 0.25f;
                RefreshLists();
            }

            // Holes fill in the order elbevo, vehicles, newest trail points, items. Once
            // MaxHoles is reached, items are dropped first.
            int n = 0;

            foreach (Transform t in _elbevo)
            {
                // Once the array is full, the remaining elbevo also drop no trail points.
                if (!t || !t.gameObject.activeInHierarchy || n >= MaxHoles) continue;
                Vector3 p = t.position;
                _holes[n++] = new Vector4(p.x, p.y, p.z, hellmetRadius);

                // Schneise: den Abstand immer vom zuletzt gesetzten Punkt aus
                // bemessen.
                if (!_lastTrailDrop.TryGetValue(t, out Vector3 last) || (p - last).sqrMagnitude >= trailSpacing * trailSpacing)
                {
                    _lastTrailDrop[t] = p;
                    // All elbevo share one trail of at most MaxTrail points, and the oldest
                    // point goes first.
                    if (_trail.Count >= MaxTrail) _trail.RemoveAt(0);
                    _trail.Add(new TrailPoint { Position = p, Time = now });
                }
            }

            foreach (Transform t in _vehicles)
            {
                if (!t || !t.gameObject.activeInHierarchy || n >= MaxHoles) continue;
                Vector3 p = t.position;
                _holes[n++] = new Vector4(p.x, p.y, p.z, vehicleRadius);
            }

            // Expired points are removed first, and the loop runs from the newest point, so the
            // newest points get the slots that are left.
            _trail.RemoveAll(point => now - point.Time > trailLife);
            for (int i = _trail.Count - 1; i >= 0 && n < MaxHoles; i--)
            {
                TrailPoint point = _trail[i];
                // remaining runs from 1 (new) to 0 (at trailLife). Halfway through, the radius is 1.5 *
                // 0.5^0.6 ≈ 0.99 m.
                float remaining = 1f - (now - point.Time) / trailLife;
                // aeltere Punkte schrumpfen -- die Schneise laeuft aus.
                _holes[n++] = new Vector4(point.Position.x, point.Position.y, point.Position.z,
                    hellmetRadius * Mathf.Pow(Mathf.Clamp01(remaining), 0.6f));
            }

            foreach (Transform t in _items)
            {
                if (!t || !t.gameObject.activeInHierarchy || n >= MaxHoles) continue;
                Vector3 p = t.position;
                _holes[n++] = new Vector4(p.x, p.y, p.z, itemRadius);
            }

            // Entries from index n onward still hold values from earlier frames, and the count is
            // sent with the array.
            Shader.SetGlobalVectorArray(FogHolesId, _holes);
            Shader.SetGlobalFloat(FogHoleCountId, n);
        }

        private void RefreshLists()
        {
            _elbevo.Clear();
            _vehicles.Clear();
            _items.Clear();

            var pool = ObjectPool.Instance;
            if (!pool) return;

            foreach (var (_, hellmet) in pool.HellmetPool.GetAllActive())
            {
                if (!hellmet) continue;
                // The visual object's position is used when one exists, otherwise the hellmet's
                // own transform.
                _elbevo.Add(hellmet.VisualObject ? hellmet.VisualObject.transform : hellmet.transform);
            }
            foreach (var (_, vehicle) in pool.VehiclePool.GetAllActive())
            {
                if (vehicle) _vehicles.Add(vehicle.transform);
            }
            foreach (var (_, item) in pool.ItemPool.GetAllActive())
            {
                if (item) _items.Add(item.transform);
            }

            // Abgemeldete Elbevo nicht ewig mit einem Punkt im Dictionary behalten.
            if (_lastTrailDrop.Count > 32) _lastTrailDrop.Clear();
        }
    }
}
