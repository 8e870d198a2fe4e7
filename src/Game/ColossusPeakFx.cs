/*
 * Drives two ambient effects every frame: a box of slowly rising gold dust that follows the
 * observed position reported by CameraManager, or a fixed center without one, and distant
 * lightning in the cloud layer. At random intervals BeginStrike picks a spot on a ring around
 * arenaCenter, publishes it as a shader global, places a point light under the clouds and lays out
 * new bolt lines. Between strikes UpdateLightning evaluates Flicker from the time since the last
 * strike and feeds that one value to the global flash float, the light's intensity and the bolts'
 * color. The light and the bolt lines are created on the first strike and reused afterwards, and
 * OnDisable zeroes both globals.
 */
using Elbevo.Game.Utils;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Goldstaub und ferne Blitze im Wolkenmeer. Kletternde Flocken in einer Box um den beobachteten
    /// Hellmet; in der Wolkendecke zucken Kriechblitze, darunter leuchtet ein Punktlicht auf, und die
    /// Blitzstelle geht als Shader-Global an die Wolken.
    /// </summary>
    public class ColossusPeakFx : MonoBehaviour
    {
        [Header("Goldstaub")]
        [SerializeField] private Material dustMaterial;

        [Tooltip("Groesse der Box um den beobachteten Hellmet (Meter).")]
        [SerializeField] private Vector3 dustBox = new(48f, 16f, 48f);
        [Tooltip("Flocken pro Sekunde in der ganzen Box.")]
        [SerializeField] private float dustRate = 240f;
        [SerializeField] private Color dustColorA = new(1, 0.78f, 0.38f, 0.9f);
        [SerializeField] private Color dustColorB = new(1, 0.92f, 0.62f, 0.7f);

        [Tooltip("Ohne beobachteten Hellmet (Vorschau, Menue) steht die Box hier.")]
        [SerializeField] private Vector3 arenaCenter = new(39.5f, 0f, 39.5f);

        [Header("Wetterleuchten im Wolkenmeer")]
        [Tooltip("Abstand der Blitzstelle von der Kartenmitte (Meter).")]
        [SerializeField] private Vector2 spotDistance = new(110f, 420f);
        [Tooltip("Radius der aufleuchtenden Wolkenstelle (Meter).")]
        [SerializeField] private Vector2 spotRadius = new(55f, 110f);

        [Tooltip("Pause zwischen zwei Blitzen (Sekunden, zufaellig dazwischen).")]
        [SerializeField] private Vector2 lightningPause = new(4f, 11f);

        [Tooltip("Hoehe der Wolkendecke (Welt-Y) -- dort zuckt der Kriechblitz, darunter sitzt das Licht.")]
        [SerializeField] private float cloudHeight = -52f;

        [SerializeField] private Color lightColor = new(1f, 0.7f, 0.3f);
        [SerializeField] private float lightIntensity = 8f;
        [SerializeField] private float lightRange = 260f;
        [Tooltip("Additives Material fuer den Kriechblitz. Leer = kein Kriechblitz.")]
        [SerializeField] private Material boltMaterial;

        private static readonly int LightningFlashId = Shader.PropertyToID("_LightningFlash");
        private static readonly int LightningSpotId = Shader.PropertyToID("_LightningSpot");
        
        private readonly System.Collections.Generic.List<LineRenderer> _bolts = new();
        
        private ParticleSystem _dust;
        private Light _flashLight;
        private float _nextStrike;
        /// <summary>
        /// Starting far in the past makes Flicker return zero until the first strike.
        /// </summary>
        private float _strikeStart = -100f;
        private Vector2 _spot;
        private float _flickerSeed;

        private void Start()
        {
            _dust = CreateDust();
            // The first strike comes 2 to 5 s after start; later ones are spaced by
            // lightningPause.
            _nextStrike = Time.time + Random.Range(2f, 5f);
        }

        private void OnDisable()
        {
            // Shader globals keep their last value after this component stops updating, so they
            // are reset here to leave the clouds unlit.
            Shader.SetGlobalFloat(LightningFlashId, 0f);
            Shader.SetGlobalVector(LightningSpotId, Vector4.zero);
        }

        private void Update()
        {
            UpdateDust();
            UpdateLightning();
        }

        // -- Goldstaub --------------------------------------------------------------

        private ParticleSystem CreateDust()
        {
            if (!dustMaterial)
                return null;
            var host = new GameObject("Goldstaub");
            host.transform.SetParent(transform, false);
            var system = host.AddComponent<ParticleSystem>();
            // Stopped and cleared before setup, since duration can only be changed on a system
            // that is not playing; Play at the end starts it.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = true;
            main.prewarm = true; // erste Flocken schon fertig eingeblendet.
            main.duration = 8f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 10f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.35f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(dustColorA, dustColorB);
            main.gravityModifier = -0.004f; // Flocken klettern langsam.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // With 240 flakes per second and lifetimes of 6 to 10 s, about 1920 flakes live on
            // average and at most 2400, below the 3000 cap.
            main.maxParticles = 3000;
            var emission = system.emission;
            emission.rateOverTime = dustRate;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box size is fixed here while UpdateDust moves the host; because simulation is in
            // world space, flakes already emitted stay where they are and only new ones spawn
            // around the new focus.
            shape.scale = dustBox;
            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.35f;
            noise.frequency = 0.2f; // Schwaden statt Gleichverteilung.
            noise.scrollSpeed = 0.1f;
            var color = system.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.7f),
                    new GradientAlphaKey(0f, 1f),
                });
            color.color = gradient;
            var sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // The size curve rises and falls twice across the lifetime (0.6, 1.2, 0.7, 1.1, 0.5
            // times start size), so flakes twinkle.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.3f, 1.2f), new Keyframe(0.55f, 0.7f),
                    new Keyframe(0.8f, 1.1f), new Keyframe(1f, 0.5f)));
            var renderer = host.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = dustMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            system.Play();
            return system;
        }

        private void UpdateDust()
        {
            if (!_dust)
                return;
            // Boxmitte: der beobachtete Hellmet; ohne ihn (Vorschau, Menue) die Arenamitte.
            var focus = arenaCenter + Vector3.up * dustBox.y * 0.45f;
            if (CameraManager.Instance && CameraManager.Instance.TryGetObservedPosition(out var observed))
                focus = observed + Vector3.up * dustBox.y * 0.35f;
            _dust.transform.position = focus;
        }

        // -- Wetterleuchten ----------------------------------------------------------

        private void UpdateLightning()
        {
            var now = Time.time;
            // A strike starting here resets _strikeStart, so any flicker still running is cut off;
            // with the default pauses of 4 to 11 s the 0.9 s flicker has ended long before.
            if (now >= _nextStrike)
                BeginStrike(now);
            var t = now - _strikeStart;
            var flash = Flicker(t);
            Shader.SetGlobalFloat(LightningFlashId, flash);
            if (_flashLight)
            {
                // The light is switched off when the flash is almost gone; otherwise intensity
                // follows the flash linearly, e.g. flash 0.5 with lightIntensity 8 gives 4.
                _flashLight.enabled = flash > 0.01f;
                _flashLight.intensity = lightIntensity * flash;
            }

            foreach (var bolt in _bolts)
            {
                if (!bolt)
                    continue;
                // Bolts use a higher threshold than the light, so they vanish slightly earlier in
                // each pulse's decay.
                bolt.enabled = flash > 0.05f;
                if (!bolt.enabled)
                    continue;
                // Brightness is carried in the color, scaled up to 2.2 times lightColor at full
                // flash, with alpha held at 1.
                var c = lightColor * (2.2f * flash);
                c.a = 1f;
                bolt.startColor = c;
                bolt.endColor = c;
            }
        }

        /// <summary>
        /// Blitz-Flackern: ein paar Pulse, dann dunkel. t in Sekunden nach dem Auftakt.
        /// Deterministisch aus dem Auftakt-Seed.
        /// </summary>
        private float Flicker(float t)
        {
            // Outside the first 0.9 s after a strike the flash is zero, which also covers the time
            // before any strike.
            if (t < 0f || t > 0.9f)
                return 0f;
            var best = 0f;
            for (var i = 0; i < 4; i++)
            {
                // Pulse i starts i × (0.13 to 0.20) s after the strike, so the fourth pulse falls
                // between 0.39 and 0.60 s.
                var offset = i * (0.13f + 0.07f * Hash(_flickerSeed + i));
                // The first pulse is always full strength; later pulses get 0.35 to 1.
                var strength = i == 0 ? 1f : 0.35f + 0.65f * Hash(_flickerSeed * 3.1f + i);
                // Each of the three afterpulses is skipped when its hash is below 0.3, so a strike
                // may have anywhere from none to all three.
                if (i > 0 && Hash(_flickerSeed + i * 7.7f) < 0.3f)
                    continue; // nicht jeder Blitz hat Nachpulse.
                var dt = t - offset;
                if (dt < 0f)
                    continue;
                // The result is the strongest of the decaying pulses; exp(-14·dt) halves about
                // every 0.05 s and is near 0.06 after 0.2 s.
                best = Mathf.Max(best, strength * Mathf.Exp(-dt * 14f)); // kurz, steil.
            }

            return best;
        }

        /// <summary>
        /// Maps a float to a pseudo-random value in [0, 1); the same seed yields the same values
        /// every frame, which keeps one strike's flicker stable while it plays.
        /// </summary>
        private static float Hash(float x) => Mathf.Repeat(Mathf.Sin(x * 127.1f + 311.7f) * 43758.5453f, 1f);

        private void BeginStrike(float now)
        {
            _strikeStart = now;
            // The next strike is scheduled from this strike's start, not from the end of its
            // flicker.
            _nextStrike = now + Random.Range(lightningPause.x, lightningPause.y);
            _flickerSeed = Random.value * 100f;
            var angle = Random.Range(0f, Mathf.PI * 2f);
            var distance = Random.Range(spotDistance.x, spotDistance.y);
            var radius = Random.Range(spotRadius.x, spotRadius.y);
            // The spot lies on a circle around arenaCenter in the horizontal plane; the Vector2
            // holds world x and z.
            _spot = new Vector2(arenaCenter.x + Mathf.Cos(angle) * distance, arenaCenter.z + Mathf.Sin(angle) * distance);
            // The global packs spot x, spot z and the glow radius into one vector.
            Shader.SetGlobalVector(LightningSpotId, new Vector4(_spot.x, _spot.y, radius, 0f));
            // Lichtquelle unter der Wolkendecke, von der Blitzstelle ein Stueck zur Kartenmitte hin.
            if (!_flashLight)
            {
                var host = new GameObject("Wolkenblitz");
                host.transform.SetParent(transform, false);
                _flashLight = host.AddComponent<Light>();
                _flashLight.type = LightType.Point;
                _flashLight.shadows = LightShadows.None;
                _flashLight.color = lightColor;
                _flashLight.range = lightRange;
            }

            var toCenter = new Vector2(arenaCenter.x, arenaCenter.z) - _spot;
            // The light is pulled toward the map center by 35% of the distance, capped at 90 m: a
            // spot 200 m out gets a light 70 m closer, one 400 m out gets 90 m.
            var lightSpot = _spot + toCenter.normalized * Mathf.Min(toCenter.magnitude * 0.35f, 90f);
            // The light sits 6 m below the cloud deck so it lights the underside where the bolt
            // is.
            _flashLight.transform.position = new Vector3(lightSpot.x, cloudHeight - 6f, lightSpot.y);
            BuildBolts(radius);
        }

        /// <summary>
        /// Kriechblitze: geknickte Linien, die von der Blitzstelle aus durch die Wolkendecke kriechen.
        /// </summary>
        private void BuildBolts(float radius)
        {
            if (!boltMaterial)
                return;
            // Exactly two bolt lines are created once and then rebuilt on every strike.
            while (_bolts.Count < 2)
            {
                var host = new GameObject("Kriechblitz");
                host.transform.SetParent(transform, false);
                var line = host.AddComponent<LineRenderer>();
                line.sharedMaterial = boltMaterial;
                line.useWorldSpace = true;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.numCapVertices = 2;
                line.alignment = LineAlignment.View;
                _bolts.Add(line);
            }

            for (var i = 0; i < _bolts.Count; i++)
            {
                var bolt = _bolts[i];
                const int length = 14;
                var positions = new Vector3[length];
                var azimuth = Random.Range(0f, Mathf.PI * 2f);
                // Both bolts start at the spot just above cloud height and walk outward from
                // there.
                var end = new Vector3(_spot.x, cloudHeight + 1.5f, _spot.y);
                // Step length follows the glow radius: with radius 80 the first bolt steps 8.8 m
                // and the second 5.6 m, across 13 segments.
                var step = radius * (i == 0 ? 0.11f : 0.07f);
                for (var p = 0; p < length; p++)
                {
                    positions[p] = end;
                    // The heading turns by up to 0.9 rad per point, giving the kinked crawl; the
                    // small vertical jitter keeps the line close to the cloud deck.
                    azimuth += Random.Range(-0.9f, 0.9f);
                    end += new Vector3(Mathf.Cos(azimuth), Random.Range(-0.1f, 0.1f), Mathf.Sin(azimuth)) * step;
                }

                bolt.positionCount = length;
                bolt.SetPositions(positions);
                bolt.widthCurve = new AnimationCurve(
                    new Keyframe(0f, i == 0 ? 2.4f : 1.4f), new Keyframe(1f, 0.2f)); // Kopf breiter als Schweif.
            }
        }
    }
}
