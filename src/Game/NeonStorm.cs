/*
 * Runs a recurring storm cycle. Update waits until _nextStart, then Begin picks a length and
 * captures the fog. Each frame an intensity envelope drives rain emission, the global _Wetness
 * value, fog color and density, and the rain loop volume; the envelope is a smooth rise over
 * rampUp and a smooth fall over rampDown, and the lower of the two wins. Above intensity 0.55
 * lightning strikes: each one sets up to three decaying flash pulses, draws a zigzag bolt and
 * schedules thunder by distance. End and OnDisable reset the shader globals, fog and effects; End
 * also schedules the next storm after a random pause.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Elbevo.Game
{
    /// <summary>
    /// Das Gewitter als Wetterereignis: nach einer zufaelligen Pause zieht ein Gewitter auf
    /// und wieder ab. Waehrend es laeuft, regnet es (Partikel um den beobachteten Hellmet,
    /// sonst um die Kartenmitte), der Boden wird nass (_Wetness), der Nebel wird dichter und
    /// in unregelmaessigen Abstaenden zucken Blitze, deren Donner je nach Entfernung
    /// verzoegert einsetzt. Partikelsystem, Blitzstrahlen, Blitzlicht, Volume und Tonquellen
    /// baut das Skript selbst; fehlt ein Material oder Clip, bleibt der jeweilige Teil aus.
    /// </summary>
    public class NeonStorm : MonoBehaviour
    {
        [Header("Fahrplan")]
        [Tooltip("Bis zum ersten Gewitter nach dem Laden der Karte (Sekunden, min/max).")]
        [SerializeField] private Vector2 firstDelay = new Vector2(60f, 120f);

        [Tooltip("Pause zwischen zwei Gewittern (Sekunden, min/max).")]
        [SerializeField] private Vector2 pause = new Vector2(150f, 270f);

        [Tooltip("Dauer eines Gewitters inklusive Auf- und Abziehen (Sekunden, min/max).")]
        [SerializeField] private Vector2 duration = new Vector2(50f, 75f);

        /// <summary>
        /// Seconds for intensity to ease from 0 to 1. Values below 0.01 are treated as 0.01 in
        /// Update, and 80% of this delays the first strike in Begin.
        /// </summary>
        [SerializeField] private float rampUp = 10f;
        /// <summary>
        /// Seconds for intensity to ease back to 0 before the storm length runs out, also floored
        /// at 0.01.
        /// </summary>
        [SerializeField] private float rampDown = 12f;

        [Header("Regen")]
        [SerializeField] private Material rainMaterial;
        [SerializeField] private Material boltMaterial;

        [Tooltip("Raum um den beobachteten Hellmet, in dem es regnet (Welt).")]
        [SerializeField] private Vector3 rainBox = new Vector3(42f, 34f, 42f);

        /// <summary>
        /// Drops per second at full intensity. Fractions carry over in _dropBudget, so low
        /// intensity still rains evenly.
        /// </summary>
        [SerializeField] private float dropsPerSecond = 2600f;
        /// <summary>
        /// Also the divisor for drop lifetime, floored at 1 in EmitRain.
        /// </summary>
        [SerializeField] private float fallSpeed = 28f;

        [Tooltip("Wind (m/s) -- der Regen faellt schraeg.")]
        [SerializeField] private Vector3 wind = new Vector3(4f, 0f, 2.5f);

        [Header("Nebel")]
        [SerializeField] private Color stormFog = new Color(0.05f, 0.05f, 0.11f);
        /// <summary>
        /// How far the fog color moves from the captured base toward stormFog at full intensity;
        /// 0.5 means halfway.
        /// </summary>
        [Range(0f, 1f)] [SerializeField] private float stormFogStrength = 0.5f;

        [Tooltip("Nebeldichte bei vollem Regen, Vielfaches der normalen.")]
        [SerializeField] private float stormFogDensity = 1.5f;

        [Header("Blitze")]
        [Tooltip("Abstand zwischen zwei Blitzen bei vollem Gewitter (Sekunden, min/max).")]
        [SerializeField] private Vector2 strikeInterval = new Vector2(3.5f, 11f);

        [Tooltip("Entfernung der Blitzstrahlen von der Kartenmitte (min/max).")]
        [SerializeField] private Vector2 boltDistance = new Vector2(140f, 320f);

        /// <summary>
        /// Fallback rain focus when no Hellmet is observed, center of the ring that bolts land on,
        /// and the point the flash light aims at.
        /// </summary>
        [SerializeField] private Vector3 center = new Vector3(44.5f, 0f, 44.5f);

        /// <summary>
        /// Read only once, when the volume profile is built in Awake; changing it later has no
        /// effect on the profile.
        /// </summary>
        [SerializeField] private float flashExposure = 0.8f;
        /// <summary>
        /// Light intensity at flash value 1; the actual intensity is flash times this.
        /// </summary>
        [SerializeField] private float flashLight = 3f;

        [Header("Sound")]
        [Tooltip("Regen in Schleife, Lautstaerke folgt dem Gewitter. Leer = stumm.")]
        [SerializeField] private AudioClip rainLoop;

        [Tooltip("Donner, einer pro Blitz zufaellig, je nach Entfernung verzoegert. Leer = stumm.")]
        [SerializeField] private AudioClip[] thunder = Array.Empty<AudioClip>();

        /// <summary>
        /// Peak rain loop volume and the one-shot scale for thunder.
        /// </summary>
        [Range(0f, 1f)] [SerializeField] private float volume = 0.8f;
        [SerializeField] private AudioMixerGroup output;

        private System.Random _random;
        private ParticleSystem _rain;
        private readonly List<LineRenderer> _bolts = new List<LineRenderer>();
        private Volume _flashVolume;
        private VolumeProfile _flashProfile;
        private Light _flashLight;
        private AudioSource _rainSource;
        private AudioSource _thunderSource;

        private bool _active;
        private float _startTime;
        private float _length;
        private float _nextStart;
        private float _nextStrike;
        /// <summary>
        /// Starts far in the past so sinceStrike is large at first: the flash evaluates to about 0
        /// and no bolt counts as fresh.
        /// </summary>
        private float _strikeTime = -100f;
        /// <summary>
        /// A negative value means no thunder is pending.
        /// </summary>
        private float _thunderAt = -1f;
        /// <summary>
        /// Offsets in seconds from the strike for the main flash and up to two follow-ups; -1 marks
        /// an unused slot.
        /// </summary>
        private readonly float[] _pulseTimes = new float[3];
        private readonly float[] _pulseStrengths = new float[3];
        /// <summary>
        /// Carries fractional drops between frames so the emitted count matches the rate over time.
        /// </summary>
        private float _dropBudget;
        /// <summary>
        /// Makes sure the base fog is captured only once per storm and restored only after a
        /// capture.
        /// </summary>
        private bool _fogCaptured;
        private Color _baseFog;
        private float _baseFogDensity;
        /// <summary>
        /// The last fog color this script wrote. RestoreFog compares against it.
        /// </summary>
        private Color _writtenFog;

        /// <summary>
        /// Property ids are resolved once. Both values are set globally, so every shader reading
        /// them is affected.
        /// </summary>
        private static readonly int WetnessId = Shader.PropertyToID("_Wetness");
        private static readonly int LightningFlashId = Shader.PropertyToID("_LightningFlash");

        private void Awake()
        {
            // Mixing the instance id with the tick count gives separate instances and separate
            // runs different sequences.
            _random = new System.Random(GetInstanceID() ^ Environment.TickCount);

            // Null when rainMaterial is missing; EmitRain then returns early.
            _rain = CreateRain();
            _flashVolume = CreateFlashVolume();

            // Audio sources exist only when there is something to play, and later code checks them
            // before use.
            if (rainLoop)
            {
                _rainSource = CreateSource("Regen", true);
                _rainSource.clip = rainLoop;
            }
            if (thunder != null && thunder.Length > 0)
                _thunderSource = CreateSource("Donner", false);

            // Two bolt renderers take turns at random. Entries are null without boltMaterial, and
            // every user checks for that.
            for (var i = 0; i < 2; i++)
                _bolts.Add(CreateBolt(i));
        }

        /// <summary>
        /// Each enable restarts the countdown to the first storm from firstDelay.
        /// </summary>
        private void OnEnable() => _nextStart = Time.time + Range(firstDelay);

        /// <summary>Szenenwechsel mitten im Gewitter: ueberall glattziehen.</summary>
        private void OnDisable()
        {
            // Same reset as End, but no pause is scheduled; OnEnable sets _nextStart instead.
            _active = false;
            Shader.SetGlobalFloat(WetnessId, 0f);
            Shader.SetGlobalFloat(LightningFlashId, 0f);
            RestoreFog();

            if (_flashVolume)
                _flashVolume.weight = 0f;
            if (_flashLight)
                _flashLight.intensity = 0f;
            if (_rainSource)
                _rainSource.Stop();
            foreach (var bolt in _bolts)
            {
                if (bolt)
                    bolt.enabled = false;
            }
        }

        private void OnDestroy()
        {
            // The runtime profile is a separate object, not part of the hierarchy, so it has to be
            // destroyed here. The flash light is created lazily in Strike.
            if (_flashProfile)
                Destroy(_flashProfile);
            if (_flashLight)
                Destroy(_flashLight.gameObject);
        }

        [ContextMenu("Gewitter jetzt")]
        private void StartNow()
        {
            // Ignored in edit mode, while disabled, or while a storm is already running.
            if (Application.isPlaying && isActiveAndEnabled && !_active)
                Begin();
        }

        private void Update()
        {
            var now = Time.time;

            if (!_active)
            {
                if (now < _nextStart)
                    return;
                // Falls through, so the storm's first frame is evaluated right away with t = 0.
                Begin();
            }

            var t = now - _startTime;
            // The storm ends once the elapsed time reaches the length chosen in Begin.
            if (t >= _length)
            {
                End();
                return;
            }

            // Example with rampUp 10, rampDown 12, length 60: at t = 5, rise is SmoothStep(0.5) =
            // 0.5 and fall is 1, so intensity is 0.5. At t = 54, fall is SmoothStep(6/12) = 0.5.
            var rise = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01(t / Mathf.Max(rampUp, 0.01f)));
            var fall = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01((_length - t) / Mathf.Max(rampDown, 0.01f)));
            var intensity = Mathf.Min(rise, fall);

            EmitRain(intensity, Time.deltaTime);
            ApplyWeather(intensity);

            // Only the strong middle of the storm produces strikes. _nextStrike comes from Begin
            // and is pushed forward by each Strike.
            if (intensity > 0.55f && now >= _nextStrike)
                Strike(now, intensity);

            // Runs every active frame, even below the threshold, so pulses decay, bolts hide and
            // pending thunder fires.
            UpdateFlash(now);
        }

        private void Begin()
        {
            _active = true;
            _startTime = Time.time;
            _length = Range(duration);
            // With rampUp 10 the first strike comes 8 to 11 s in. At t = 8, rise is already about
            // 0.9, which is above the 0.55 threshold.
            _nextStrike = _startTime + rampUp * 0.8f + Range(new Vector2(0f, 3f));
            // Must happen before ApplyWeather first writes the fog, or the storm color would be
            // captured as the base.
            CaptureFog();

            if (_rainSource)
            {
                // Starts silent; ApplyWeather raises the volume along with intensity.
                _rainSource.volume = 0f;
                _rainSource.Play();
            }
        }

        private void End()
        {
            // Drops already emitted are left alone and fade out over their lifetime.
            _active = false;
            _nextStart = Time.time + Range(pause);
            Shader.SetGlobalFloat(WetnessId, 0f);
            Shader.SetGlobalFloat(LightningFlashId, 0f);
            RestoreFog();

            if (_flashVolume)
                _flashVolume.weight = 0f;
            if (_flashLight)
                _flashLight.intensity = 0f;
            if (_rainSource)
                _rainSource.Stop();
            foreach (var bolt in _bolts)
            {
                if (bolt)
                    bolt.enabled = false;
            }
        }

        /// <summary>
        /// Regen um den beobachteten Hellmet: ein Budget sammelt die Tropfen pro Sekunde und
        /// gibt sie gleichmaessig aus; die Lebensdauer ist Boxhoehe / Fallgeschwindigkeit.
        /// </summary>
        private void EmitRain(float intensity, float dt)
        {
            if (!_rain)
                return;

            // Example: 2600 per second at intensity 0.5 over 0.016 s adds 20.8, so 20 drops are
            // emitted and 0.8 is kept.
            _dropBudget += dropsPerSecond * intensity * dt;

            // Fokus: der beobachtete Hellmet, sonst die Kartenmitte.
            var cameraManager = Utils.CameraManager.Instance;
            // The focus is re-read every frame, so the rain box follows the observed Hellmet.
            var focus = cameraManager && cameraManager.TryGetObservedPosition(out var observed)
                ? observed
                : center;

            var half = rainBox * 0.5f;
            // With the defaults, 34 / 28 ≈ 1.21 s, about the time to fall through the box height.
            var lifetime = rainBox.y / Mathf.Max(fallSpeed, 1f);
            // Drops spawn in a 6-unit band under this ceiling: 22 to 28 above the focus by
            // default.
            var ceiling = focus.y + rainBox.y - 6f;
            var emit = new ParticleSystem.EmitParams();
            while (_dropBudget >= 1f)
            {
                _dropBudget -= 1f;

                // die Windverschiebung uebers Leben versetzt den Tropfen aus der Box, bevor
                // er am Boden ankommt -- der Anfangspunkt faellt um die halbe Verschiebung in
                // die Luv-Waerts-Richtung, sodass die Schraegsicht den Raum symmetrisch
                // um den Hellmet fuellt.
                var drift = wind * lifetime * 0.5f;
                // With wind (4, 0, 2.5) and lifetime 1.21, drift is about (2.4, 0, 1.5), so the
                // drop's mid-life position lies over the box.
                emit.position = new Vector3(focus.x + Range(-half.x, half.x) - drift.x,
                    ceiling - Range(0f, 6f),
                    focus.z + Range(-half.z, half.z) - drift.z);
                // Speed varies by ±10% while the lifetime stays fixed, so drops end at slightly
                // different heights.
                emit.velocity = wind + Vector3.down * (fallSpeed * Range(0.9f, 1.1f));
                emit.startLifetime = lifetime;
                emit.startSize = Range(0.07f, 0.11f);
                // Drops come only from explicit Emit calls because CreateRain turns the emission
                // module off.
                _rain.Emit(emit, 1);
            }
        }

        private void ApplyWeather(float intensity)
        {
            Shader.SetGlobalFloat(WetnessId, intensity);

            // Fog is touched only between Begin and End, while a captured base exists.
            if (_fogCaptured)
            {
                // Example: strength 0.5 at intensity 1 lands halfway between base and stormFog,
                // and density becomes base times 1.5.
                _writtenFog = Color.Lerp(_baseFog, stormFog, stormFogStrength * intensity);
                RenderSettings.fogColor = _writtenFog;
                RenderSettings.fogDensity = _baseFogDensity
                    * Mathf.Lerp(1f, stormFogDensity, intensity);
            }

            if (_rainSource)
                _rainSource.volume = volume * intensity;
        }

        private void CaptureFog()
        {
            // Without this guard, a repeat call would take the storm-tinted fog as the new base.
            if (_fogCaptured)
                return;
            _baseFog = RenderSettings.fogColor;
            _baseFogDensity = RenderSettings.fogDensity;
            _writtenFog = _baseFog;
            _fogCaptured = true;
        }

        private void RestoreFog()
        {
            if (!_fogCaptured)
                return;

            // Nur zuruecksetzen, wenn seit dem letzten Schreiben niemand sonst die
            // Nebelfarbe geaendert hat.
            if (RenderSettings.fogColor == _writtenFog)
            {
                RenderSettings.fogColor = _baseFog;
                RenderSettings.fogDensity = _baseFogDensity;
            }
            // Cleared even when the fog was left alone, so the next Begin captures a fresh base.
            _fogCaptured = false;
        }

        private void Strike(float now, float intensity)
        {
            _strikeTime = now;
            // Example: an interval of 3.5–11 s at intensity 1 stays 3.5–11 s; at intensity 0.6 it
            // becomes about 5.8–18.3 s. The 0.3 floor is never reached, because Strike runs only
            // above 0.55.
            _nextStrike = now + Range(strikeInterval)
                / Mathf.Max(intensity, 0.3f);

            // ein Hauptblitz plus ein, zwei Nachzuender
            var pulses = 2 + _random.Next(2);
            for (var i = 0; i < _pulseTimes.Length; i++)
            {
                // With 3 pulses the times come out like 0, 0.1, 0.22: each follow-up comes
                // 0.06–0.16 s after the previous one. Slots beyond the count get -1.
                _pulseTimes[i] = i < pulses
                    ? (i == 0 ? 0f : _pulseTimes[i - 1] + Range(new Vector2(0.06f, 0.16f)))
                    : -1f;
                _pulseStrengths[i] = i == 0 ? 1f : Range(new Vector2(0.45f, 0.9f));
            }

            var angle = Range(new Vector2(0f, Mathf.PI * 2f));
            var distance = Range(boltDistance);
            // The ground point lies on a ring around center, between the boltDistance limits.
            var ground = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
            ShowBolt(ground);
            // Thunder is delayed by distance / 450 s, for example 0.71 s at 320. A new strike
            // before playback replaces the pending time.
            _thunderAt = now + distance / 450f;

            // The light is created lazily on the first strike, which is why OnDestroy checks it.
            if (!_flashLight)
                _flashLight = CreateFlashLight();
            if (_flashLight)
            {
                // The light points from the strike side toward the center and steeply downward.
                _flashLight.transform.rotation = Quaternion.LookRotation(
                    center - ground + Vector3.down * 160f);
            }
        }

        /// <summary>
        /// Ein kurzes Weiss-Aufflackern (exp-Abfall) mit ein, zwei Nachzuendern, ueberbelichtet
        /// ueber das Laufzeit-Volumen (<see cref="flashExposure"/>). Der Donner setzt nach der
        /// Distanz-gekoppelten Pause ein.
        /// </summary>
        private void UpdateFlash(float now)
        {
            var sinceStrike = now - _strikeTime;
            var flash = 0f;
            for (var i = 0; i < _pulseTimes.Length; i++)
            {
                // Skips unused slots and pulses whose start time has not arrived yet.
                if (_pulseTimes[i] < 0f || sinceStrike < _pulseTimes[i])
                    continue;
                // Each pulse decays at rate 18 per second; after 0.1 s only e^-1.8 ≈ 0.17 of it
                // remains. Overlapping pulses add up and are clamped to 1 below.
                flash += _pulseStrengths[i] * Mathf.Exp(-(sinceStrike - _pulseTimes[i]) * 18f);
            }
            flash = Mathf.Clamp01(flash);

            Shader.SetGlobalFloat(LightningFlashId, flash);

            // The volume weight fades the exposure and color filter in and out together with the
            // flash.
            if (_flashVolume)
                _flashVolume.weight = flash;
            if (_flashLight)
                _flashLight.intensity = flash * flashLight;

            foreach (var bolt in _bolts)
            {
                // Bolts are hidden 0.35 s after the strike. Outside a storm, End hides them
                // instead, because this method is not called then.
                if (bolt && bolt.enabled && sinceStrike > 0.35f)
                    bolt.enabled = false;
            }

            if (_thunderAt > 0f && now >= _thunderAt)
            {
                _thunderAt = -1f;
                if (_thunderSource && thunder.Length > 0)
                {
                    // A random clip is picked; null entries in the array are skipped.
                    var clip = thunder[_random.Next(thunder.Length)];
                    if (clip)
                        _thunderSource.PlayOneShot(clip, volume);
                }
            }
        }

        /// <summary>Zeichnet einen der Blitzstrahlen vom Himmel zum Bodenpunkt.</summary>
        private void ShowBolt(Vector3 ground)
        {
            // Null when no bolt material was set, since CreateBolt then returned null entries.
            var bolt = _bolts.Count > 0 ? _bolts[_random.Next(_bolts.Count)] : null;
            if (!bolt)
                return;

            // The bolt starts 190 units above the ground point, shifted up to 40 sideways, and
            // ends 70 units below it.
            var start = ground + new Vector3(
                Range(new Vector2(-40f, 40f)), 190f,
                Range(new Vector2(-40f, 40f)));
            var end = ground + Vector3.down * 70f;

            // Zick-Zack von oben nach unten, nach unten schmaler werdend.
            const int segments = 18;
            bolt.positionCount = segments;
            for (var i = 0; i < segments; i++)
            {
                var t = i / (float)(segments - 1);
                // The jitter shrinks from 9 at the top to 3.6 at the bottom. The first and last
                // points stay unjittered.
                var spread = (1f - t * 0.6f) * 9f;
                var p = Vector3.Lerp(start, end, t);
                if (i > 0 && i < segments - 1)
                    p += new Vector3(Range(new Vector2(-spread, spread)), 0f,
                        Range(new Vector2(-spread, spread)));
                bolt.SetPosition(i, p);
            }

            bolt.enabled = true;
        }

        // ---------------------------------------------------------------
        //  Aufbau
        // ------------------------------------------------------------

        private ParticleSystem CreateRain()
        {
            if (!rainMaterial)
                return null;

            var go = new GameObject("Regen");
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first, because Unity does not allow changing main-module
            // settings such as duration while the system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 5f;
            main.startSpeed = 0f;
            // World space keeps drops where they were emitted when the focus moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At full rate, about 2600 × 1.21 ≈ 3150 drops are alive at once, which is under this
            // cap.
            main.maxParticles = 6000;

            var emission = ps.emission;
            emission.enabled = false;

            var shape = ps.shape;
            shape.enabled = false;

            var colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    // einblenden, bleiben, am Ende ausblenden
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f),
                    new GradientAlphaKey(1f, 0.85f), new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = gradient;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws each drop as a streak along its velocity.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.05f;
            renderer.lengthScale = 2f;
            renderer.sharedMaterial = rainMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            ps.Play();
            return ps;
        }

        private Volume CreateFlashVolume()
        {
            _flashProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            _flashProfile.name = "Blitz (Laufzeit)";
            // Added with overrides off; only postExposure and colorFilter are switched on. The
            // weight of 0 keeps the volume inactive until a flash.
            var colorAdjustments = _flashProfile.Add<ColorAdjustments>(false);
            colorAdjustments.postExposure.Override(flashExposure);
            colorAdjustments.colorFilter.Override(new Color(0.85f, 0.9f, 1f));

            // The object shares the storm object's layer, so camera volume layer masks that
            // include it pick it up.
            var go = new GameObject("Blitz-Bildschirm") { layer = gameObject.layer };
            go.transform.SetParent(transform, false);
            var volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 95f;
            volume.weight = 0f;
            volume.sharedProfile = _flashProfile;
            return volume;
        }

        private Light CreateFlashLight()
        {
            var go = new GameObject("Blitzlicht");
            go.transform.SetParent(transform, false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = new Color(0.75f, 0.82f, 1f);
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            return light;
        }

        private LineRenderer CreateBolt(int index)
        {
            if (!boltMaterial)
                return null;

            var go = new GameObject("Blitzstrahl " + (index + 1));
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.sharedMaterial = boltMaterial;
            // The bolt narrows from 2.4 at the top to 0.8 at the ground end.
            line.widthCurve = new AnimationCurve(
                new Keyframe(0f, 2.4f), new Keyframe(1f, 0.8f));
            line.startColor = new Color(0.9f, 0.95f, 1f);
            line.endColor = new Color(0.7f, 0.8f, 1f);
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }

        private AudioSource CreateSource(string objectName, bool loop)
        {
            var go = new GameObject(objectName);
            go.transform.SetParent(transform, false);
            var source = go.AddComponent<AudioSource>();
            source.loop = loop;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.outputAudioMixerGroup = output;
            // The loop source starts silent for ApplyWeather to raise. PlayOneShot multiplies its
            // scale by this value, so thunder plays at volume squared, 0.64 by default.
            source.volume = loop ? 0f : volume;
            return source;
        }

        /// <summary>
        /// Accepts min and max in either order.
        /// </summary>
        private float Range(Vector2 range) => Mathf.Lerp(
            Mathf.Min(range.x, range.y), Mathf.Max(range.x, range.y),
            (float)_random.NextDouble());

        /// <summary>
        /// Uses the bounds as given; min may exceed max.
        /// </summary>
        private float Range(float min, float max) => Mathf.Lerp(min, max,
            (float)_random.NextDouble());
    }
}
