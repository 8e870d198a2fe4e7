/*
 * Pairs two separate reports of one death, a kill with the feet position and shot direction and a
 * released snapshot of the character's meshes and pose, and spawns a corpse once both lie within 2
 * units horizontally and 0.5 seconds of each other. Whichever report arrives first waits in a
 * static list shared by all callers, capped at 16 entries and pruned of stale ones on every call.
 * The spawned instance swaps in the captured meshes and bone rotations, picks a backward or
 * forward fall from the shot direction, and then Update drives shader glow, char and dissolve
 * values and particle bursts along a fixed timeline. LateUpdate blends from the captured pose into
 * the animation, and the object destroys itself after the ash has faded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Game.Gameplay.Hellmet
{
    /// <summary>
    /// Sobald der Hellmet stirbt, wird an derselben Stelle eine Leiche gespielt: die Animation
    /// <c>DeathA</c> oder <c>DeathB</c>, vom Schuetzen weg gekippt, mit gluehender, verkohlender
    /// Haut. Danach loest sich der Koerper in Asche auf und eine graue Wolke steigt auf.
    /// </summary>
    public class HellmetCorpse : MonoBehaviour
    {
        [Header("Teile")]
        [SerializeField] Animator animator;
        /// <summary>
        /// Awake gathers the four renderers in exactly this order, and that order is the index into
        /// Snapshot.Meshes and Snapshot.SubMeshes, so slot 0 is the helmet and slot 3 the legs.
        /// </summary>
        [SerializeField] SkinnedMeshRenderer helmetRenderer;
        [SerializeField] SkinnedMeshRenderer faceRenderer;
        [SerializeField] SkinnedMeshRenderer bodyRenderer;
        [SerializeField] SkinnedMeshRenderer legsRenderer;
        [Tooltip("Elbevo/HellmetDissolve.")]
        [SerializeField] Material dissolveMaterial;
        [Tooltip("Graue Asche, die beim Zerfall aufsteigt (Partikel, Alpha).")]
        [SerializeField] Material ashMaterial;
        [Tooltip("Glut in der Teamfarbe beim Aufprall (Partikel, additiv).")]
        [SerializeField] Material emberMaterial;

        [Header("Umkippen")]
        [Tooltip("Animator-Zustand, der nach hinten kippt, und ab welcher Stelle (normiert).")]
        [SerializeField] string fallBackwardState = "DeathA";
        /// <summary>
        /// Normalized start time passed to Animator.Play, so 0 starts the clip at its beginning.
        /// </summary>
        [SerializeField] float fallBackwardStart;
        [Tooltip("Animator-Zustand, der nach vorn kippt. Death_B taumelt erst gut eine Sekunde -- darum erst ab dem eigentlichen Fall.")]
        [SerializeField] string fallForwardState = "DeathB";
        /// <summary>
        /// With 0.475 the clip starts a little before its midpoint, skipping the stagger.
        /// </summary>
        [SerializeField] float fallForwardStart = 0.475f;
        [Tooltip("So weit dreht sich die Leiche beim Fallen, damit sie genau vom Schuetzen weg kippt (Grad).")]
        [SerializeField] float maxTwist = 70f;
        [Tooltip("Uebergang von der letzten Pose des Elbevo in die Animation.")]
        [SerializeField] float poseBlend = 0.2f;

        [Header("Ablauf (Sekunden ab dem Tod)")]
        [SerializeField] float fallTime = 0.55f;
        [SerializeField] float flashTime = 0.1f;
        [SerializeField] Vector2 charTime = new Vector2(0.35f, 0.9f);
        [SerializeField] Vector2 dissolveTime = new Vector2(0.75f, 1.75f);

        [Header("Leuchten")]
        [SerializeField] float glowPeak = 3.5f;
        [Tooltip("Weissanteil im ersten Aufblitzen -- sonst hebt sich das Leuchten bei einem ohnehin blauen Hellmet kaum von seiner Farbe ab.")]
        [SerializeField, Range(0f, 1f)] float flashWhite = 0.2f;
        [Tooltip("Leuchten waehrend des Falls.")]
        [SerializeField] float glowFalling = 2.5f;
        [Tooltip("Restleuchten der Asche.")]
        [SerializeField] float glowAsh = 0.15f;

        [Header("Partikel")]
        [SerializeField] int ashCount = 220;
        [Tooltip("Weiche graue Staubwoelkchen zwischen den Flocken.")]
        [SerializeField] int dustCount = 18;
        [SerializeField] int emberCount = 70;
        /// <summary>
        /// Also sets how long the corpse outlives the dissolve, see the Destroy call in Begin.
        /// </summary>
        [SerializeField] float ashLifetime = 1.6f;

        /// <summary>
        /// Shader property IDs are looked up once, so the per-frame property block calls skip
        /// string hashing.
        /// </summary>
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        static readonly int GlowColorId = Shader.PropertyToID("_GlowColor");
        static readonly int GlowId = Shader.PropertyToID("_Glow");
        static readonly int CharId = Shader.PropertyToID("_Char");
        static readonly int DissolveId = Shader.PropertyToID("_Dissolve");

        /// <summary>
        /// Filled by HellmetController.CaptureCorpse; NotifyReleased stamps Time afterwards for
        /// matching and pruning.
        /// </summary>
        public sealed class Snapshot
        {
            public HellmetCorpse Prefab;
            public float Time;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale = Vector3.one;
            /// <summary>
            /// Four fixed slots that match the renderer order used in Awake; a null mesh disables
            /// that renderer.
            /// </summary>
            public readonly Mesh[] Meshes = new Mesh[4];
            public readonly int[] SubMeshes = new int[4];
            public Texture Palette;
            public Color TeamColor;
            /// <summary>
            /// CapturePose reads BoneRotations at each index of BoneNames, so the two lists are
            /// parallel.
            /// </summary>
            public readonly List<string> BoneNames = new List<string>();
            public readonly List<Quaternion> BoneRotations = new List<Quaternion>();
            public Vector3 HipsPosition;
        }

        /// <summary>
        /// A waiting report older than this many seconds is dropped; a pair is only matched within
        /// a horizontal radius of MatchDistance.
        /// </summary>
        const float MatchWindow = 0.5f;
        const float MatchDistance = 2f;
        const int MaxWaiting = 16;

        /// <summary>
        /// Static, so reports from every Hellmet in the scene share these two queues.
        /// </summary>
        static readonly List<Snapshot> Released = new List<Snapshot>();
        static readonly List<PendingKill> Pending = new List<PendingKill>();

        struct PendingKill
        {
            public Vector3 Feet;
            public Vector3 Direction;
            public float Time;
        }

        /// <summary>
        /// Ein Tod wurde gemeldet: Liegt bereits ein passender Snapshot in der Naehe vor, entsteht
        /// die Leiche sofort -- sonst wartet der Tod kurz auf ihn.
        /// </summary>
        public static void NotifyKilled(Vector3 feet, Vector3 direction)
        {
            // Stale entries are removed first, so a snapshot from more than half a second ago can
            // never be paired.
            var now = Time.time;
            Prune(now);

            var match = FindClosest(Released, feet);
            if (match >= 0)
            {
                var snapshot = Released[match];
                Released.RemoveAt(match);
                Spawn(snapshot, direction);
                return;
            }

            // At 16 waiting kills the oldest one is discarded to make room.
            if (Pending.Count >= MaxWaiting) Pending.RemoveAt(0);
            Pending.Add(new PendingKill { Feet = feet, Direction = direction, Time = now });
        }

        /// <summary>
        /// Der Hellmet gibt seine Figur frei: Ein Snapshot wird angelegt und mit einem wartenden
        /// Tod in der Naehe gepaart, sonst kurz vorgemerkt.
        /// </summary>
        public static void NotifyReleased(HellmetController hellmet)
        {
            var now = Time.time;
            Prune(now);

            var snapshot = new Snapshot();
            // A failed capture or a snapshot without a prefab ends here; any waiting kill stays
            // queued until it expires.
            if (!hellmet.CaptureCorpse(snapshot) || snapshot.Prefab == null) return;
            snapshot.Time = now;

            // Gesucht wird der am naechsten liegende wartende Tod.
            var match = -1;
            // Starting at 2 squared, which is 4, means only a kill strictly closer than 2 units
            // can match, and the loop keeps the nearest one.
            var best = MatchDistance * MatchDistance;
            for (var i = 0; i < Pending.Count; i++)
            {
                var distance = FlatDistanceSquared(Pending[i].Feet, snapshot.Position);
                if (distance < best) { best = distance; match = i; }
            }

            if (match >= 0)
            {
                var kill = Pending[match];
                Pending.RemoveAt(match);
                Spawn(snapshot, kill.Direction);
                return;
            }

            // Same cap as for kills: the oldest snapshot is dropped when 16 are waiting.
            if (Released.Count >= MaxWaiting) Released.RemoveAt(0);
            Released.Add(snapshot);
        }

        /// <summary>
        /// An entry is removed only when strictly more than 0.5 s old: one stored at 10.0 is kept
        /// at 10.5 and gone at 10.51.
        /// </summary>
        static void Prune(float now)
        {
            Released.RemoveAll(s => now - s.Time > MatchWindow);
            Pending.RemoveAll(k => now - k.Time > MatchWindow);
        }

        /// <summary>
        /// Returns the index of the nearest snapshot within MatchDistance, or -1 when none is
        /// closer.
        /// </summary>
        static int FindClosest(List<Snapshot> snapshots, Vector3 feet)
        {
            var match = -1;
            var best = MatchDistance * MatchDistance;
            for (var i = 0; i < snapshots.Count; i++)
            {
                var distance = FlatDistanceSquared(snapshots[i].Position, feet);
                if (distance < best) { best = distance; match = i; }
            }
            return match;
        }

        /// <summary>
        /// Height is ignored, so a kill reported at the feet still matches a snapshot whose
        /// position sits at a different height.
        /// </summary>
        static float FlatDistanceSquared(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        static void Spawn(Snapshot snapshot, Vector3 direction)
        {
            // Instantiate runs the new corpse's Awake before Begin is called, so renderers,
            // property block and particle systems already exist.
            var corpse = Object.Instantiate(snapshot.Prefab, snapshot.Position, snapshot.Rotation);
            corpse.transform.localScale = snapshot.Scale;
            corpse.Begin(snapshot, direction);
        }

        ParticleSystem _ash;
        ParticleSystem _embers;
        SkinnedMeshRenderer[] _renderers;
        MaterialPropertyBlock _block;
        Transform[] _poseBones;
        Quaternion[] _poseRotations;
        Transform _hips;
        Vector3 _hipsPosition;
        Quaternion _baseRotation;
        float _twist;
        /// <summary>
        /// Stays negative until Begin, which keeps Update and LateUpdate idle on an instance that
        /// was never started.
        /// </summary>
        float _start = -1f;
        Color _teamColor;
        /// <summary>
        /// Running count of flakes already emitted, so each frame emits only the difference to the
        /// current target.
        /// </summary>
        int _ashEmitted;
        bool _embersDone;
        bool _hidden;

        void Awake()
        {
            _renderers = new[] { helmetRenderer, faceRenderer, bodyRenderer, legsRenderer };
            _block = new MaterialPropertyBlock();
            // Negative gravity makes the ash drift slowly upward, while the embers fall back down.
            _ash = CreateSystem("Asche", ashMaterial, -0.06f, 400);
            _embers = CreateSystem("Glut", emberMaterial, 0.35f, 120);
        }

        void Begin(Snapshot snapshot, Vector3 direction)
        {
            _start = Time.time;
            _teamColor = snapshot.TeamColor;

            for (var i = 0; i < _renderers.Length; i++)
            {
                var renderer = _renderers[i];
                if (renderer == null) continue;
                var mesh = snapshot.Meshes[i];
                renderer.sharedMesh = mesh;
                // A renderer whose slot has no mesh is switched off rather than showing its prefab
                // mesh.
                renderer.enabled = mesh != null;
                if (mesh != null)
                {
                    // At least one material slot, even if the snapshot reports zero submeshes.
                    var count = Mathf.Max(1, snapshot.SubMeshes[i]);
                    var materials = new Material[count];
                    for (var j = 0; j < count; j++) materials[j] = dissolveMaterial;
                    renderer.sharedMaterials = materials;
                    // Bounds are recomputed every frame, so the falling and twisting body is not
                    // culled by stale bounds.
                    renderer.updateWhenOffscreen = true;
                }
            }

            // The block is cleared and refilled, then pushed with all effects at zero before the
            // first Update runs.
            _block.Clear();
            if (snapshot.Palette != null) _block.SetTexture(BaseMapId, snapshot.Palette);
            _block.SetColor(GlowColorId, snapshot.TeamColor);
            ApplyMaterial(0f, 0f, 0f);

            CapturePose(snapshot);
            ChooseFall(direction);

            // With the defaults the corpse lives 1.75 + 1.6 × 1.2 + 0.2 = 3.87 s, long enough for
            // the longest dust puff (1.2 × ashLifetime) emitted at the end of the dissolve.
            Object.Destroy(gameObject, dissolveTime.y + ashLifetime * 1.2f + 0.2f);
        }

        void CapturePose(Snapshot snapshot)
        {
            // Bones are found by name; with duplicate names the last one wins.
            var bones = new Dictionary<string, Transform>();
            if (bodyRenderer != null)
            {
                foreach (var bone in bodyRenderer.bones)
                    if (bone != null) bones[bone.name] = bone;
                _hips = bodyRenderer.rootBone;
            }

            var frozen = new List<Transform>();
            var rotations = new List<Quaternion>();
            for (var i = 0; i < snapshot.BoneNames.Count; i++)
            {
                // Names not found on this prefab are skipped, so _poseBones may be shorter than
                // the snapshot lists but stays aligned with _poseRotations.
                if (!bones.TryGetValue(snapshot.BoneNames[i], out var bone)) continue;
                bone.localRotation = snapshot.BoneRotations[i];
                frozen.Add(bone);
                rotations.Add(snapshot.BoneRotations[i]);
            }

            _poseBones = frozen.ToArray();
            _poseRotations = rotations.ToArray();
            _hipsPosition = snapshot.HipsPosition;
            // The hips get their captured position as well, since the pose includes how far the
            // root had moved.
            if (_hips != null) _hips.localPosition = _hipsPosition;
        }

        void ChooseFall(Vector3 direction)
        {
            // The spawn rotation is kept so Update can add the growing twist to it each frame
            // instead of accumulating.
            _baseRotation = transform.rotation;
            direction.y = 0f;
            var facing = transform.forward;
            facing.y = 0f;

            var backward = true;
            _twist = 0f;
            // A near-vertical or zero shot direction, or a facing with no horizontal part, falls
            // backward with no twist.
            if (direction.sqrMagnitude > 0.0001f && facing.sqrMagnitude > 0.0001f)
            {
                direction.Normalize();
                // Von vorn getroffen kippt die Leiche nach hinten, von hinten getroffen nach vorn.
                backward = Vector3.Dot(direction, facing) <= 0f;
                // So weit drehen, dass die Leiche in Schussrichtung kippt.
                var fallDirection = backward ? -direction : direction;
                // Example: facing +z, shot direction (1,0,-1) normalized gives dot -0.707, so
                // backward; the fall direction (-0.707,0,0.707) is -45° from +z about up, within
                // ±70.
                _twist = Mathf.Clamp(Vector3.SignedAngle(facing, fallDirection, Vector3.up), -maxTwist, maxTwist);
            }

            if (animator == null) return;
            // Plays on layer 0 from the chosen normalized start time.
            animator.Play(backward ? fallBackwardState : fallForwardState, 0, backward ? fallBackwardStart : fallForwardStart);
        }

        void Update()
        {
            if (_start < 0f) return;
            var elapsed = Time.time - _start;

            // Waehrend des Falls allmaehlich in Schussrichtung drehen.
            var progress = Mathf.SmoothStep(0f, 1f, elapsed / fallTime);
            // SmoothStep clamps its input, so after fallTime the full twist is held.
            transform.rotation = _baseRotation * Quaternion.Euler(0f, _twist * progress, 0f);

            float glow;
            // With the defaults glow is 1.75 at 0.05 s, 3.0 at 0.325 s, and goes from 2.5 down to
            // 0.15 between 0.55 s and 0.9 s.
            if (elapsed < flashTime) glow = Mathf.Lerp(0f, glowPeak, elapsed / flashTime);
            else if (elapsed < fallTime) glow = Mathf.Lerp(glowPeak, glowFalling, (elapsed - flashTime) / (fallTime - flashTime));
            else glow = Mathf.Lerp(glowFalling, glowAsh, Mathf.InverseLerp(fallTime, charTime.y, elapsed));

            var charred = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(charTime.x, charTime.y, elapsed));
            // InverseLerp clamps, so dissolve is 0 before 0.75 s and stays 1 after 1.75 s.
            var dissolve = Mathf.InverseLerp(dissolveTime.x, dissolveTime.y, elapsed);

            // Das erste Aufflackern faerbt weiss -- sonst ist bei einem ohnehin blauen Hellmet
            // kaum ein Unterschied zum Leuchten danach.
            var flash = flashWhite * (1f - Mathf.InverseLerp(flashTime, fallTime, elapsed));
            // With the defaults the glow colour starts 20% toward white and reaches the plain team
            // colour at 0.55 s.
            _block.SetColor(GlowColorId, Color.Lerp(_teamColor, Color.white, flash));

            ApplyMaterial(glow, charred, dissolve);

            // The ember burst fires exactly once, on the first frame at or after fallTime.
            if (!_embersDone && elapsed >= fallTime)
            {
                _embersDone = true;
                EmitEmbers();
            }

            // Example: at 1.25 s dissolve is 0.5, so the target is 110 flakes; only the part not
            // yet emitted goes out, and the total never exceeds ashCount.
            var targetAsh = Mathf.RoundToInt(ashCount * dissolve);
            if (targetAsh > _ashEmitted)
            {
                EmitAsh(targetAsh - _ashEmitted);
                _ashEmitted = targetAsh;
            }

            // Renderers and animator stop once fully dissolved; the particle systems are separate
            // objects and keep simulating until Destroy.
            if (!_hidden && dissolve >= 1f)
            {
                _hidden = true;
                foreach (var renderer in _renderers)
                    if (renderer != null) renderer.enabled = false;
                if (animator != null) animator.enabled = false;
            }
        }

        // Uebergang von der letzten Pose des Elbevo in die Animation -- danach bleibt die
        // Animation allein uebrig.
        void LateUpdate()
        {
            // Runs after the animator has posed the bones, so it can pull them back toward the
            // captured pose.
            if (_start < 0f || _poseBones == null || poseBlend <= 0f) return;

            // Weight falls from 1 at Begin to 0 after poseBlend seconds; with 0.2 s, at 0.1 s it
            // is 0.5, and SmoothStep leaves 0.5 unchanged.
            var remaining = 1f - (Time.time - _start) / poseBlend;
            if (remaining <= 0f) return;
            remaining = Mathf.SmoothStep(0f, 1f, remaining);

            for (var i = 0; i < _poseBones.Length; i++)
                _poseBones[i].localRotation = Quaternion.Slerp(_poseBones[i].localRotation, _poseRotations[i], remaining);
            if (_hips != null) _hips.localPosition = Vector3.Lerp(_hips.localPosition, _hipsPosition, remaining);
        }

        /// <summary>
        /// One shared block carries the same values to every renderer.
        /// </summary>
        void ApplyMaterial(float glow, float charred, float dissolve)
        {
            _block.SetFloat(GlowId, glow);
            _block.SetFloat(CharId, charred);
            _block.SetFloat(DissolveId, dissolve);
            foreach (var renderer in _renderers)
                if (renderer != null) renderer.SetPropertyBlock(_block);
        }

        Vector3 RandomBodyPoint()
        {
            // Without matched bones, points are scattered around half a unit above the corpse's
            // origin.
            if (_poseBones == null || _poseBones.Length == 0)
                return transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.3f;
            var bone = _poseBones[Random.Range(0, _poseBones.Length)];
            return bone.position + Random.insideUnitSphere * 0.15f;
        }

        void EmitAsh(int count)
        {
            if (_ash == null) return;
            var parameters = new ParticleSystem.EmitParams();
            for (var i = 0; i < count; i++)
            {
                // Aschestuecke: graue Flocken, die vom Koerper aufsteigen.
                var shade = Random.Range(0.55f, 0.8f);
                parameters.position = RandomBodyPoint();
                parameters.velocity = new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(0.35f, 1f), Random.Range(-0.3f, 0.3f));
                parameters.startSize = Random.Range(0.07f, 0.16f);
                parameters.startLifetime = Random.Range(ashLifetime * 0.6f, ashLifetime);
                parameters.startColor = new Color(shade, shade, shade * 0.98f, 1f);
                parameters.rotation = Random.Range(0f, 360f);
                _ash.Emit(parameters, 1);
            }

            // Die eigentliche Aschewolke darueber: grau, flaechig, matt.
            var dust = Mathf.RoundToInt((float)count * dustCount / Mathf.Max(1, ashCount) + Random.value * 0.5f);
            for (var i = 0; i < dust; i++)
            {
                var shade = Random.Range(0.6f, 0.75f);
                parameters.position = RandomBodyPoint();
                parameters.velocity = new Vector3(Random.Range(-0.2f, 0.2f), Random.Range(0.2f, 0.5f), Random.Range(-0.2f, 0.2f));
                parameters.startSize = Random.Range(0.4f, 0.8f);
                parameters.startLifetime = Random.Range(ashLifetime * 0.8f, ashLifetime * 1.2f);
                parameters.startColor = new Color(shade, shade, shade, 0.3f);
                parameters.rotation = Random.Range(0f, 360f);
                _ash.Emit(parameters, 1);
            }
        }

        /// <summary>
        /// All embers leave in one burst, tinted between the team colour and 35% white.
        /// </summary>
        void EmitEmbers()
        {
            if (_embers == null) return;
            var parameters = new ParticleSystem.EmitParams();
            for (var i = 0; i < emberCount; i++)
            {
                parameters.position = RandomBodyPoint();
                parameters.velocity = new Vector3(Random.Range(-0.8f, 0.8f), Random.Range(1f, 2.4f), Random.Range(-0.8f, 0.8f));
                parameters.startSize = Random.Range(0.05f, 0.1f);
                parameters.startLifetime = Random.Range(0.4f, 0.9f);
                parameters.startColor = Color.Lerp(_teamColor, Color.white, Random.Range(0f, 0.35f));
                _embers.Emit(parameters, 1);
            }
        }

        // Legt ein Partikelsystem zur Laufzeit unter der Leiche an.
        ParticleSystem CreateSystem(string objectName, Material material, float gravity, int maxParticles)
        {
            // No material means no system; the emitters check for null.
            if (material == null) return null;

            var go = new GameObject(objectName);
            go.transform.SetParent(transform, false);

            var system = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared first, as Unity does not allow changing the
            // duration while a system plays.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 5f;
            main.startSpeed = 0f;
            main.gravityModifier = gravity;
            // World space means particles already emitted do not follow the corpse's twist.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = maxParticles;

            var emission = system.emission;
            // Emission and shape are off, so particles appear only through the explicit Emit
            // calls.
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;
            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.35f;
            noise.frequency = 1.2f;
            noise.scrollSpeed = 0.4f;

            var colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var gradient = new Gradient();
            // White colour keys leave each particle's start colour unchanged; alpha holds full
            // until mid-life and then fades to zero.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = gradient;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Playing again is needed so emitted particles are simulated and rendered.
            system.Play();
            return system;
        }
    }
}
