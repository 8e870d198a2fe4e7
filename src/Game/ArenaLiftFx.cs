using System;
using System.Collections.Generic;
using Elbevo.Game.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Random = System.Random;

namespace Elbevo.Game
{
    /// <summary>
    /// Mehr Gefuehl fuer den <see cref="ArenaLift"/>: der Nebel der Arena-Szene
    /// (<see cref="RenderSettings"/>) und die globalen Shader-Werte fuer die Schockwelle werden
    /// hier zur Laufzeit gesetzt.
    ///
    /// Drei Stimmungen, die zusammen die Fahrt zu einem einzigen Ding machen sollen:
    ///
    /// 1. <b>Hoch hinaus</b>: der Nebel wird oben kuehler und duenner, die Lichter, die den
    ///    Lavaschein von unten darstellen, werden dunkler.
    ///
    /// 2. <b>Fahrt und Fall</b>: Fahrtwind aus Funken und Asche um den beobachteten Hellmet
    ///    (<see cref="Elbevo.Game.Utils.CameraManager"/>), dazu Rumpeln der Kamera. Im Fall
    ///    ziehen sich die Raender ein (Vignette und Farbsaeume).
    ///
    /// 3. <b>Aufschlag</b>: ein Kamerastoss, Staub ueber die ganze Arena, Glut an ihrem Rand,
    ///    eine Schockwelle ueber die globalen Shader-Werte und ein kurzer Lichtblitz.
    ///
    /// Die Partikel laufen im <b>World Space</b> und haengen als Kinder an diesem Objekt; die
    /// Systeme werden hier selbst aufgesetzt.
    /// </summary>
    public class ArenaLiftFx : MonoBehaviour
    {
        #region Variables

        //Theming 
        [SerializeField] private ArenaLift lift;
        [Header("Flaeche")]
        [Tooltip("Mitte der Arena (Welt). Von hier laeuft die Schockwelle.")]
        [SerializeField] private Vector3 center = new Vector3(50f, 5f, 50f);
        [Tooltip("Groesse der Arena (Welt) -- dort steigt beim Aufschlag Staub auf, an ihrem Rand spritzt Glut.")]
        [SerializeField] private Vector3 arenaSize = new Vector3(130f, 60f, 130f);

        [Header("Fahrtwind")]
        [SerializeField] private Material streakMaterial;
        [SerializeField] private Material ashMaterial;
        [SerializeField] private Material dustMaterial;
        [Tooltip("Raum um den beobachteten Hellmet, in dem der Fahrtwind zieht. Nur dort sieht ihn die Kamera -- ueber die ganze Arena verteilt kaemen ins Bild nur ein paar Funken.")]
        [SerializeField] private Vector3 windBox = new Vector3(50f, 40f, 50f);
        [Tooltip("Ab diesem Tempo (m/s) zieht der Wind mit voller Dichte.")]
        [SerializeField] private float fullSpeed = 60f;
        [SerializeField] private float streaksPerSecond = 1400f;
        [SerializeField] private float ashPerSecond = 600f;

        [Header("Hoehe")]
        [Tooltip("Nebelfarbe ganz oben -- weg von der Lava.")]
        [SerializeField] private Color highFog = new Color(0.16f, 0.10f, 0.13f);
        [Range(0f, 1f)]
        [SerializeField] private float highFogStrength = 0.6f;
        [Tooltip("Nebeldichte ganz oben, Anteil der normalen.")]
        [Range(0f, 1f)]
        [SerializeField] private float highFogDensity = 0.65f;
        [Tooltip("Lichter, die den Lavaschein von unten darstellen (unter den Gittern). Werden oben dunkler.")]
        [SerializeField] private Light[] lavaLights = new Light[0];
        [Range(0f, 1f)]
        [SerializeField] private float lavaLightsAtTop = 0.2f;

        [Header("Ruck und Rumpeln")]
        [SerializeField] private float startJolt = 0.7f;
        [SerializeField] private float stopJolt = 0.45f;
        [SerializeField] private float rumble = 0.12f;

        [Header("Aufschlag")]
        [SerializeField] private float waveSpeed = 70f;
        [SerializeField] private float waveDuration = 1.8f;
        [SerializeField] private float crackFlare = 3f;
        [SerializeField] private int dustPuffs = 70;
        [SerializeField] private int splashSparks = 260;

        [Header("Bildschirm")]
        [SerializeField] private float fallVignette = 0.5f;
        [SerializeField] private float fallAberration = 0.8f;
        [SerializeField] private float impactFlash = 0.6f;

        //Runtime 
        private ParticleSystem _streaks;
        private ParticleSystem _ash;
        private ParticleSystem _dust;
        private ParticleSystem _sparks;
        private Volume _fallVolume;
        private Volume _flashVolume;
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private Random _random;

        private float _previousHeight;
        private float _streakBudget;
        private float _ashBudget;
        private float _nextRumble;
        private bool _moving;
        private bool _atTop;
        private bool _falling;
        private float _velocity;

        private bool _fogCaptured;
        private Color _baseFog;
        private float _baseFogDensity;
        private Color _writtenFog;
        private Color[] _lavaLightColors;
        /// <summary>
        /// Far in the past, so no wave or flash plays before the first impact.
        /// </summary>
        private float _impactTime = -100f;

        //IDs der globalen Shader-Werte fuer den Aufschlag.
        private static readonly int ImpactGlowId = Shader.PropertyToID("_ImpactGlow");
        private static readonly int ImpactWaveId = Shader.PropertyToID("_ImpactWave");
        #endregion
        #region Unity Methods

        private void Awake()
        {
            // The seed mixes instance ID and tick count so several instances do not share a
            // sequence.
            _random = new Random(GetInstanceID() ^ Environment.TickCount);
            // Any of these may be null when its material is not set. Every use checks for that.
            _streaks = CreateSystem("Fahrtwind Glut", streakMaterial, ParticleSystemRenderMode.Stretch, 0f, 1500);
            _ash = CreateSystem("Fahrtwind Asche", ashMaterial, ParticleSystemRenderMode.Billboard, 0f, 800);
            _dust = CreateSystem("Aufschlag Staub", dustMaterial, ParticleSystemRenderMode.Billboard, -0.05f, 300);
            // Positive gravity pulls the sparks back down. The dust uses a small negative value so
            // it drifts slowly upward.
            _sparks = CreateSystem("Aufschlag Glut", streakMaterial, ParticleSystemRenderMode.Stretch, 2.2f, 800);
            
            _fallVolume = CreateVolume("Fall", profile =>
            {
                var vignette = profile.Add<Vignette>();
                vignette.color.Override(new Color(0.25f, 0.04f, 0.01f));
                vignette.intensity.Override(fallVignette);
                profile.Add<ChromaticAberration>().intensity.Override(fallAberration);
            });
            
            _flashVolume = CreateVolume("Aufschlag", profile =>
            {
                profile.Add<ColorAdjustments>().postExposure.Override(impactFlash);
                profile.Add<ChromaticAberration>().intensity.Override(0.6f);
            });

            _lavaLightColors = new Color[lavaLights.Length];
            for (int i = 0; i < lavaLights.Length; i++)
            {
                if (lavaLights[i])
                    _lavaLightColors[i] = lavaLights[i].color;
            }
        }

        private void OnEnable()
        {
            if (lift)
                lift.Impacted += OnImpact;
        }

        private void OnDisable()
        {
            if (lift)
                lift.Impacted -= OnImpact;

            //Sauber zuruecksetzen, falls die Szene gewechselt wird, waehrend die Fahrt noch den
            //Nebel aendert -- sonst bliebe er stehen.
            RestoreFog();
            // Factor 1 at altitude 0 puts back the colours stored in Awake.
            ApplyLavaLights(0f);
            Shader.SetGlobalFloat(ImpactGlowId, 0f);
            Shader.SetGlobalVector(ImpactWaveId, Vector4.zero);
            
            if (_fallVolume)
                _fallVolume.weight = 0f;
            if (_flashVolume)
                _flashVolume.weight = 0f;
        }

        private void OnDestroy()
        {
            foreach (UnityEngine.Object owned in _owned)
            {
                if (owned)
                    Destroy(owned);
            }
        }

        private void Update()
        {
            if(!lift)
                return;
            // Keeps the velocity division finite when deltaTime is 0, for example with timeScale
            // 0.
            float deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
            float progress = lift.Lift;
            float height = progress * lift.Height;
            bool active = progress > 0.0001f;

            // This runs before the velocity is computed, while _moving is still false, so the
            // first active frame gets a raw velocity of 0 instead of a jump from a stale
            // _previousHeight.
            if (active && !_moving)
                OnHoistStart();

            //Geschwindigkeit aus der Hoehenaenderung, geglaettet, weil sie sonst zu rauschig ist.
            //Steht der Lift, ist sie 0.
            float rawVelocity = _moving ? (height - _previousHeight) / deltaTime : 0f;
            // Exponential smoothing with a time constant of 0.15 s. At 60 fps, 1 - exp(-0.0167 /
            // 0.15) is about 0.105, so the velocity moves about a tenth of the way toward the raw
            // value each frame, independent of frame rate.
            _velocity = active ? Mathf.Lerp(_velocity, rawVelocity, 1f - Mathf.Exp(-deltaTime / 0.15f)) : 0f;
            
            _previousHeight = height;
            _moving = active;

            if (active)
            {
                // _atTop latches, so the stop jolt fires once per ride. It is cleared only by
                // OnHoistStart or OnImpact.
                if (!_atTop && progress >= 0.999f)
                {
                    _atTop = true;
                    Shake(stopJolt, 0.45f);
                }

                // Falling only counts once the top has been reached. Any drop below 0.999 after
                // that is the fall, not the ascent.
                _falling = _atTop && progress < 0.999f;
                EmitWind(_velocity, deltaTime);
                Rumble(_velocity);
                ApplyAltitude(progress);
            }
            else
            {
                _falling = false;
            }
            
            
            UpdateFallScreen(progress);
            UpdateImpact();
        }

        #endregion

        #region Methods

        private void OnHoistStart()
        {
            _atTop = false;
            _falling = false;
            _velocity = 0f;
            Shake(startJolt, 0.6f);
            CaptureFog();
        }

        private void OnImpact()
        {
            _impactTime = Time.time;
            // With _moving false, the next active frame runs OnHoistStart again and recaptures the
            // fog, because RestoreFog cleared the capture.
            _moving = false;
            _atTop = false;
            _falling = false;
            _previousHeight = 0f;
            _velocity = 0f;
            RestoreFog();
            ApplyLavaLights(0f);
            
            if (_fallVolume)
                _fallVolume.weight = 0f;
            
            EmitDust();
            EmitSplash();
        }

        /// <summary>
        /// Fahrtwind: lange Funken und Asche um den beobachteten Hellmet, nach unten wenn der
        /// Lift steigt, nach oben im Fall.
        /// </summary>
        private void EmitWind(float velocity, float dt)
        {
            float speed = Mathf.Abs(velocity);

            if (speed < 1f)
                return;

            // The Max guards against a zero or negative fullSpeed.
            float intensity = Mathf.Clamp01(speed / Mathf.Max(fullSpeed, 1f));
            // Rising lift means the wind streams downward past the player, and falling means
            // upward.
            float direction = velocity > 0f ? -1f : 1f;

            //Lebensdauer etwa so lang, wie ein Teilchen fuer die Hoehe der Box braucht, begrenzt.
            float lifetime = Mathf.Clamp(windBox.y / speed, 0.12f, 3f);
            Vector3 focus = WindFocus();
            
            // Fractional budgets carry over between frames. At 1400/s, half intensity and 1/60 s,
            // that adds about 11.7: 11 particles now, 0.7 kept.
            _streakBudget += streaksPerSecond * intensity * dt;
            _ashBudget += ashPerSecond * intensity * dt;

            var parameters = new ParticleSystem.EmitParams();
            //Einzeln ausgeben, damit jedes Teilchen eigene Werte bekommt.
            while (_streakBudget >= 1f)
            {
                _streakBudget -= 1f;
                parameters.position = WindSpawn(focus, direction);
                parameters.velocity = new Vector3(Range(-1.5f, 1.5f), direction * speed * Range(0.85f, 1.1f), Range(-1.5f, 1.5f));
                parameters.startLifetime = lifetime * Range(0.8f, 1.2f);
                parameters.startSize = Range(0.18f, 0.4f);
                parameters.startColor = Color.Lerp(new Color(1f, 0.55f, 0.2f), new Color(1f, 0.85f, 0.5f), Range(0f, 1f));
                if (_streaks)
                    _streaks.Emit(parameters, 1);
            }

            while (_ashBudget >= 1f)
            {
                _ashBudget -= 1f;
                parameters.position = WindSpawn(focus, direction);
                parameters.velocity = new Vector3(Range(-2f, 2f), direction * speed * Range(0.45f, 0.75f), Range(-2f, 2f));
                parameters.startLifetime = lifetime * 1.6f;
                parameters.startSize = Range(0.25f, 0.6f);
                parameters.startColor = new Color(0.35f, 0.3f, 0.28f, Range(0.5f, 0.9f));
                if (_ash)
                    _ash.Emit(parameters, 1);
            }
        }

        /// <summary>
        /// Woraufhin der Wind zieht: der beobachtete Hellmet, ersatzweise die Arenamitte -- und
        /// ein Stueck darueber in jedem Fall.
        /// </summary>
        private Vector3 WindFocus()
        {
            CameraManager manager = CameraManager.Instance;

            // Falls back to the arena centre when no camera manager or observed player exists.
            Vector3 focus = manager && manager.TryGetObservedPosition(out Vector3 observed) ? observed : center;
            // With windBox.y 40 the box centre sits 40 * 0.5 - 12 = 8 m above the focus.
            return focus + Vector3.up * (windBox.y * 0.5f - 12f);
        }

        private Vector3 WindSpawn(Vector3 focus, float direction)
        {
            //Am Rand der Box, von dem aus der Wind zieht, damit die Funken ganz durch den Blick laufen.
            Vector3 half = windBox * 0.5f;
            return new Vector3(
                focus.x + Range(-half.x, half.x),
                focus.y + (direction < 0f ? half.y : -half.y) * Range(0.6f, 1f),
                focus.z + Range(-half.z, half.z));
        }

        /// <summary>
        /// Rumpeln der Kamera waehrend der Fahrt: aufwaerts mit dem Tempo, im Fall staerker.
        /// </summary>
        private void Rumble(float velocity)
        {
            if (Time.time < _nextRumble)
                return;

            float speed = Mathf.Abs(velocity);

            if (speed < 3f)
                return;

            // At most one rumble shake every 0.22 s.
            _nextRumble = Time.time + 0.22f;

            // Rising: scales up to full rumble at fullSpeed. Falling: 0.5x to 2x, reaching 2x only
            // at four times fullSpeed. With fullSpeed 60, a 120 m/s fall gives 0.12 * 1.25 = 0.15.
            float amplitude = velocity > 0f
                ? rumble * Mathf.Clamp01(speed / Mathf.Max(fullSpeed, 1f))
                : rumble * (0.5f + 1.5f * Mathf.Clamp01(speed / (fullSpeed * 4f)));

            Shake(amplitude, 0.3f);
        }

        #region Hoehe

        private void CaptureFog()
        {
            // Captures only once per ride, so the base stays the untouched fog and never a colour
            // already shifted by ApplyAltitude.
            if (_fogCaptured)
                return;

            _baseFog = RenderSettings.fogColor;
            _baseFogDensity = RenderSettings.fogDensity;
            _writtenFog = _baseFog;
            _fogCaptured = true;
        }

        /// <summary>
        /// Nur zuruecksetzen, solange der Nebel noch der ist, den wir geschrieben haben.
        /// </summary>
        private void RestoreFog()
        {
            if (!_fogCaptured)
                return;

            // Restores only while the fog still holds the colour written here. If something else
            // has changed it since, that value is kept, and the density is left alone too.
            if (RenderSettings.fogColor == _writtenFog)
            {
                RenderSettings.fogColor = _baseFog;
                RenderSettings.fogDensity = _baseFogDensity;
            }

            // Cleared in both cases, so the next ride captures whatever fog is current then.
            _fogCaptured = false;
        }

        /// <summary>
        /// Oben wird es kuehl: der Nebel tauscht die Farbe und wird duenner, die Lavalichter
        /// dunkeln.
        /// </summary>
        private void ApplyAltitude(float altitude)
        {
            if (_fogCaptured)
            {
                float mix = Mathf.SmoothStep(0f, 1f, altitude);
                // Fog never goes fully to highFog. At the top the mix is highFogStrength, 0.6 by
                // default.
                _writtenFog = Color.Lerp(_baseFog, highFog, highFogStrength * mix);
                RenderSettings.fogColor = _writtenFog;
                RenderSettings.fogDensity = _baseFogDensity * Mathf.Lerp(1f, highFogDensity, mix);
            }

            ApplyLavaLights(altitude);
        }

        private void ApplyLavaLights(float altitude)
        {
            // Null until Awake has run.
            if (_lavaLightColors == null)
                return;

            // The lights reach lavaLightsAtTop at full height. With 0.2, halfway up gives a
            // smoothstep of 0.5 and a factor of 0.6.
            float factor = Mathf.Lerp(1f, lavaLightsAtTop, Mathf.SmoothStep(0f, 1f, altitude));

            // Indexes _lavaLightColors in parallel, so lavaLights must keep the length it had in
            // Awake.
            for (int i = 0; i < lavaLights.Length; i++)
            {
                if (lavaLights[i])
                    lavaLights[i].color = _lavaLightColors[i] * factor;
            }
        }
        #endregion

        private void UpdateFallScreen(float altitude)
        {
            if(_fallVolume)
                _fallVolume.weight = _falling ? 1f - altitude : 0f;
        }

        /// <summary>
        /// Der Aufschlag klingt im Shader nach -- wir zaehlen im Update, kein Coroutinen-Gefummel,
        /// und schalten ihn nach der Krachzeit von selbst wieder aus.
        /// </summary>
        private void UpdateImpact()
        {
            float age = Time.time - _impactTime;

            // Past 2.3 s with the defaults, this writes zeros every frame. The initial _impactTime
            // of -100 puts the start well past this point.
            if (age > waveDuration + 0.5f)
            {
                if (_flashVolume && _flashVolume.weight > 0f)
                    _flashVolume.weight = 0f;

                Shader.SetGlobalFloat(ImpactGlowId, 0f);
                Shader.SetGlobalVector(ImpactWaveId, Vector4.zero);
                return;
            }

            float decay = 1f - Mathf.Clamp01(age / Mathf.Max(waveDuration, 0.01f));
            // Packed as radius, strength, centre x, centre z. At age 1 s: radius 70 m, and (1 - 1
            // / 1.8)^2 gives about 0.2 strength.
            Shader.SetGlobalVector(ImpactWaveId, new Vector4(waveSpeed * age, decay * decay, center.x, center.z));
            // The glow falls to 3 * e^-2.5, about 0.25, after 1 s. The flash below is down to
            // about 0.7 % by then.
            Shader.SetGlobalFloat(ImpactGlowId, crackFlare * Mathf.Exp(-age * 2.5f));

            if (_flashVolume)
                _flashVolume.weight = Mathf.Exp(-age * 5f);
        }
        
        
        /// <summary>
        /// Aufschlag, innen: Staubwolken ueber die ganze Arena, vom Boden aus langsam aufsteigend.
        /// </summary>
        private void EmitDust()
        {
            if (!_dust)
                return;

            var parameters = new ParticleSystem.EmitParams();
            // The dust spans 90 % of the arena. With 130 m that is ±58.5 m around the centre.
            Vector3 half = arenaSize * 0.45f;

            for (int i = 0; i < dustPuffs; i++)
            {
                float x = center.x + Range(-half.x, half.x);
                float z = center.z + Range(-half.z, half.z);

                //Per Strahl von oben den Boden suchen und knapp darueber ansetzen.
                if (Physics.Raycast(new Vector3(x, center.y + 60f, z), Vector3.down, out RaycastHit hit, 120f))
                {
                    parameters.position = hit.point + Vector3.up * 0.3f;
                    parameters.velocity = new Vector3(Range(-2f, 2f), Range(1.5f, 4f), Range(-2f, 2f));
                    parameters.startLifetime = Range(1.6f, 2.8f);
                    parameters.startSize = Range(3f, 6.5f);
                    parameters.startColor = new Color(0.32f, 0.24f, 0.2f, Range(0.35f, 0.6f));
                    _dust.Emit(parameters, 1);
                }
            }
        }

        /// <summary>
        /// Aufschlag, aussen: Glut spritzt an den Raendern der Arena hoch und nach aussen.
        /// </summary>
        private void EmitSplash()
        {
            if (!_sparks)
                return;

            var parameters = new ParticleSystem.EmitParams();
            // Slightly inside the dust area: ±54.6 m for 130 m.
            Vector3 half = arenaSize * 0.42f;

            for (int i = 0; i < splashSparks; i++)
            {
                //Eine zufaellige der vier Kanten, nicht die ganze Flaeche.
                int side = _random.Next(4);
                float along = Range(-1f, 1f);
                Vector3 basis;

                switch (side)
                {
                    case 0: basis = new Vector3(along * half.x, 0f, half.z); break;
                    case 1: basis = new Vector3(along * half.x, 0f, -half.z); break;
                    case 2: basis = new Vector3(half.x, 0f, along * half.z); break;
                    default: basis = new Vector3(-half.x, 0f, along * half.z); break;
                }

                // basis is horizontal and points outward from the centre, so its normalized form
                // pushes the sparks away from the arena.
                // Sparks start 4 m below the centre height and rise with 14 to 30 m/s upward
                // speed.
                parameters.position = center + basis + Vector3.down * 4f;
                parameters.velocity = new Vector3(Range(-4f, 4f), Range(14f, 30f), Range(-4f, 4f)) +
                                      basis.normalized * Range(1f, 6f);
                parameters.startLifetime = Range(1.2f, 2.4f);
                parameters.startSize = Range(0.25f, 0.6f);
                parameters.startColor =
                    Color.Lerp(new Color(1f, 0.45f, 0.1f), new Color(1f, 0.8f, 0.35f), Range(0f, 1f));
                _sparks.Emit(parameters, 1);
            }
        }
        #endregion

        #region Build
        private ParticleSystem CreateSystem(string objectName, Material material, ParticleSystemRenderMode mode,
            float gravity, int maxParticles)
        {
            if (!material)
                return null;

            var go = new GameObject(objectName);
            go.transform.SetParent(transform, false);
            var system = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first, because Unity does not allow changing duration on a
            // playing system.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 5f;
            main.startSpeed = 0f;
            main.gravityModifier = gravity;
            // World space keeps particles where they were spawned while the focus or this object
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = maxParticles;

            ParticleSystem.EmissionModule emission = system.emission;
            // Emission and shape are off. Particles appear only through the Emit calls, with the
            // position and velocity given there.
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = false;

            //Ueber die Lebensdauer ein- und wieder ausblenden
            ParticleSystem.ColorOverLifetimeModule fade = system.colorOverLifetime;
            fade.enabled = true;
            var ramp = new Gradient();
            // Alpha fades in over the first 15 % of the lifetime, holds until 70 %, then fades
            // out.
            ramp.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(1f, 0.7f),
                    new GradientAlphaKey(0f, 1f)
                });
            fade.color = ramp;

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = mode;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            //Gestreckte Teilchen nach ihrer Geschwindigkeit verlaengern.
            if (mode == ParticleSystemRenderMode.Stretch)
            {
                // Streak length adds 0.035 per m/s. At 60 m/s that is 2.1 units on top of
                // lengthScale.
                renderer.velocityScale = 0.035f;
                renderer.lengthScale = 1.5f;
            }

            system.Play();
            return system;
        }

        private Volume CreateVolume(string objectName, Action<VolumeProfile> build)
        {
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = objectName + " (Laufzeit)";
            build(profile);
            // The profile is created at runtime, so this object destroys it in OnDestroy. The
            // child GameObjects are destroyed with this object.
            _owned.Add(profile);

            // Uses this object's layer so that cameras whose volume mask includes it see the
            // volume.
            var go = new GameObject(objectName) { layer = gameObject.layer };
            go.transform.SetParent(transform, false);
            var volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 90f;
            // Starts off. Weight is driven by UpdateFallScreen and UpdateImpact.
            volume.weight = 0f;
            volume.sharedProfile = profile;
            return volume;
        }
        #endregion

        #region Util
        private void Shake(float amplitude, float duration)
        {
            // Zero amplitudes, such as a jolt set to 0 in the inspector, send no shake.
            if (amplitude > 0f && CameraManager.Instance)
                CameraManager.Instance.Shake(amplitude, duration);
        }
        /// <summary>
        /// NextDouble lies in [0, 1), so max itself is never returned.
        /// </summary>
        private float Range(float min, float max) => Mathf.Lerp(min, max, (float)_random.NextDouble());
        #endregion
    }
}
