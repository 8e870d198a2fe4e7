/*
 * Reacts to impacts raised by the demon's Impacted event. When the hit point lies within this
 * anvil's footprint plus a one metre margin, it records the impact time, emits dust and spark
 * bursts and plays a sound. Update derives everything else from the age since that time: the
 * cracks' emission decays, an optional point light flares and fades, and, if this anvil holds the
 * static wave owner slot, a ring wave is written into global shader properties. Only one anvil
 * drives the global wave at a time, and the owner clears those globals when its wave ends or it is
 * disabled.
 */
namespace Elbevo.Game {
    using Elbevo.Services.Interfaces;
    using UnityEngine;

    /// <summary>
    /// Der Amboss unter der Hand des Dämons: ein Aufschlag wird mit Lichtblitz,
    /// Klang, Staub und Funken angezeigt, eine ringförmige Welle läuft durch die Risse des
    /// Terrains (gemeinsamer, globaler Impact-Takt im Shader).
    /// </summary>
    public class ColossusAnvil : MonoBehaviour, IMapAudioUser {
        #region Helfer

        static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        /// <summary>Globaler Takt der Terrain-Welle: x = Radius der Front, y = Amplitude, zw = Ursprung xz.</summary>
        static readonly int ImpactWaveId = Shader.PropertyToID("_ImpactWave");

        /// <summary>Wellenfront und Nachglühen der Risse: Breite, Restglühen.</summary>
        static readonly int ImpactWaveShapeId = Shader.PropertyToID("_ImpactWaveShape");

        /// <summary>Zusatzglühen der Risse unter der ankommenden Welle (Anteil).</summary>
        static readonly int ImpactGlowId = Shader.PropertyToID("_ImpactGlow");

        /// <summary>Die Welle ist ein globaler Shader-Takt -- es läuft immer nur eine.</summary>
        static ColossusAnvil s_waveOwner;

        #endregion

        #region Inspector / Felder

        /// <summary>
        /// Source of Impacted events, subscribed in OnEnable; if unassigned, the anvil never reacts
        /// and UseRightHand is false.
        /// </summary>
        [SerializeField] ColossusDemon demon;

        [Tooltip("Hoehe der Deckplatte ueber dem Pivot (Meter).")] [SerializeField] float height = 3.5f;

        /// <summary>
        /// Size is used three ways: half of it plus 1 m bounds accepted impacts, 0.45 of it sets
        /// the dust ring radius, and 0.3 of it sets the spark disc.
        /// </summary>
        [Tooltip("Grundflaeche (Meter, x/z) -- Aufschlaege ausserhalb gehoeren zum anderen Amboss.")] [SerializeField]
        Vector2 size = new Vector2(7f, 7f);

        [Header("Risse")]
        [SerializeField] Renderer cracks;
        /// <summary>
        /// The cracks' emission is idleGlow + flareGlow * flare, where flare drops from 1 at impact
        /// toward 0.
        /// </summary>
        [SerializeField] Color idleGlow = new Color(0.2f, 0.12f, 0.03f);
        [SerializeField] Color flareGlow = new Color(4f, 2.4f, 0.55f);

        /// <summary>
        /// With 1.8, flare is e^-1.8, about 0.165, one second after impact.
        /// </summary>
        [Tooltip("Abklingen des Aufgluehens (1/s).")] [SerializeField]
        float glowDecay = 1.8f;

        [Header("Partikel")]
        [SerializeField] Material dustMaterial;
        /// <summary>
        /// Emitted per impact, one Emit call each; the dust system holds at most 200 particles.
        /// </summary>
        [SerializeField] int dustPuffs = 30;

        [SerializeField] Material sparkMaterial;
        /// <summary>
        /// Emitted per impact; the spark system holds at most 300 particles.
        /// </summary>
        [SerializeField] int sparks = 90;

        /// <summary>
        /// At 0 this anvil never claims s_waveOwner, so UpdateWave returns at once.
        /// </summary>
        [Header("Bodenwelle (TerrainSplat)")]
        [Tooltip("Staerke der Welle in den Bodenrissen. 0 = aus (Testszene ohne TerrainSplat).")]
        [SerializeField] float waveStrength;

        [Tooltip("Ausbreitung der Welle (m/s).")] [SerializeField]
        float waveSpeed = 34f;

        [Tooltip("Dauer der Welle (s), sie klingt dabei ab.")] [SerializeField]
        float waveDuration = 1.4f;

        [Tooltip("Alle Bodenrisse gluehen kurz mit auf (Anteil, klingt mit der Welle ab).")] [SerializeField]
        float glowFlare = 0.5f;

        [Tooltip("Halbe Breite der Wellenfront (m) und Nachgluehen dahinter (m).")] [SerializeField]
        Vector2 waveShape = new Vector2(0.9f, 4f);

        [SerializeField] float flashRange = 26f;
        [SerializeField] Color flashColor = new Color(1f, 0.72f, 0.32f);

        [Header("Lichtblitz")]
        [Tooltip("Spitzenhelligkeit des Punktlichts beim Aufschlag. 0 = kein Licht.")] [SerializeField]
        float flashIntensity;

        [Header("Klang")]
        [SerializeField] AudioClip impactSound;
        [Range(0f, 1f)] [SerializeField] float impactVolume = 0.6f;

        MaterialPropertyBlock _block;
        ParticleSystem _dust;
        ParticleSystem _sparks;
        Light _flash;
        IAudioManager _audio;
        /// <summary>
        /// Starts far in the past so the first frames see an old impact: glow near zero and the
        /// flash below its cutoff.
        /// </summary>
        float _impactTime = -100f;
        #endregion

        #region Mono

        /// <summary>
        /// Without this call _audio stays null and OnImpact plays no sound.
        /// </summary>
        public void Init(IAudioManager audioManager) {
            _audio = audioManager;
        }

        #endregion

        /// <summary>
        /// World-space centre of the top plate; also the position the impact sound plays at.
        /// </summary>
        public Vector3 StrikePoint => transform.position + Vector3.up * height;

        /// <summary>True, wenn der Amboss auf der rechten Seite des Dämons liegt.</summary>
        public bool UseRightHand =>
            demon && Vector3.Dot(transform.position - demon.transform.position, demon.Right) > 0f;

        /// <summary>
        /// Dust gets negative gravity, which also selects its velocity limit in CreateSystem;
        /// either system is null if its material is missing. SetGlow(0) applies the idle colour
        /// before any impact.
        /// </summary>
        void Awake() {
            _block = new MaterialPropertyBlock();
            _dust = CreateSystem("Staub", dustMaterial, -0.05f, 200);
            _sparks = CreateSystem("Funken", sparkMaterial, 1.6f, 300);
            SetGlow(0f);
        }

        void OnEnable() {
            if (demon) {
                demon.Impacted += OnImpact;
            }
        }

        /// <summary>
        /// Clears the wave only when this anvil owns it, so another anvil's running wave is left
        /// alone.
        /// </summary>
        void OnDisable() {
            if (demon) {
                demon.Impacted -= OnImpact;
            }

            if (s_waveOwner == this) {
                ClearWave();
            }
        }

        void OnImpact(Vector3 point, bool rightHand) {
            Vector3 local = point - transform.position;
            // The test uses the world-space offset, not the anvil's rotation. With size 7 the
            // limit is 3.5 + 1 = 4.5 m: an offset of x 4 is accepted, x 5 is left for the other
            // anvil.
            if (Mathf.Abs(local.x) > size.x * 0.5f + 1f || Mathf.Abs(local.z) > size.y * 0.5f + 1f) {
                return; // gehört zum anderen Amboss
            }

            // Resetting the time restarts glow, flash and wave from age 0 in the next Update.
            _impactTime = Time.time;
            EmitDust();
            EmitSparks();
            if (waveStrength > 0f) {
                // Claiming replaces any earlier owner, whose wave then stops being written.
                s_waveOwner = this;
            }

            if (_audio != null && impactSound) {
                _audio.PlaySFX(impactSound, StrikePoint, impactVolume);
            }
        }

        /// <summary>
        /// Age is computed once per frame and shared by all three effects.
        /// </summary>
        void Update() {
            float age = Time.time - _impactTime;
            SetGlow(age < 0f ? 0f : Mathf.Exp(-age * glowDecay));
            UpdateWave(age);
            UpdateFlash(age);
        }

        /// <summary>
        /// Example with waveSpeed 34 and duration 1.4 at t 0.7: front radius 23.8 m, k 0.5,
        /// amplitude waveStrength * 0.25, and glow glowFlare * e^-2.8, about 0.03 for 0.5.
        /// </summary>
        void UpdateWave(float t) {
            if (s_waveOwner != this) {
                return;
            }

            // After the duration the globals are zeroed and the slot released, so later frames
            // stop at the owner check.
            if (t > waveDuration) {
                ClearWave();
                return;
            }

            float k = 1f - t / waveDuration;
            float amplitude = waveStrength * k * k;
            Vector3 origin = transform.position;
            Shader.SetGlobalVector(ImpactWaveId,
                new Vector4(t * waveSpeed, amplitude, origin.x, origin.z));
            Shader.SetGlobalVector(ImpactWaveShapeId, new Vector4(waveShape.x, waveShape.y, 0f, 0f));
            Shader.SetGlobalFloat(ImpactGlowId, glowFlare * Mathf.Exp(-t * 4f));
        }

        /// <summary>
        /// Static because it resets shared global state and the owner slot, not this instance's
        /// fields.
        /// </summary>
        static void ClearWave() {
            s_waveOwner = null;
            Shader.SetGlobalVector(ImpactWaveId, Vector4.zero);
            Shader.SetGlobalVector(ImpactWaveShapeId, Vector4.zero);
            Shader.SetGlobalFloat(ImpactGlowId, 0f);
        }

        void UpdateFlash(float t) {
            if (flashIntensity <= 0f) {
                return;
            }

            // kurzer Hochzug, dann schneller Abfall
            float v = t < 0f ? 0f : t < 0.05f ? t / 0.05f : Mathf.Exp(-(t - 0.05f) * 7f);
            // v ramps from 0 to 1 over 0.05 s, then falls as e^(-7(t-0.05)); it drops below 0.002
            // about 0.94 s after impact, when the light is switched off instead of dimmed.
            if (v < 0.002f) {
                if (_flash) {
                    _flash.enabled = false;
                }

                return;
            }

            // Created on the first visible flash as a child 2.5 m above the plate, without
            // shadows, and reused on later impacts.
            if (!_flash) {
                var go = new GameObject("Blitzlicht");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.up * (height + 2.5f);
                _flash = go.AddComponent<Light>();
                _flash.type = LightType.Point;
                _flash.shadows = LightShadows.None;
            }

            // Colour and range are set every frame, so inspector changes apply on the next flash.
            _flash.enabled = true;
            _flash.color = flashColor;
            _flash.range = flashRange;
            _flash.intensity = flashIntensity * v;
        }

        void SetGlow(float flare) {
            if (!cracks) {
                return;
            }

            // Reading the block first keeps other per-renderer values it already holds; the colour
            // is set without creating a material instance.
            cracks.GetPropertyBlock(_block);
            _block.SetColor(EmissionColorId, idleGlow + flareGlow * flare);
            cracks.SetPropertyBlock(_block);
        }

        #region Puffs

        /// <summary>
        /// Dust starts on a ring around the plate's edge, pushed outward with a small random upward
        /// or downward speed.
        /// </summary>
        void EmitDust() {
            if (!_dust) {
                return;
            }

            var p = new ParticleSystem.EmitParams();
            Vector3 top = transform.position + Vector3.up * height;
            for (int i = 0; i < dustPuffs; i++) {
                float a = Random.Range(0f, Mathf.PI * 2f);
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Ringquelle an der Kante der Deckplatte
                p.position = top + Vector3.Scale(dir, new Vector3(size.x * 0.45f, 0f, size.y * 0.45f)) +
                             Vector3.up * 0.2f;
                p.velocity = dir * Random.Range(2.5f, 5.5f) + Vector3.up * Random.Range(-0.5f, 1.2f);
                p.startLifetime = Random.Range(1.2f, 2.2f);
                p.startSize = Random.Range(1.8f, 3.4f);
                p.startColor = new Color(0.62f, 0.52f, 0.36f, Random.Range(0.4f, 0.65f));
                _dust.Emit(p, 1);
            }
        }

        void EmitSparks() {
            if (!_sparks) {
                return;
            }

            var p = new ParticleSystem.EmitParams();
            Vector3 top = transform.position + Vector3.up * (height + 0.1f);
            for (int i = 0; i < sparks; i++) {
                // A point inside the unit circle: it sets both the start offset and the horizontal
                // speed, so sparks near the centre fly mostly upward.
                Vector2 c = Random.insideUnitCircle;
                // At most 0.3 * size from the centre, 2.1 m for size 7, and 0.1 m above the plate.
                p.position = top + new Vector3(c.x * size.x, 0f, c.y * size.y) * 0.3f;
                p.velocity = new Vector3(c.x * Random.Range(4f, 10f), Random.Range(3f, 9f),
                    c.y * Random.Range(4f, 10f));
                p.startLifetime = Random.Range(0.5f, 1.1f);
                p.startSize = Random.Range(0.2f, 0.45f);
                p.startColor = Color.Lerp(new Color(1f, 0.62f, 0.2f), new Color(1f, 0.88f, 0.5f), Random.value);
                _sparks.Emit(p, 1);
            }
        }

        #endregion

        #region Partikelsysteme bauen

        /// <summary>
        /// Returns null when no material is given; the Emit methods check for that.
        /// </summary>
        ParticleSystem CreateSystem(string objectName, Material material, float gravity, int maxParticles) {
            if (!material) {
                return null;
            }

            var go = new GameObject(objectName);
            go.transform.SetParent(transform, false);
            var system = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first because the duration can only be changed while the system
            // is not playing.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 5f;
            main.startSpeed = 0f;
            main.gravityModifier = gravity;
            // World simulation keeps emitted particles in place if the anvil moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = maxParticles;

            ParticleSystem.EmissionModule emission = system.emission;
            // Emission and shape are off, and start speed is 0, so particles come only from Emit
            // calls with explicit position and velocity.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = false;

            if (gravity < 0f) {
                // Staub: steigt langsam auf, die Geschwindigkeit wird begrenzt und gedämpft
                ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime;
                limit.enabled = true;
                // Caps dust speed at 0.5 m/s, slowing it to a drifting, slowly rising cloud.
                limit.limit = 0.5f;
                limit.dampen = 0.08f;
            }

            // Alpha fades in over the first 10% of a lifetime and out after 60%, multiplied with
            // each particle's start colour.
            ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(1f, 0.6f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = gradient;

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Restarts the stopped system so emitted particles are simulated.
            system.Play();
            return system;
        }
        #endregion
    }
}
