using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Der <b>Strudel</b> im Loch des Risses: eine offene, drehsymmetrische Wand, die
    /// sich rings um das Loch nach unten zum Schlund verjuengt; ihre Innenseite ist,
    /// was man im Abgrund sieht. Sichtbar nur, solange der Riss eine Staerke ueber
    /// null meldet (_RiftIntensity).
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class RiftFunnel : MonoBehaviour
    {
        private static readonly int RiftIntensityId = Shader.PropertyToID("_RiftIntensity");

        [Tooltip("Radius am Rand (Meter). Wie _RiftHoleRadius im Nebelmeer-Material.")]
        [SerializeField] private float radius = 100f;
        [Tooltip("Radius des Schlunds unten (Meter).")]
        [SerializeField] private float throatRadius = 12f;
        [Tooltip("Tiefe bei offenem Riss (Meter).")]
        [SerializeField] private float depth = 90f;
        [Tooltip("Form der Wand: 1 = gerade Schraege, kleiner = oben steiler (die Randschollen fallen frei, statt durch die Wand zu schneiden, und die Wand steht der Kamera gegenueber), groesser = oben flacher.")]
        [SerializeField] private float profile = 0.7f;
        [SerializeField] private int segments = 128;
        [SerializeField] private int rings = 32;

        private MeshRenderer _renderer;
        private Mesh _mesh;

        private void Awake()
        {
            _renderer = GetComponent<MeshRenderer>();
            _mesh = BuildMesh();
            GetComponent<MeshFilter>().sharedMesh = _mesh;

            // In Ruhe unsichtbar.
            _renderer.enabled = false;
        }

        private void OnDestroy()
        {
            if (_mesh)
            {
                Destroy(_mesh);
            }
        }

        private void Update()
        {
            // Reads the global value RiftEvent writes, so no reference to it is needed. The small
            // threshold hides the funnel once the close has practically finished.
            bool visible = Shader.GetGlobalFloat(RiftIntensityId) > 0.001f;
            // Writes only on change.
            if (_renderer.enabled != visible)
            {
                _renderer.enabled = visible;
            }
        }

        private Mesh BuildMesh()
        {
            // One extra vertex per ring duplicates the seam, so u runs 0 to 1 without wrapping.
            // Defaults give 129 × 33 = 4257 vertices. Keep the count at or below 65535, since the
            // mesh uses the default 16-bit index format.
            int ringVertices = segments + 1;
            Vector3[] vertices = new Vector3[ringVertices * (rings + 1)];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[segments * rings * 6];

            for (int ring = 0; ring <= rings; ring++)
            {
                // 0 am Rand (oben), 1 unten am Schlund.
                float t = ring / (float)rings;
                // Example: halfway down (t 0.5) with profile 0.7, (0.5)^0.7 ≈ 0.62 gives about 66
                // m at y −45. A straight slope would give 56 m.
                float ringRadius = throatRadius + (radius - throatRadius) * Mathf.Pow(1f - t, profile);
                float y = -depth * t;

                for (int segment = 0; segment <= segments; segment++)
                {
                    float angle = segment / (float)segments * Mathf.PI * 2f;
                    int index = ring * ringVertices + segment;
                    vertices[index] = new Vector3(
                        Mathf.Cos(angle) * ringRadius, y, Mathf.Sin(angle) * ringRadius);
                    // v runs from 1 at the rim to 0 at the throat.
                    uvs[index] = new Vector2(segment / (float)segments, 1f - t);
                }
            }

            int cursor = 0;
            for (int ring = 0; ring < rings; ring++)
            {
                for (int segment = 0; segment < segments; segment++)
                {
                    int a = ring * ringVertices + segment;
                    int b = a + 1;
                    int c = a + ringVertices;
                    int d = c + 1;
                    // The winding decides the normals from RecalculateNormals and which side gets
                    // culled. This order faces the inside, up toward the axis, where the camera
                    // looks in from above; reversing it flips the visible side.
                    triangles[cursor++] = a;
                    triangles[cursor++] = c;
                    triangles[cursor++] = b;
                    triangles[cursor++] = b;
                    triangles[cursor++] = c;
                    triangles[cursor++] = d;
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "Strudel (Laufzeit)";
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();

            // Spans y 0 down to −depth and the full rim width. This assumes radius is the widest
            // ring, i.e. not smaller than throatRadius.
            mesh.bounds = new Bounds(new Vector3(0f, -depth * 0.5f, 0f),
                new Vector3(radius * 2f, depth, radius * 2f));
            return mesh;
        }
    }
}
