/*
 * Draws a throw preview for a hellmet carrying a box. Create builds a marker quad and a fixed pool
 * of dot quads that share one material. Show runs Predict to fill the path buffer, then positions,
 * tints and toggles those quads. All quads get their texture and color through one shared property
 * block, so the dots use the dot texture while the marker uses the material's own base map. Hide
 * switches everything off.
 */
using Elbevo.Core.ECS.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Elbevo.Game.Gameplay
{
    // Die Wurf-Vorschau: an der Landestelle ein pulsierender Marker, in der Luft kleine Punkte
    // entlang der vorhergesagten Flugkurve, gerichtet zur Kamera. Die Vorschau ist eine reine
    // Anzeige und simuliert die Flugbahn selbst.
    public sealed class BoxThrowPreview : MonoBehaviour
    {
        /// <summary>
        /// Predict steps at most 256 ticks and stores a dot every 4th tick, keeping at most 24. So
        /// only the first 96 ticks can add dots.
        /// </summary>
        private const int MaxTicks = 256;
        private const int DotEveryTicks = 4;
        private const int MaxDots = 24;
        private const float DotSize = 0.22f;
        private const float MarkerSize = 1.15f;
        private const float MarkerLift = 0.06f;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");

        private Renderer _marker;
        private readonly Renderer[] _dots = new Renderer[MaxDots];
        private readonly Vector3[] _path = new Vector3[MaxDots];
        /// <summary>
        /// One block serves every quad. Apply rewrites both texture and color before each use, so
        /// no renderer keeps another's values.
        /// </summary>
        private MaterialPropertyBlock _block;
        private Texture2D _dotTexture;
        private Texture2D _markerTexture;

        public static BoxThrowPreview Create(Transform owner)
        {
            // Returns null when either asset is missing, so callers must handle a missing preview.
            var material = Resources.Load<Material>("Game/BoxThrowMarker");
            var dot = Resources.Load<Texture2D>("Game/BoxThrowDot");
            if (!material || !dot)
            {
                Debug.LogWarning("[BoxThrowPreview] Resources/Game/BoxThrowMarker oder BoxThrowDot fehlt.");
                return null;
            }

            var go = new GameObject("BoxThrowPreview");
            SceneManager.MoveGameObjectToScene(go, owner.gameObject.scene);
            var preview = go.AddComponent<BoxThrowPreview>();
            preview._block = new MaterialPropertyBlock();
            preview._dotTexture = dot;
            preview._markerTexture = (Texture2D)material.GetTexture(BaseMapId);
            preview._marker = CreateQuad(go.transform, "Marker", material);
            preview._marker.transform.localScale = Vector3.one * MarkerSize;
            for (var i = 0; i < MaxDots; i++)
            {
                preview._dots[i] = CreateQuad(go.transform, "Dot" + i, material);
                preview._dots[i].transform.localScale = Vector3.one * DotSize;
            }

            return preview;
        }

        private static Renderer CreateQuad(Transform parent, string name, Material material)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The collider is removed so the display quads take no part in physics.
            Destroy(quad.GetComponent<Collider>());
            quad.name = name;
            quad.transform.SetParent(parent, false);
            var r = quad.GetComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            quad.SetActive(false);
            return r;
        }

        // Zeigt die vorhergesagte Flugkurve als Punkte und die Landestelle als Markierung. Ohne
        // Landung in der Prognose bleibt die Markierung aus, bei einem Aufprall ist sie ausgegraut.
        public void Show(World world, HellmetState? hellmet, Vector3 feet, Color color, Camera camera,
            float tickSeconds)
        {
            if (world == null || hellmet == null || hellmet.Value._carryingBoxId == 0 || !camera)
            {
                Hide();
                return;
            }

            var count = Predict(world, hellmet.Value, feet, tickSeconds, _path, out var landing, out var bounces);
            var cameraRotation = camera.transform.rotation;
            for (var i = 0; i < MaxDots; i++)
            {
                var dot = _dots[i];
                if (i >= count)
                {
                    SetActive(dot, false);
                    continue;
                }

                dot.transform.SetPositionAndRotation(_path[i], cameraRotation);
                var c = color;
                // Alpha fades from 0.9 at the first dot to 0.35 at the last; with five dots the
                // middle one gets 0.625. Max(1, …) avoids dividing by zero when there is only one
                // dot.
                c.a = Mathf.Lerp(0.9f, 0.35f, i / (float)Mathf.Max(1, count - 1));
                Apply(dot, _dotTexture, c);
                SetActive(dot, true);
            }

            if (landing == null)
            {
                SetActive(_marker, false);
                return;
            }

            // MarkerLift also sets the pulse amplitude, so the marker scale swings between 0.94
            // and 1.06 of MarkerSize, about once per second.
            var pulse = 1f + MarkerLift * Mathf.Sin(Time.time * 6f);
            var mc = color;
            // A predicted bounce still shows the marker, but at 0.35 alpha.
            mc.a = bounces ? 0.35f : 1f;
            _marker.transform.SetPositionAndRotation(landing.Value + Vector3.up * MarkerLift,
                Quaternion.Euler(90f, 0f, 0f));
            _marker.transform.localScale = Vector3.one * (MarkerSize * pulse);
            Apply(_marker, _markerTexture, mc);
            SetActive(_marker, true);
        }

        public void Hide()
        {
            SetActive(_marker, false);
            foreach (var dot in _dots)
                SetActive(dot, false);
        }

        private void Apply(Renderer renderer, Texture texture, Color color)
        {
            _block.SetTexture(BaseMapId, texture);
            _block.SetColor(BaseColorId, color);
            renderer.SetPropertyBlock(_block);
        }

        private static void SetActive(Renderer renderer, bool active)
        {
            if (renderer && renderer.gameObject.activeSelf != active)
                renderer.gameObject.SetActive(active);
        }

        // Rueckgabe: Anzahl der Prognose-Punkte in _path. Mit Landung: landing ist die Zellmitte am Boden.
        private static int Predict(World world, in HellmetState hellmet, Vector3 feet, float dt, Vector3[] path,
            out Vector3? landing, out bool bounces)
        {
            landing = null;
            bounces = false;
            // Yaw 0 looks along +Z. The throw starts 1.5 units above the feet and one unit ahead
            // of them.
            var looking = new Vector3(Mathf.Sin(hellmet._yaw), 0f, Mathf.Cos(hellmet._yaw));
            var position = feet + Vector3.up * 1.5f + looking;
            // Only the hellmet's horizontal velocity is inherited, plus 7 units forward and 8 up.
            var velocity = new Vector3(hellmet._linearVelocity.X, 0f, hellmet._linearVelocity.Z) +
                           looking * 7f + Vector3.up * 8f;
            var n = 0;
            var boxId = 0;
            for (var i = 0; i < MaxTicks; i++)
            {
                var groundAtXZ = world.GetMapHeight(position.x, position.z);
                // Checked before the step, against the ground under the current position. A
                // falling box whose lowest half unit is below the ground counts as landed on that
                // cell.
                if (velocity.y <= 0f && position.y - 0.5f < groundAtXZ)
                {
                    landing = CellCenter(world, position);
                    return n;
                }

                position += velocity * dt;
                // Gravity is 25 while rising and 40 while falling. With dt 0.05 the upward speed
                // of 8 drops by 1.25 per tick and turns negative after 7 ticks.
                velocity.y -= (velocity.y < 0f ? 40f : 25f) * dt;
                // Ticks 3, 7, 11 and so on add a point until the buffer is full.
                if (i % DotEveryTicks == DotEveryTicks - 1 && n < path.Length)
                    path[n++] = position;

                // Halt an einer Flaeche, auf der keine Kiste platziert werden kann, oder im Fall an
                // einer anderen als der getragenen Kiste.
                var ground = world.GetMapHeight(position.x, position.z);
                // A box at most half a unit above the ground on a cell where BoxCanBePlaced is
                // false ends the flight as a bounce.
                var x = Mathf.FloorToInt(position.x);
                var y = Mathf.FloorToInt(position.z);
                var onSurface = ground + 0.5f + 1e-06f >= position.y &&
                                !world.BoxCanBePlaced(x, y);
                // Uses the ground height from before the step and passes the carried box's id to
                // HasBoxAt.
                var stopper = velocity.y < 0f && position.y <= groundAtXZ + 1.5f &&
                              world.HasBoxAt(x, y, ref boxId, hellmet._carryingBoxId);
                if (onSurface || stopper)
                {
                    landing = CellCenter(world, position);
                    bounces = true;
                    return n;
                }
            }

            // No hit within the tick limit leaves landing null, and Show then hides the marker.
            return n;
        }

        // Auftreffpunkt auf dem Boden der anvisierten Zelle -- zum Spiel nicht bindend, nur Anzeige.
        private static Vector3 CellCenter(World world, Vector3 position)
        {
            // Flooring and adding 0.5 maps x 3.7 to 3.5. The height is sampled at that center.
            var cx = Mathf.Floor(position.x) + 0.5f;
            var cz = Mathf.Floor(position.z) + 0.5f;
            return new Vector3(cx, world.GetMapHeight(cx, cz), cz);
        }
    }
}
