/*
 * Builds a glowing boundary wall and shows it only when the observed position is near it. Build
 * turns the visible heightmap into one quad strip around all four map borders. ApplyTheme can swap
 * that strip for strips placed at steep height steps of the collision map. Each LateUpdate asks
 * CameraManager for the observed position and measures its distance to the current wall. It then
 * hides the renderer, or passes the position, color and reach to the material through a property
 * block; Build must come before ApplyTheme, because Build always resets to the border wall.
 */
using System.Collections.Generic;
using Elbevo.Game.Utils;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Unsichtbare Mauer am Kartenrand, die aufleuchtet, wenn man ihr nahe kommt, und sonst nichts tut.
    ///
    /// Die Wand folgt der Kartenkante maschenweise: jeder Abschnitt steht auf dem Hoehenwert seiner eigenen Masche, oben
    /// reicht sie bis ueber die hoechste Masche im Umfeld. Unten steht sie noch einen Spalt tief im Land.
    ///
    /// Setzt das Theme EdgeWallAtBlockers, steht die Wand stattdessen an den Kanten der Kollisionskarte, an denen ein
    /// Hindernis hoch genug ist.
    /// </summary>
    [DisallowMultipleComponent]
    public class MapEdgeWall : MonoBehaviour
    {
        /// <summary>
        /// Number of cells on each side of a column, along the same edge, whose heights can raise
        /// that column's top; 8 spans up to 17 cells.
        /// </summary>
        private const int PeakWindow = 8;
        /// <summary>
        /// World units the bottom of every wall column sits below its ground height, so the strip
        /// reaches into the terrain.
        /// </summary>
        private const float Skirt = 0.25f;
        /// <summary>
        /// In blocker mode a wall lies this far from the lower cell's grid line, that is 0.3 units
        /// in front of the higher cell, and each run is extended by this much past its first and
        /// last cell.
        /// </summary>
        private const float BlockerOffset = 0.7f;

        [Tooltip("Hoehe der Wand ueber der Kartenkante, in Welteinheiten. Oben blendet sie aus -- die Zahl bestimmt also, " +
                 "wie weit man das Leuchten den Rand hinaufsieht, nicht wo sie hart endet.")]
        [SerializeField]
        private float height = 9f;

        /// <summary>
        /// Compared against DistanceToEdge in ShowFocus, and also handed to the shader as _Reach on
        /// every visible frame.
        /// </summary>
        [Tooltip("Ab wie weit vom Rand die Wand aufleuchtet (Welteinheiten). Naeher = heller.")]
        [SerializeField]
        private float reach = 9f;

        [Tooltip("Farbe, wenn die Karte kein eigenes Theme mit Randfarbe mitbringt.")]
        [ColorUsage(showAlpha: true, hdr: true)]
        [SerializeField]
        private Color defaultColor = new Color(0.25f, 0.85f, 1.8f, 1f);

        [Tooltip("Nur mit MapTheme.EdgeWallAtBlockers: ab welcher Hoehe (Welteinheiten) ein Hindernis der Kollisionskarte als " +
                 "Kartenrand gilt. Niedrigere Hindernisse (Klimaanlagen, Laternen) bekommen keine Wand.")]
        [SerializeField]
        private float blockerHeight = 6f;

        [SerializeField]
        private MeshFilter meshFilter;

        [SerializeField]
        private MeshRenderer meshRenderer;

        /// <summary>
        /// Mesh generated and owned by this component; DestroyMesh releases it before every rebuild
        /// and on Clear and OnDestroy.
        /// </summary>
        private Mesh _mesh;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Starts as defaultColor in Awake; ApplyTheme replaces it, and ShowFocus sends it to the
        /// renderer on each visible frame.
        /// </summary>
        private Color _color;
        /// <summary>
        /// Largest cell index along x and z, so positions from 0 to these values lie inside the
        /// map; used only by the border distance.
        /// </summary>
        private float _maxX;
        private float _maxZ;
        private bool _built;
        /// <summary>
        /// Both maps are kept so ApplyTheme can rebuild the wall in the other mode without a new
        /// Build call.
        /// </summary>
        private byte[,] _visualMap;
        private byte[,] _collisionMap;
        // Strecken der Blockerwand (x0, z0, x1, z1).
        private readonly List<Vector4> _segments = new List<Vector4>();
        /// <summary>
        /// Records which mesh is current; DistanceToEdge picks the segment distance or the border
        /// distance from it.
        /// </summary>
        private bool _atBlockers;

        private void Awake()
        {
            if (!meshFilter)
            {
                TryGetComponent(out meshFilter);
            }

            if (!meshRenderer)
            {
                TryGetComponent(out meshRenderer);
            }

            _color = defaultColor;

            // Hidden until LateUpdate finds the observed position close enough.
            if (meshRenderer)
            {
                meshRenderer.enabled = false;
            }
        }

        /// <param name="heightMap">Sichtbare Heightmap, Einheit 1/8.</param>
        /// <param name="collisionMap">PLAIN-Heightmap oder null. Nur gebraucht, wenn das Theme EdgeWallAtBlockers setzt.</param>
        public void Build(byte[,] heightMap, byte[,] collisionMap = null)
        {
            // Without both components there is nothing to draw to; the wall stays unbuilt and
            // LateUpdate does nothing.
            if (!meshFilter || !meshRenderer)
            {
                Debug.LogWarning("[MapEdgeWall] MeshFilter oder MeshRenderer fehlt -- keine Randwand.");
                return;
            }

            _visualMap = heightMap;
            _collisionMap = collisionMap;
            // A 129 by 65 heightmap gives _maxX 128 and _maxZ 64.
            _maxX = heightMap.GetLength(0) - 1;
            _maxZ = heightMap.GetLength(1) - 1;
            // Always starts in border mode; blocker mode only comes from a following ApplyTheme,
            // so a theme applied before Build has to be applied again.
            RebuildMesh(atBlockers: false);
            _built = true;
        }

        private void RebuildMesh(bool atBlockers)
        {
            DestroyMesh();
            // BuildBlockerMesh only appends and the border mesh adds no segments, so clearing here
            // keeps old strips out of the distance test.
            _segments.Clear();
            _mesh = atBlockers
                ? BuildBlockerMesh(_collisionMap, blockerHeight, height, _segments)
                : BuildMesh(_visualMap, height);
            _mesh.name = "MapEdgeWall";
            meshFilter.sharedMesh = _mesh;
            _atBlockers = atBlockers;
            // Die Wand wartet am Rand -- erst LateUpdate entscheidet, ob man schon nahe genug ist.
            meshRenderer.enabled = false;
        }

        /// <summary>Theme-Hook -- faerbt die Wand der Karte, ein Theme ohne eigene Randfarbe
        /// bekommt den inspektorseitigen Standard. Setzt das Theme EdgeWallAtBlockers, wird die Wand zwischen Heightmap-Kante
        /// und Blockerwand umgebaut -- die Wahl ist nur bis zum naechsten ApplyTheme gueltig.</summary>
        public void ApplyTheme(MapTheme theme)
        {
            // A missing theme, or one without its own edge color, falls back to the inspector's
            // defaultColor.
            _color = theme && theme.OverrideEdgeWallColor ? theme.EdgeWallColor : defaultColor;

            // Blocker mode needs a collision map from Build; without one the wall stays at the
            // heightmap border even if the theme asks for blockers.
            bool atBlockers = theme && theme.EdgeWallAtBlockers && _collisionMap != null;
            // Rebuilds only when the mode changes, so applying the same theme again keeps the
            // current mesh; before Build nothing is rebuilt.
            if (_built && atBlockers != _atBlockers)
            {
                RebuildMesh(atBlockers);
            }
        }

        /// <summary>Kartenwechsel: die Wand alter Karten muss weg, sonst leuchtet sie noch, bevor der naechste
        /// Build sie auf der neuen Heightmap richtigstellt.</summary>
        public void Clear()
        {
            _built = false;

            if (meshRenderer)
            {
                meshRenderer.enabled = false;
            }

            DestroyMesh();
        }

        private void OnDestroy()
        {
            DestroyMesh();
        }

        private void DestroyMesh()
        {
            if (!_mesh)
            {
                return;
            }

            if (meshFilter)
            {
                // Detaches the mesh first so the filter is not left pointing at a destroyed mesh.
                meshFilter.sharedMesh = null;
            }

            Destroy(_mesh);
            _mesh = null;
        }

        private void LateUpdate()
        {
            if (!_built)
            {
                return;
            }

            // Without a camera manager or an observed position the wall is hidden rather than left
            // showing an old focus.
            if (CameraManager.Instance && CameraManager.Instance.TryGetObservedPosition(out Vector3 observed))
            {
                ShowFocus(observed);
            }
            else
            {
                Hide();
            }
        }

        /// <summary>Laesst die Wand aufleuchten, wenn die Position naeher als reach am Rand liegt, sonst wird sie
        /// ausgeblendet.</summary>
        public void ShowFocus(Vector3 position)
        {
            if (!_built || !meshRenderer)
            {
                return;
            }

            float distance = DistanceToEdge(position);
            // At or beyond reach the wall is hidden; in blocker mode with no segments the distance
            // is float.MaxValue, so the wall never shows.
            if (distance >= reach)
            {
                meshRenderer.enabled = false;
                return;
            }

            _block ??= new MaterialPropertyBlock();
            // Reads the renderer's current block first so values set elsewhere on it are kept,
            // then overwrites focus, color and reach.
            meshRenderer.GetPropertyBlock(_block);
            _block.SetVector(FocusId, new Vector4(position.x, position.y, position.z, 1f));
            _block.SetColor(ColorId, _color);
            _block.SetFloat(ReachId, reach);
            meshRenderer.SetPropertyBlock(_block);
            meshRenderer.enabled = true;
        }

        public void Hide()
        {
            if (meshRenderer && meshRenderer.enabled)
            {
                meshRenderer.enabled = false;
            }
        }

        /// <summary>Abstand zur Randwand -- zur Heightmap-Kante, bzw. zu den Strecken der Blockerwand.</summary>
        private float DistanceToEdge(Vector3 position)
        {
            // Blocker mode: the smallest distance from the position to any wall segment, measured
            // in x and z only.
            if (_atBlockers)
            {
                float best = float.MaxValue;
                for (int i = 0; i < _segments.Count; ++i)
                {
                    best = Mathf.Min(best, DistanceToSegment(position.x, position.z, _segments[i]));
                }

                return best;
            }

            // Border mode: the smallest gap to the four borders; at x 3, z 50 with _maxX and _maxZ
            // of 100 this is min(3, 97, 50, 50) = 3. Outside the map a gap turns negative and so
            // stays below reach.
            float x = position.x;
            float xDist = _maxX - position.x;
            float z = position.z;
            float zDist = _maxZ - position.z;
            return Mathf.Min(Mathf.Min(x, xDist), Mathf.Min(z, zDist));
        }

        /// <summary>
        /// s holds (x0, z0, x1, z1); the point is projected onto the line, t is clamped to the
        /// segment, and for (0,0)-(10,0) and point (4,3) t is 0.4, the nearest point is (4,0) and
        /// the result is 3.
        /// </summary>
        private static float DistanceToSegment(float px, float pz, Vector4 s)
        {
            float dx = s.z - s.x;
            float dz = s.w - s.y;
            float lenSq = dx * dx + dz * dz;
            // Segments of near-zero length skip the division and measure to their start point.
            float t = lenSq > 1e-6f ? Mathf.Clamp01(((px - s.x) * dx + (pz - s.y) * dz) / lenSq) : 0f;
            float ex = s.x + dx * t - px;
            float ez = s.y + dz * t - pz;
            return Mathf.Sqrt(ex * ex + ez * ez);
        }

        private static readonly int FocusId = Shader.PropertyToID("_EdgeFocus");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int ReachId = Shader.PropertyToID("_Reach");

        /// <summary>
        /// Wand an den Kanten der Kollisionskarte: zwischen zwei benachbarten Maschen, deren Hoehen sich um mindestens
        /// minHeight unterscheiden, steht eine Strecke auf der Hoehe der niedrigeren Seite.
        /// </summary>
        public static Mesh BuildBlockerMesh(byte[,] collisionMap, float minHeight, float wallHeight,
            List<Vector4> segments)
        {
            int w = collisionMap.GetLength(0);
            int h = collisionMap.GetLength(1);
            // Converts world height into heightmap steps of 1/8 unit: a minHeight of 6 gives 48,
            // and a minHeight near 0 still needs a step of at least 1.
            int minStep = Mathf.Max(1, Mathf.RoundToInt(minHeight / 0.125f));
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> normals = new List<Vector3>();
            List<int> triangles = new List<int>();
            // Running texture coordinate over all runs, so uv.x keeps rising from one strip to the
            // next.
            float arc = 0f;

            // points hold (position along the run, ground height); n points become n + 2 columns,
            // the first and last pushed BlockerOffset past the run at the end heights. For z 5, 6,
            // 7 the columns lie at 4.3, 5, 6, 7 and 7.7, and the segment spans 4.3 to 7.7.
            void AddRun(bool alongZ, float fixedCoord, List<Vector2> points)
            {
                int n = points.Count;
                int count = n + 2;
                int baseVertex = vertices.Count;
                Vector3 normal = alongZ ? Vector3.right : Vector3.forward;
                float start = points[0].x - BlockerOffset;
                float end = points[n - 1].x + BlockerOffset;
                for (int i = 0; i < count; ++i)
                {
                    Vector2 p = points[Mathf.Clamp(i - 1, 0, n - 1)];
                    float along = i == 0 ? start : (i == count - 1 ? end : p.x);
                    float y = p.y;
                    float x = alongZ ? fixedCoord : along;
                    float z = alongZ ? along : fixedCoord;
                    float a = arc + (along - start);
                    // Each column adds a bottom vertex Skirt below the ground and a top vertex
                    // wallHeight above it, with uv.y 0 and 1.
                    vertices.Add(new Vector3(x, y - Skirt, z)); uvs.Add(new Vector2(a, 0f)); normals.Add(normal);
                    vertices.Add(new Vector3(x, y + wallHeight, z)); uvs.Add(new Vector2(a, 1f)); normals.Add(normal);
                }

                for (int i = 0; i < count - 1; ++i)
                {
                    // Two triangles per pair of columns form a quad: column i owns vertices b and
                    // b + 1, column i + 1 owns b + 2 and b + 3.
                    int b = baseVertex + i * 2;
                    triangles.Add(b); triangles.Add(b + 1); triangles.Add(b + 2);
                    triangles.Add(b + 2); triangles.Add(b + 1); triangles.Add(b + 3);
                }

                // Records the run as one straight segment for DistanceToEdge, in the layout
                // DistanceToSegment reads.
                segments.Add(alongZ ? new Vector4(fixedCoord, start, fixedCoord, end) : new Vector4(start, fixedCoord, end, fixedCoord));
                arc += (end - start) + 4f;
            }

            List<Vector2> run = new List<Vector2>();
            // Compares each cell with its +x neighbour while walking z; z equal to h is an extra
            // step with side 0 that closes a run still open at the far border.
            for (int x = 0; x < w - 1; ++x)
            {
                int side = 0; run.Clear();
                for (int z = 0; z <= h; ++z)
                {
                    int newSide = 0, top = 0;
                    if (z < h)
                    {
                        int a = collisionMap[x, z], b = collisionMap[x + 1, z];
                        // side 1 means the +x cell is higher by at least minStep, -1 the current
                        // cell; top is the lower cell's height, so the wall starts on the lower
                        // ground.
                        if (b - a >= minStep) { newSide = 1; top = a; }
                        else if (a - b >= minStep) { newSide = -1; top = b; }
                    }
                    // A run ends when the side flips or the step disappears; a change from 1 to -1
                    // closes one run and opens the next at once.
                    if (newSide != side)
                    {
                        // The strip lies 0.3 units in front of the higher cell: at x + 0.7 when
                        // the higher cell is at x + 1, at x + 0.3 when it is at x.
                        if (side != 0) { AddRun(true, side > 0 ? x + BlockerOffset : x + 1 - BlockerOffset, run); }
                        run.Clear(); side = newSide;
                    }
                    if (newSide != 0) { run.Add(new Vector2(z, top * 0.125f)); }
                }
            }

            // Same scan for neighbours in z while walking x, giving strips that run along x.
            for (int z = 0; z < h - 1; ++z)
            {
                int side = 0; run.Clear();
                for (int x = 0; x <= w; ++x)
                {
                    int newSide = 0, top = 0;
                    if (x < w)
                    {
                        int a = collisionMap[x, z], b = collisionMap[x, z + 1];
                        if (b - a >= minStep) { newSide = 1; top = a; }
                        else if (a - b >= minStep) { newSide = -1; top = b; }
                    }
                    if (newSide != side)
                    {
                        if (side != 0) { AddRun(false, side > 0 ? z + BlockerOffset : z + 1 - BlockerOffset, run); }
                        run.Clear(); side = newSide;
                    }
                    if (newSide != 0) { run.Add(new Vector2(x, top * 0.125f)); }
                }
            }

            Mesh mesh = new Mesh();
            // With no steep steps there are no vertices and an empty mesh is returned; the segment
            // list then stays empty.
            if (vertices.Count > 0)
            {
                mesh.SetVertices(vertices);
                mesh.SetUVs(0, uvs);
                mesh.SetNormals(normals);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
            }

            return mesh;
        }

        /// <summary>
        /// Builds one strip around the whole map border from the heightmap, with one column per
        /// border cell, bottoms at each cell's own height and tops raised to the highest cell in
        /// its window.
        /// </summary>
        public static Mesh BuildMesh(byte[,] heightMap, float wallHeight)
        {
            int w = heightMap.GetLength(0);
            int h = heightMap.GetLength(1);
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> normals = new List<Vector3>();
            List<int> triangles = new List<int>();

            // Eine der vier Kanten -- `point` liefert die Maschenkoordinaten, `normal` ist die Normale der Wand. Unten beginnt
            // die Wand an der eigenen Masche, OBEN an der hoechsten Masche im Umfeld.
            void Edge(int count, System.Func<int, Vector2Int> point, Vector3 normal, ref float arcStart)
            {
                // Heights are read first so every column's window can look at its neighbours on
                // the same edge; a byte of 80 gives 10 units.
                float[] y = new float[count];
                for (int i = 0; i < count; ++i)
                {
                    Vector2Int p = point(i);
                    y[i] = heightMap[p.x, p.y] * 0.125f;
                }

                int baseVertex = vertices.Count;
                for (int i = 0; i < count; ++i)
                {
                    Vector2Int p = point(i);
                    float top = y[i];
                    // Hoechster Wert im Umfeld der Masche
                    int from = Mathf.Max(0, i - PeakWindow), to = Mathf.Min(count - 1, i + PeakWindow);
                    for (int j = from; j <= to; ++j) { top = Mathf.Max(top, y[j]); }

                    float along = arcStart + i;
                    vertices.Add(new Vector3(p.x, y[i] - Skirt, p.y)); uvs.Add(new Vector2(along, 0f)); normals.Add(normal);
                    vertices.Add(new Vector3(p.x, top + wallHeight, p.y)); uvs.Add(new Vector2(along, 1f)); normals.Add(normal);
                }

                for (int i = 0; i < count - 1; ++i)
                {
                    int b = baseVertex + i * 2;
                    triangles.Add(b); triangles.Add(b + 1); triangles.Add(b + 2);
                    triangles.Add(b + 2); triangles.Add(b + 1); triangles.Add(b + 3);
                }

                // Corner cells belong to both adjoining edges and get the same uv.x on each, since
                // the advance is count - 1.
                arcStart += count - 1f;
            }

            float arc = 0f;
            // Walks the border as a loop: z 0 with rising x, x at w - 1 with rising z, z at h - 1
            // with falling x, then x 0 with falling z; each normal points into the map.
            Edge(w, i => new Vector2Int(i, 0), Vector3.forward, ref arc);
            Edge(h, i => new Vector2Int(w - 1, i), Vector3.left, ref arc);
            Edge(w, i => new Vector2Int(w - 1 - i, h - 1), Vector3.back, ref arc);
            Edge(h, i => new Vector2Int(0, h - 1 - i), Vector3.right, ref arc);

            Mesh mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
