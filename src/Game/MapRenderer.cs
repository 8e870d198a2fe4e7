/*
 * DrawMap, ApplyCutouts and ApplyTheme each end in Rebuild. Rebuild remakes the mesh and collider
 * from a private copy of the heights. Once a cut-out list has arrived, even an empty one, it also
 * builds the splatmap, walk mask and scattered props. Cut-outs or a theme applied before the first
 * height map wait for DrawMap. The static helpers share the index z * width + x and the quad split
 * along its a-d diagonal, so SampleMeshHeight and the props sit on the drawn surface.
 */
using System.Collections.Generic;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.MathTypes;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Draws the terrain of the running match from the world's visible height map: one vertex per
    /// cell on whole coordinates, height = byte / 8. DrawMap runs every tick and rebuilds only when
    /// the heights change; cut-outs and theme restyle the terrain already drawn. Once the cut-outs
    /// are in (the scenery has loaded) the property block holds the splatmap (_Control) and the
    /// walk mask (_WalkMask).
    /// </summary>
    public class MapRenderer : MonoBehaviour
    {
        private static readonly int ControlId = Shader.PropertyToID("_Control");
        private static readonly int WalkMaskId = Shader.PropertyToID("_WalkMask");

        [SerializeField] private Material terrainMaterial;
        [Tooltip("Standardwerte der Splatmap; ein MapTheme kann sie je Karte ersetzen.")]
        [SerializeField] private SplatmapSettings splatmap = new();
        [Tooltip("Standard-Streu-Layer; ein MapTheme kann sie je Karte ersetzen.")]
        [SerializeField] private TerrainDetailScatter.DetailLayer[] detailLayers = new TerrainDetailScatter.DetailLayer[0];

        private MeshFilter _filter;
        private MeshRenderer _renderer;
        private MeshCollider _collider;
        private Transform _details;
        private Mesh _mesh;
        private Texture2D _control;
        private Texture2D _walkMask;
        /// <summary>
        /// This is a private clone of the last drawn heights; DrawMap compares against it and
        /// Rebuild builds from it.
        /// </summary>
        private byte[,] _heights;
        private List<Vector2> _baseSites;
        private bool _hasMapBaseSites;
        private List<Rect> _cutouts;
        private SplatmapSettings _themeSplatmap;
        private TerrainDetailScatter.DetailLayer[] _themeLayers;

        public MeshRenderer TerrainRenderer => _renderer;

        private void Awake()
        {
            // The mesh, renderer and collider sit on a child. Props go under a separate Details
            // child, which TerrainDetailScatter empties on every scatter.
            var terrain = new GameObject("Terrain");
            terrain.transform.SetParent(transform, false);
            _filter = terrain.AddComponent<MeshFilter>();
            _renderer = terrain.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = terrainMaterial;
            _collider = terrain.AddComponent<MeshCollider>();
            _details = new GameObject("Details").transform;
            _details.SetParent(transform, false);
        }

        private void OnDestroy()
        {
            if (_mesh) Destroy(_mesh);
            if (_control) Destroy(_control);
            if (_walkMask) Destroy(_walkMask);
        }

        /// <summary>The map's start bases, used for the paving channel of the splatmap.</summary>
        public void SetBaseSites(ShortVector2[] spawnPoints)
        {
            _baseSites = ToSites(spawnPoints);
            _hasMapBaseSites = true;
        }

        public void DrawMap(World world)
        {
            byte[,] heights = world._visualHeightMap ?? world._heightMap;
            // DrawMap runs every tick, so unchanged heights return here after one cell-by-cell
            // compare instead of remaking the mesh, textures and props.
            if (heights == null || SameHeights(_heights, heights)) return;

            // This is a clone, not the reference: if the world changes its array in place, a kept
            // reference would always compare equal to itself and the change would never be drawn.
            _heights = (byte[,])heights.Clone();
            // Without map data the bases of the start package stand in for the map's own.
            if (!_hasMapBaseSites)
            {
                // The sites are rebuilt on every height change from the first _baseCount bases,
                // taking their construction surface x and y as x and z.
                _baseSites = new List<Vector2>();
                for (int i = 0; i < world._baseCount; i++)
                    _baseSites.Add(new Vector2(world._bases[i]._constructionSurface._x, world._bases[i]._constructionSurface._y));
            }
            Rebuild();
        }

        public void ApplyCutouts(List<Rect> rects)
        {
            // Any list, even an empty one, marks the scenery as loaded and lets Rebuild make the
            // splatmap, walk mask and scatter.
            _cutouts = rects;
            Rebuild();
        }

        public void ApplyTheme(MapTheme theme)
        {
            // Without a theme material the current one stays; a null theme splatmap or layer array
            // falls back to the serialized defaults.
            if (theme.TerrainMaterial) _renderer.sharedMaterial = theme.TerrainMaterial;
            _themeSplatmap = theme.Splatmap;
            _themeLayers = theme.DetailLayers;
            Rebuild();
        }

        private void Rebuild()
        {
            // Before the first DrawMap there is nothing to build; that call applies the stored
            // cut-outs and theme.
            if (_heights == null) return;

            // An empty list gives a null mask, which BuildMesh, the walk mask and Scatter all
            // treat as nothing cut.
            bool[,] mask = _cutouts != null && _cutouts.Count > 0 ? BuildCutoutMask(_heights, _cutouts) : null;
            // Each build creates a new Mesh, so the old one is destroyed, and both filter and
            // collider then point at the new one.
            if (_mesh) Destroy(_mesh);
            _mesh = BuildMesh(_heights, mask);
            _filter.sharedMesh = _mesh;
            _collider.sharedMesh = _mesh;

            // Splatmap and scatter wait for the scenery: before that, cut-outs and theme are unknown.
            if (_cutouts == null) return;

            Color32[] control = BuildSplatmap(_heights, _baseSites, _themeSplatmap ?? splatmap);
            int width = _heights.GetLength(0), depth = _heights.GetLength(1);
            var walk = new Color32[control.Length];
            // The walk mask is black with zero alpha on cut cells and white elsewhere, in the same
            // z * width + x order as the splatmap.
            for (int x = 0; x < width; x++)
            for (int z = 0; z < depth; z++)
                walk[z * width + x] = mask != null && mask[x, z] ? new Color32(0, 0, 0, 0) : new Color32(255, 255, 255, 255);

            _control = Upload(_control, control, width, depth);
            _walkMask = Upload(_walkMask, walk, width, depth);
            // A property block sets the textures on this renderer only and leaves the shared
            // material asset unchanged.
            var block = new MaterialPropertyBlock();
            block.SetTexture(ControlId, _control);
            block.SetTexture(WalkMaskId, _walkMask);
            _renderer.SetPropertyBlock(block);

            // The seed depends only on the map size (64 by 64 gives 2048), so a rebuild scatters
            // the same props in the same places.
            TerrainDetailScatter.Scatter(_details, _heights, mask, control, _themeLayers ?? detailLayers, width * 31 + depth);
        }

        /// <summary>
        /// Grid mesh with one vertex per cell. A masked cell drops the quad from its vertex to the
        /// next one in +x and +z.
        /// </summary>
        public static Mesh BuildMesh(byte[,] heightMap, bool[,] cutoutMask)
        {
            int width = heightMap.GetLength(0);
            int depth = heightMap.GetLength(1);
            var vertices = new Vector3[width * depth];
            var uv = new Vector2[vertices.Length];
            for (int x = 0; x < width; x++)
            for (int z = 0; z < depth; z++)
            {
                vertices[z * width + x] = new Vector3(x, heightMap[x, z] / 8f, z);
                // UVs sample texel centres, so each vertex reads exactly its own pixel of the
                // width-wide splatmap.
                uv[z * width + x] = new Vector2((x + 0.5f) / width, (z + 0.5f) / depth);
            }

            var triangles = new List<int>((width - 1) * (depth - 1) * 6);
            for (int x = 0; x < width - 1; x++)
            for (int z = 0; z < depth - 1; z++)
            {
                // The mask is checked at the quad's lower corner. The vertices stay, so
                // neighbouring quads keep their edges.
                if (cutoutMask != null && cutoutMask[x, z]) continue;
                int a = z * width + x, b = a + 1, c = a + width, d = c + 1;
                // Split along a-d, the diagonal SampleMeshHeight assumes.
                triangles.AddRange(new[] { a, c, d, a, d, b });
            }

            var mesh = new Mesh { name = "Terrain" };
            // 16-bit indices reach only 65535, so a 256 by 256 map with 65536 vertices needs
            // 32-bit indices.
            if (vertices.Length > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// True for every cell whose quad centre lies in one of the cutters (XZ, Rect.y = world z).
        /// </summary>
        public static bool[,] BuildCutoutMask(byte[,] heightMap, List<Rect> cutters)
        {
            var mask = new bool[heightMap.GetLength(0), heightMap.GetLength(1)];
            foreach (Rect rect in cutters)
            {
                // A cell is marked when its centre x + 0.5 lies inside, edges included. For
                // example, xMin 3.2 and xMax 5.0 give x0 = ceil(2.7) = 3 and x1 = floor(4.5) = 4,
                // so cells 3 and 4 are marked, clamped to the map.
                int x0 = Mathf.Max(0, Mathf.CeilToInt(rect.xMin - 0.5f));
                int x1 = Mathf.Min(mask.GetLength(0) - 1, Mathf.FloorToInt(rect.xMax - 0.5f));
                int z0 = Mathf.Max(0, Mathf.CeilToInt(rect.yMin - 0.5f));
                int z1 = Mathf.Min(mask.GetLength(1) - 1, Mathf.FloorToInt(rect.yMax - 0.5f));
                for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    mask[x, z] = true;
            }
            return mask;
        }

        /// <summary>Height of the drawn surface at (x, z); outside the map the nearest edge.</summary>
        public static float SampleMeshHeight(byte[,] heightMap, float x, float z)
        {
            int maxX = heightMap.GetLength(0) - 1;
            int maxZ = heightMap.GetLength(1) - 1;
            x = Mathf.Clamp(x, 0f, maxX);
            z = Mathf.Clamp(z, 0f, maxZ);
            // Capping at max - 1 keeps the last quad in use at the far edge, where x = maxX gives
            // fx = 1; a single-cell map stays at 0.
            int cx = Mathf.Min(Mathf.FloorToInt(x), Mathf.Max(0, maxX - 1));
            int cz = Mathf.Min(Mathf.FloorToInt(z), Mathf.Max(0, maxZ - 1));
            float fx = x - cx, fz = z - cz;
            // Take x = 2.25, z = 3.75: this gives cx 2, cz 3, fx 0.25 and fz 0.75, so fz > fx
            // picks the triangle through heightMap[2, 4].
            float h00 = heightMap[cx, cz];
            float h11 = heightMap[Mathf.Min(cx + 1, maxX), Mathf.Min(cz + 1, maxZ)];
            // The quad is split along its diagonal; each triangle is a plane through three corners.
            float h = fx >= fz
                ? h00 + (heightMap[Mathf.Min(cx + 1, maxX), cz] - h00) * (fx - fz) + (h11 - h00) * fz
                : h00 + (heightMap[cx, Mathf.Min(cz + 1, maxZ)] - h00) * (fz - fx) + (h11 - h00) * fx;
            return h / 8f;
        }

        /// <summary>
        /// R free ground, G debris at height edges, B paving around the bases, A the contested
        /// centre; noise breaks the zones up.
        /// </summary>
        private static Color32[] BuildSplatmap(byte[,] heights, List<Vector2> bases, SplatmapSettings s)
        {
            int width = heights.GetLength(0), depth = heights.GetLength(1);
            // The neighbourhood is a square of ceil(debrisSpread) cells each way. Corners past the
            // falloff radius get a negative falloff, which the Max ignores.
            int spread = Mathf.CeilToInt(s.debrisSpread);
            var center = new Vector2((width - 1) / 2f, (depth - 1) / 2f);
            var pixels = new Color32[width * depth];
            for (int x = 0; x < width; x++)
            for (int z = 0; z < depth; z++)
            {
                // Perlin noise is shifted to about plus or minus half of noiseStrength and added
                // to G, B and A before clamping.
                float noise = (Mathf.PerlinNoise(x / s.noiseScale, z / s.noiseScale) - 0.5f) * s.noiseStrength;

                float edge = 0f;
                for (int dx = -spread; dx <= spread; dx++)
                for (int dz = -spread; dz <= spread; dz++)
                {
                    int nx = x + dx, nz = z + dz;
                    if (nx < 0 || nz < 0 || nx >= width || nz >= depth) continue;
                    // With debrisSpread 2, a neighbour one cell away that is 8 bytes (1 unit)
                    // higher gives step 1 times falloff 1 - 1/3, so edge 0.67.
                    float step = Mathf.Abs(heights[nx, nz] - heights[x, z]) / 8f;
                    float falloff = 1f - Mathf.Sqrt(dx * dx + dz * dz) / (s.debrisSpread + 1f);
                    edge = Mathf.Max(edge, Mathf.Clamp01(step) * falloff);
                }
                float g = edge * s.debrisAtEdges + s.debrisSprinkle * Mathf.Max(0f, noise);

                float b = 0f;
                if (bases != null)
                    foreach (Vector2 site in bases)
                        b = Mathf.Max(b, 1f - Mathf.SmoothStep(0f, 1f, (Vector2.Distance(site, new Vector2(x, z)) - s.baseRadius) / s.baseFalloff));

                float a = s.centerRadius > 0f
                    ? 1f - Mathf.SmoothStep(0f, 1f, (Vector2.Distance(center, new Vector2(x, z)) - s.centerRadius) / s.centerFalloff)
                    : 0f;

                g = Mathf.Clamp01(g + noise);
                b = Mathf.Clamp01(b + noise);
                a = Mathf.Clamp01(a + noise);
                // R gets what the strongest other channel leaves, within 0 to 1 because G, B and A
                // are already clamped.
                float r = 1f - Mathf.Max(g, Mathf.Max(b, a));
                pixels[z * width + x] = new Color32((byte)(r * 255), (byte)(g * 255), (byte)(b * 255), (byte)(a * 255));
            }
            return pixels;
        }

        private static Texture2D Upload(Texture2D texture, Color32[] pixels, int width, int depth)
        {
            // The texture is reused and only refilled while its size matches; a new size replaces
            // it.
            if (!texture || texture.width != width || texture.height != depth)
            {
                if (texture) Destroy(texture);
                texture = new Texture2D(width, depth, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
            }
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: false);
            return texture;
        }

        private static bool SameHeights(byte[,] drawn, byte[,] heights)
        {
            if (drawn == null || drawn.GetLength(0) != heights.GetLength(0) || drawn.GetLength(1) != heights.GetLength(1))
                return false;
            for (int x = 0; x < heights.GetLength(0); x++)
            for (int z = 0; z < heights.GetLength(1); z++)
                if (drawn[x, z] != heights[x, z]) return false;
            return true;
        }

        private static List<Vector2> ToSites(ShortVector2[] points)
        {
            var sites = new List<Vector2>();
            // The spawn point's y becomes Vector2.y, which BuildSplatmap compares with grid z.
            foreach (ShortVector2 p in points) sites.Add(new Vector2(p._x, p._y));
            return sites;
        }
    }
}
