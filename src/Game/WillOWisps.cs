/*
 * Spawns a set of glowing wisps over the ground fog once GroundFog reports ready, and moves each
 * one every frame through a small mode machine. A wisp wanders between points of dense fog and
 * flees when a hellmet comes too close; on a random timer one wisp may approach a lone hellmet,
 * circle it and then head away from the fog centre. Update drives all of it in order: lazy spawn,
 * a hellmet list refreshed every 0.25 s, a lure attempt, then Step per wisp. Step moves the wisp
 * on the ground plane, clamps it to the fog bounds, lifts it to sampled ground plus hover height
 * and calls Draw. Draw pushes flickering colour and intensity through one shared
 * MaterialPropertyBlock.
 */
using System.Collections.Generic;
using Elbevo.Game.Gameplay.Hellmet;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elbevo.Game
{
    /// Irrlichter: Lichter ueber dem Nebel. Schweben ziellos zwischen dichten Nebelstellen umher und
    /// fliehen, sobald ein Hellmet zu nahe kommt. Ab und zu lockt eines einen einzelnen Hellmet:
    /// naehert sich ihm, umkreist ihn und zieht dann von der Nebelmitte weg nach aussen.
    public class WillOWisps : MonoBehaviour
    {
        [Header("Aussehen")]
        [Tooltip("Elbevo/GlowSprite, kompakt -- der Kern.")]
        [SerializeField] private Material coreMaterial;
        [Tooltip("Elbevo/GlowSprite, weich -- der Schein drumherum.")]
        [SerializeField] private Material haloMaterial;
        [Tooltip("Elbevo/LightBeam als Fleck -- Lichtschein am Boden.")]
        [SerializeField] private Material poolMaterial;
        [Tooltip("Additives Partikelmaterial fuer die kurze Leuchtspur.")]
        [SerializeField] private Material trailMaterial;

        /// <summary>
        /// Read only by Spawn, which runs only while the wisp list is empty, so changing it later
        /// has no effect on the wisps already spawned.
        /// </summary>
        [SerializeField] private int count = 8;
        [SerializeField] private Color color = new Color(0.75f, 0.9f, 1f);
        /// <summary>
        /// Brightness values multiply the base colour, so with the defaults the core is sent 3
        /// times the colour and the halo 1.1 times, before flicker and fade.
        /// </summary>
        [SerializeField] private float coreBrightness = 3f;
        [SerializeField] private float haloBrightness = 1.1f;
        [SerializeField] private float coreSize = 0.32f;
        [SerializeField] private float haloSize = 1.6f;
        [SerializeField] private float poolSize = 2.6f;

        [Header("Bewegung")]
        [Tooltip("Schwebehoehe ueber dem Boden (m, min/max).")]
        [SerializeField] private Vector2 hover = new Vector2(0.9f, 1.5f);
        [SerializeField] private float wanderSpeed = 1.1f;
        [Tooltip("Ziele nur dort, wo mindestens so dichter Nebel liegt.")]
        [SerializeField] private float minDensity = 0.35f;

        [Header("Scheu")]
        [SerializeField] private float fleeRadius = 3.5f;
        [SerializeField] private float fleeSpeed = 6f;
        /// <summary>
        /// Min/max distance of the flee target from the wisp's position at the moment it is
        /// startled.
        /// </summary>
        [SerializeField] private Vector2 fleeDistance = new Vector2(6f, 9f);

        [Header("Locken")]
        [Tooltip("Abstand zwischen zwei Lockversuchen (Sekunden, min/max).")]
        [SerializeField] private Vector2 lureInterval = new Vector2(20f, 40f);
        [Tooltip("So weit darf der Hellmet vom Irrlicht entfernt sein.")]
        [SerializeField] private float lureRange = 12f;
        [Tooltip("Einzeln heisst: kein anderer Hellmet naeher als das.")]
        [SerializeField] private float loneRadius = 6f;
        /// <summary>
        /// Also sets the stand-off point during approach and the shrunken flee threshold while
        /// luring (0.4 × 2.3 = 0.92 m with the defaults).
        /// </summary>
        [SerializeField] private float circleRadius = 2.3f;
        [Tooltip("Winkeltempo beim Umkreisen (rad/s).")]
        [SerializeField] private float circleSpeed = 0.9f;
        [SerializeField] private Vector2 circleTime = new Vector2(3f, 5f);
        /// <summary>
        /// The lead target is placed once, this far out from the hellmet, when Lead starts;
        /// leadTime then ends Lead whether or not it is reached.
        /// </summary>
        [SerializeField] private float leadDistance = 9f;
        [SerializeField] private float leadTime = 4f;

        /// <summary>
        /// Property IDs are cached once so Draw does not look up the strings every frame.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int IntensityId = Shader.PropertyToID("_Intensity");

        private readonly List<Wisp> _wisps = new List<Wisp> ();
        /// <summary>
        /// Rebuilt every 0.25 s, so it can briefly hold transforms that were deactivated since;
        /// every use goes through IsAlive.
        /// </summary>
        private readonly List<Transform> _elbevo = new List<Transform> ();
        
        /// <summary>
        /// One block reused for every renderer; each write first reads that renderer's own block so
        /// values from the previously handled renderer do not carry over.
        /// </summary>
        private MaterialPropertyBlock _block;
        private float _nextRefresh;
        private float _nextLure;
        /// <summary>
        /// One runtime mesh shared by all ground pools, created on first use and destroyed with
        /// this component.
        /// </summary>
        private Mesh _quad;

        private void Awake()
        {
            _block = new MaterialPropertyBlock ();
        }

        private void OnDestroy()
        {
            if (_quad)
            {
                Destroy (_quad);
            }
        }

        private void Update()
        {
            GroundFog fog = GroundFog.Instance;
            // Nothing spawns or moves until the fog exists and is ready, since targets, heights
            // and bounds all come from it.
            if (!fog || !fog.IsReady)
            {
                return;
            }

            // Lazy spawn on the first ready frame; with count 0 this check stays true and Spawn
            // runs every frame without creating anything.
            if (_wisps.Count == 0)
            {
                Spawn (fog);
            }

            float now = Time.time;
            float dt = Time.deltaTime;
            // Both timers start at 0, so the first ready frame refreshes the hellmet list and then
            // tries a lure with that fresh list.
            if (now >= _nextRefresh)
            {
                _nextRefresh = now + 0.25f;
                RefreshElbevo ();
            }

            if (now >= _nextLure)
            {
                _nextLure = now + Random.Range (lureInterval.x, lureInterval.y);
                TryStartLure (now);
            }

            foreach (Wisp wisp in _wisps)
            {
                Step (fog, wisp, now, dt);
            }
        }

        private void Spawn(GroundFog fog)
        {
            for (int index = 0; index < count; index++)
            {
                // A random Phase offsets every sine in Step and Draw so the wisps do not bob or
                // flicker in step; Fade starts at 0, so each wisp fades in over 2 s.
                Wisp wisp = new Wisp
                {
                    Phase = Random.Range (0f, 100f),
                    Hover = Random.Range (hover.x, hover.y),
                    Mode = Mode.Wander
                };
                wisp.Position = RandomFogPointAnywhere (fog);
                // Target equals Position and ModeUntil is 0, so the first Wander step picks a real
                // target at once.
                wisp.Target = wisp.Position;

                // Each wisp gets its own root under this object; Step moves the root, and the core
                // and halo sprites follow as children.
                Transform root = new GameObject ($"Irrlicht {index}").transform;
                root.SetParent (transform, false);
                wisp.Root = root;

                wisp.Core = CreateSprite (root, "Kern", coreMaterial, coreSize);
                wisp.Halo = CreateSprite (root, "Schein", haloMaterial, haloSize);
                // The pool is parented to this object, not to the root, so it does not rise and
                // bob with the wisp; Draw places it on the ground each frame.
                wisp.Pool = CreatePool (poolMaterial);

                // The trail is optional; without a trail material the wisp has only sprites and
                // pool.
                if (trailMaterial)
                {
                    TrailRenderer trail = root.gameObject.AddComponent<TrailRenderer> ();
                    trail.sharedMaterial = trailMaterial;
                    trail.time = 0.5f;
                    trail.minVertexDistance = 0.05f;
                    // Trail width tapers from 0.14 at the head to 0 at the end, and its alpha
                    // fades from 0.7 to 0 over half a second.
                    trail.widthCurve = new AnimationCurve (new Keyframe (0f, 0.14f), new Keyframe (1f, 0f));
                    Gradient gradient = new Gradient ();
                    gradient.SetKeys (
                        new[] { new GradientColorKey (color, 0f), new GradientColorKey (color, 1f) },
                        new[] { new GradientAlphaKey (0.7f, 0f), new GradientAlphaKey (0f, 1f) }
                    );
                    trail.colorGradient = gradient;
                    trail.shadowCastingMode = ShadowCastingMode.Off;
                    trail.receiveShadows = false;
                }

                _wisps.Add (wisp);
            }
        }

        private Renderer CreateSprite(Transform parent, string objectName, Material material, float size)
        {
            // Missing material yields no sprite; SetColor skips null renderers, so that part of
            // the wisp is simply absent.
            if (!material)
            {
                return null;
            }

            GameObject sprite = GameObject.CreatePrimitive (PrimitiveType.Quad);
            // The primitive's collider is removed so the quads take no part in physics.
            Destroy (sprite.GetComponent<Collider> ());
            sprite.name = objectName;
            sprite.transform.SetParent (parent, false);
            // The built-in quad is 1 × 1 units, so the scale makes the sprite size metres wide.
            sprite.transform.localScale = new Vector3 (size, size, 1f);

            MeshRenderer renderer = sprite.GetComponent<MeshRenderer> ();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        private Renderer CreatePool(Material material)
        {
            if (!material)
            {
                return null;
            }

            if (!_quad)
            {
                // A 1 × 1 quad lying flat in the XZ plane with upward normals, so the pool lies on
                // the ground instead of standing up like the primitive quad.
                _quad = new Mesh { name = "Irrlicht-Schein" };
                _quad.SetVertices (
                    new[]
                    {
                        new Vector3(-0.5f, 0f, -0.5f),
                        new Vector3(0.5f, 0f, -0.5f),
                        new Vector3(-0.5f, 0f, 0.5f),
                        new Vector3(0.5f, 0f, 0.5f)
                    }
                );
                _quad.SetNormals (new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up });
                _quad.SetUVs (0, new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
                _quad.SetTriangles (new[] { 0, 2, 1, 1, 2, 3 }, 0);
                _quad.RecalculateBounds ();
            }

            GameObject pool = new GameObject ("Lichtschein");
            pool.transform.SetParent (transform, false);
            // Only X and Z are scaled; the mesh has no height to scale.
            pool.transform.localScale = new Vector3 (poolSize, 1f, poolSize);
            pool.AddComponent<MeshFilter> ().sharedMesh = _quad;
            MeshRenderer renderer = pool.AddComponent<MeshRenderer> ();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        /// Einen Schritt in der aktuellen Betriebsart, dann Position, Boden und Bild.
        private void Step(GroundFog fog, Wisp wisp, float now, float dt)
        {
            float speed = wanderSpeed;

            // Ein Hellmet in der Naehe schickt ihn weg; beim Locken erst, wenn er sehr nahe kommt.
            Transform nearest = Nearest (wisp.Position, out float distance);
            // While luring, the flee threshold shrinks to 40 % of circleRadius so the wisp can
            // orbit at circleRadius without scaring itself off; otherwise fleeRadius applies.
            float shy = wisp.Mode == Mode.Approach || wisp.Mode == Mode.Circle || wisp.Mode == Mode.Lead
                ? circleRadius * 0.4f
                : fleeRadius;
            // A fleeing wisp is not startled again until Flee ends; any lure is dropped by
            // clearing Victim.
            if (nearest && distance < shy && wisp.Mode != Mode.Flee)
            {
                Vector3 away = Flat (wisp.Position - nearest.position);
                // If the hellmet stands exactly on the wisp there is no away direction, so a
                // random one is used and flattened before use.
                away = away.sqrMagnitude > 0.0001f ? away.normalized : Random.insideUnitSphere;
                away.y = 0f;
                wisp.Mode = Mode.Flee;
                wisp.ModeUntil = now + 0.9f; // erst weg, dann entscheiden
                wisp.Target = wisp.Position + away.normalized * Random.Range (fleeDistance.x, fleeDistance.y);
                wisp.Victim = null;
            }

            switch (wisp.Mode)
            {
                case Mode.Flee:
                    // Flee lasts 0.9 s at fleeSpeed; ModeUntil is then already past, so the next
                    // Wander step picks a new fog target at once.
                    speed = fleeSpeed;
                    if (now >= wisp.ModeUntil)
                    {
                        wisp.Mode = Mode.Wander;
                    }
                    break;

                case Mode.Approach:
                    // Approach gives up when the hellmet is gone or the 8 s deadline from
                    // TryStartLure runs out.
                    if (!IsAlive (wisp.Victim) || now >= wisp.ModeUntil)
                    {
                        wisp.Mode = Mode.Wander;
                        break;
                    }

                    speed = wanderSpeed * 2f;
                    // Zuerst an ihn heran -- nicht ueber ihn, sondern auf Armeslaenge (circleRadius)
                    // in die Richtung, aus der er gerade kam.
                    wisp.Target = wisp.Victim.position + Flat (wisp.Position - wisp.Victim.position).normalized * circleRadius;
                    // The target is the point on the circle nearest the wisp; once within 0.6 m of
                    // it, circling starts from the wisp's current angle, so there is no jump.
                    if (Flat (wisp.Position - wisp.Target).magnitude < 0.6f)
                    {
                        wisp.Mode = Mode.Circle;
                        // Circling lasts 3 to 5 s with the defaults before Step starts looking for
                        // a moment to lead.
                        wisp.ModeUntil = now + Random.Range (circleTime.x, circleTime.y);
                        Vector3 aside = Flat (wisp.Position - wisp.Victim.position);
                        wisp.Angle = Mathf.Atan2 (aside.z, aside.x);
                    }
                    break;

                case Mode.Circle:
                    if (!IsAlive (wisp.Victim))
                    {
                        wisp.Mode = Mode.Wander;
                        break;
                    }

                    // Circling needs enough speed to keep up with the moving target on the circle;
                    // the max keeps it at least twice the wander speed.
                    speed = Mathf.Max (wanderSpeed * 2f, circleRadius * circleSpeed * 1.5f);
                    wisp.Angle += dt * circleSpeed;
                    wisp.Target = wisp.Victim.position + new Vector3 (Mathf.Cos (wisp.Angle), 0f, Mathf.Sin (wisp.Angle)) * circleRadius;

                    // Nach Ablauf der Kreiszeit zieht er los, sobald er auf der von der Nebelmitte
                    // abgewandten Seite steht (spaetestens drei Sekunden danach): nach aussen.
                    if (now >= wisp.ModeUntil)
                    {
                        // The fog centre is half of fog.Size, matching the [1, Size − 2] clamp
                        // that treats the fog as spanning from 0 to Size.
                        Vector3 fogCenter = new Vector3 (fog.Size.x * 0.5f, 0f, fog.Size.y * 0.5f);
                        Vector3 outward = Flat (wisp.Victim.position - fogCenter);
                        // If the hellmet stands exactly at the centre there is no outward
                        // direction, so world forward is used.
                        outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.forward;
                        // A dot product above 0.8 means the wisp stands within about 37° of the
                        // outward side; otherwise the lead starts anyway 3 s after the circle
                        // time.
                        if (Vector3.Dot (Flat (wisp.Position - wisp.Victim.position).normalized, outward) > 0.8f
                            || now >= wisp.ModeUntil + 3f)
                        {
                            wisp.Mode = Mode.Lead;
                            wisp.ModeUntil = now + leadTime;
                            // The lead target is fixed here and is not updated if the hellmet
                            // moves during Lead.
                            wisp.Target = wisp.Victim.position + outward * leadDistance;
                        }
                    }
                    break;

                case Mode.Lead:
                    // Lead moves at 1.3 × wanderSpeed (1.43 m/s with the defaults) and stops
                    // watching the hellmet, which is released when leadTime runs out.
                    speed = wanderSpeed * 1.3f;
                    if (now >= wisp.ModeUntil)
                    {
                        wisp.Mode = Mode.Wander;
                        wisp.Victim = null;
                    }
                    break;

                default:
                    // Neues Ziel auf dichtem Nebel, wenn das alte erreicht oder die Zeit um ist.
                    if (Flat (wisp.Position - wisp.Target).magnitude < 0.8f || now >= wisp.ModeUntil)
                    {
                        wisp.Target = RandomFogPoint (fog, wisp.Position, 10f);
                        wisp.ModeUntil = now + Random.Range (6f, 12f);
                    }
                    break;
            }

            Vector3 toTarget = Flat (wisp.Target - wisp.Position);
            // Within 0.1 m of the target the wanted velocity is zero, so the wisp glides to a
            // halt.
            Vector3 wanted = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized * speed : Vector3.zero;
            bool inCircle = wisp.Mode == Mode.Circle;
            // The perpendicular of a zero vector normalizes to zero, so a resting wisp gets no
            // sideways sway.
            Vector3 sideways = new Vector3 (-wanted.z, 0f, wanted.x).normalized;
            // Sideways sway of up to 35 % of speed, with a period of about 3.7 s, cut to 8 % while
            // circling so the orbit stays round.
            wanted += sideways * (Mathf.Sin ((now + wisp.Phase) * 1.7f) * (inCircle ? 0.08f : 0.35f) * speed);

            // Exponential smoothing that is independent of frame rate: with ease 1.6 the velocity
            // covers 1 − e^−1.6 ≈ 80 % of the gap in one second, and with 6 (fleeing) about 99.75
            // %.
            float ease = wisp.Mode == Mode.Flee ? 6f : inCircle ? 4f : 1.6f;
            wisp.Velocity = Vector3.Lerp (wisp.Velocity, wanted, 1f - Mathf.Exp (-ease * dt));
            wisp.Position += wisp.Velocity * dt;

            Vector2 size = fog.Size;
            // Only the position is clamped and the velocity keeps pushing, so a wisp slides along
            // the border until steering turns it.
            wisp.Position.x = Mathf.Clamp (wisp.Position.x, 1f, size.x - 2f);
            wisp.Position.z = Mathf.Clamp (wisp.Position.z, 1f, size.y - 2f);

            float ground = fog.SampleHeight (wisp.Position);
            // The bob of ±0.18 m has a period of about 4.8 s.
            float bob = Mathf.Sin ((now + wisp.Phase) * 1.3f) * 0.18f;
            float altitude = ground + wisp.Hover + bob;
            // Position only ever holds the horizontal coordinates; all height comes from the
            // ground sample, hover and bob here.
            wisp.Root.position = new Vector3 (wisp.Position.x, altitude, wisp.Position.z);

            Draw (wisp, ground, now, dt);
        }

        private void Draw(Wisp wisp, float ground, float now, float dt)
        {
            // Langsam einblenden.
            wisp.Fade = Mathf.MoveTowards (wisp.Fade, 1f, dt * 0.5f);

            float seconds = now + wisp.Phase;
            // Flicker stays between 0.72 and 1.28: the three sines can add at most 0.18 + 0.1.
            float flicker = 1f
                            + 0.18f * Mathf.Sin (seconds * 11.3f) * Mathf.Sin (seconds * 3.7f)
                            + 0.1f * Mathf.Sin (seconds * 23.1f);

            // The chance per frame scales with dt, so a blink starts about 0.06 times per second
            // independent of frame rate; during a blink the light drops to 20 %.
            if (now >= wisp.BlinkUntil && Random.value < dt * 0.06f)
            {
                wisp.BlinkUntil = now + Random.Range (0.1f, 0.25f);
            }
            if (now < wisp.BlinkUntil)
            {
                flicker *= 0.2f;
            }

            float strength = flicker * wisp.Fade;
            SetColor (wisp.Core, color * (coreBrightness * strength));
            SetColor (wisp.Halo, color * (haloBrightness * strength));

            if (wisp.Pool)
            {
                // Der Lichtschein am Boden wird schwaecher, je hoeher das Irrlicht schwebt.
                float altitude = wisp.Root.position.y - ground;
                // The pool sits 6 cm above the sampled ground, directly under the wisp.
                wisp.Pool.transform.position = new Vector3 (wisp.Root.position.x, ground + 0.06f, wisp.Root.position.z);
                wisp.Pool.GetPropertyBlock (_block);
                // Intensity factor clamp01(1.6 − 0.5 × height): at 1.2 m it is 1.0, at 1.5 m it is
                // 0.85, at 3.2 m and above it is 0.
                _block.SetFloat (IntensityId, strength * Mathf.Clamp01 (1.6f - altitude * 0.5f));
                wisp.Pool.SetPropertyBlock (_block);
            }
        }

        private void SetColor(Renderer renderer, Color value)
        {
            if (!renderer)
            {
                return;
            }

            // Reading the renderer's block first keeps its other properties, because the same
            // block object is shared with every other renderer.
            renderer.GetPropertyBlock (_block);
            _block.SetColor (ColorId, value);
            renderer.SetPropertyBlock (_block);
        }

        /// Moeglicher Anlass: ein einzelner Hellmet in Reichweite eines frei schwebenden Irrlichts.
        private void TryStartLure(float now)
        {
            // Checks wandering wisps in list order and returns after the first match, so one call
            // starts at most one lure.
            foreach (Wisp wisp in _wisps)
            {
                if (wisp.Mode != Mode.Wander)
                {
                    continue;
                }

                foreach (Transform hellmet in _elbevo)
                {
                    // Range and loneliness are measured horizontally; dead or inactive hellmets
                    // are skipped.
                    if (!IsAlive (hellmet) || Flat (hellmet.position - wisp.Position).magnitude > lureRange || !IsLone (hellmet))
                    {
                        continue;
                    }

                    wisp.Mode = Mode.Approach;
                    wisp.Victim = hellmet;
                    wisp.ModeUntil = now + 8f;
                    return;
                }
            }
        }

        /// <summary>
        /// True when no other live hellmet stands within loneRadius, and true for an empty or
        /// single-entry list.
        /// </summary>
        private bool IsLone(Transform hellmet)
        {
            foreach (Transform other in _elbevo)
            {
                if (other == hellmet || !IsAlive (other))
                {
                    continue;
                }
                if (Flat (other.position - hellmet.position).magnitude < loneRadius)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null with distance float.MaxValue when no live hellmet exists; Step checks for
        /// null before fleeing.
        /// </summary>
        private Transform Nearest(Vector3 position, out float distance)
        {
            Transform nearest = null;
            distance = float.MaxValue;
            foreach (Transform hellmet in _elbevo)
            {
                if (!IsAlive (hellmet))
                {
                    continue;
                }

                float measured = Flat (hellmet.position - position).magnitude;
                if (measured < distance)
                {
                    distance = measured;
                    nearest = hellmet;
                }
            }

            return nearest;
        }

        /// Ein Ziel auf dem Nebel, bevorzugt in der Naehe von "around".
        private Vector3 RandomFogPoint(GroundFog fog, Vector3 around, float radius)
        {
            // Up to 16 random points in a disc around the wisp; the first dense enough one wins,
            // otherwise the densest tried. Clamping can pile several tries onto the border near
            // the edge.
            Vector2 size = fog.Size;
            Vector3 fallback = around;
            float fallbackDensity = -1f;

            for (int attempt = 0; attempt < 16; attempt++)
            {
                Vector2 offset = Random.insideUnitCircle * radius;
                Vector3 point = new Vector3 (
                    Mathf.Clamp (around.x + offset.x, 1f, size.x - 2f),
                    0f,
                    Mathf.Clamp (around.z + offset.y, 1f, size.y - 2f)
                );

                float density = fog.SampleDensity (point);
                if (density >= minDensity)
                {
                    return point;
                }
                if (density > fallbackDensity)
                {
                    fallbackDensity = density;
                    fallback = point;
                }
            }

            return fallback;
        }

        /// Einen Startplatz suchen, der nach Moeglichkeit auf Nebel liegt; sonst den
        /// nebligsten der versuchten.
        private Vector3 RandomFogPointAnywhere(GroundFog fog)
        {
            // Up to 200 uniform tries over the whole clamped fog area, with the fog centre as a
            // last fallback.
            Vector2 size = fog.Size;
            Vector3 fallback = new Vector3 (size.x * 0.5f, 0f, size.y * 0.5f);
            float fallbackDensity = -1f;

            for (int attempt = 0; attempt < 200; attempt++)
            {
                Vector3 point = new Vector3 (Random.Range (1f, size.x - 2f), 0f, Random.Range (1f, size.y - 2f));
                float density = fog.SampleDensity (point);
                if (density >= minDensity)
                {
                    return point;
                }
                if (density > fallbackDensity)
                {
                    fallbackDensity = density;
                    fallback = point;
                }
            }

            return fallback;
        }

        /// <summary>
        /// The list is cleared first, so without an ObjectPool it stays empty and wisps neither
        /// flee nor lure.
        /// </summary>
        private void RefreshElbevo()
        {
            _elbevo.Clear ();
            ObjectPool pool = ObjectPool.Instance;
            if (!pool)
            {
                return;
            }

            foreach (System.ValueTuple<byte, HellmetController> entry in pool.HellmetPool.GetAllActive ())
            {
                HellmetController hellmet = entry.Item2;
                if (hellmet)
                {
                    // Uses the visual object's transform when it exists, otherwise the
                    // controller's own transform.
                    _elbevo.Add (hellmet.VisualObject ? hellmet.VisualObject.transform : hellmet.transform);
                }
            }
        }

        /// <summary>
        /// Unity's bool check also rejects destroyed objects; inactive objects count as gone, too.
        /// </summary>
        private static bool IsAlive(Transform hellmet)
        {
            return hellmet && hellmet.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Drops height so every distance and direction in this class is measured on the ground
        /// plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3 (v.x, 0f, v.z);
        }

        /// <summary>
        /// Wander is 0, the default of a new Wisp. Wander leads to Approach, Approach to Circle,
        /// Circle to Lead, and Lead back to Wander; any mode but Flee can switch to Flee, which
        /// returns to Wander.
        /// </summary>
        private enum Mode
        {
            Wander,
            Flee,
            Approach,
            Circle,
            Lead
        }

        /// <summary>
        /// Being a class lets Step change its fields through the foreach variable in Update.
        /// </summary>
        private sealed class Wisp
        {
            public Transform Root;
            public Renderer Core;
            public Renderer Halo;
            public Renderer Pool;

            public Vector3 Position;
            public Vector3 Velocity;
            public Vector3 Target;
            public Mode Mode;
            /// <summary>
            /// Deadline whose meaning depends on Mode: flee end, approach timeout, circle time,
            /// lead end or wander retarget.
            /// </summary>
            public float ModeUntil;

            public float Hover;
            public float Phase;
            public float BlinkUntil;
            public float Fade;

            /// <summary>
            /// The hellmet being lured; cleared when a flee starts or a lead ends.
            /// </summary>
            public Transform Victim;
            /// <summary>
            /// Current orbit angle in radians around the hellmet, as Atan2 of the Z and X offsets.
            /// </summary>
            public float Angle;
        }
    }
}
