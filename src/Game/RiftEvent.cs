/*
 * Runs a repeating rift cycle: idle until a random start time, then open, hold and close, then
 * schedule the next start. While idle, Update only checks the clock. While active, it turns the
 * elapsed time into an intensity curve and Apply pushes that value to the shader globals, fog
 * colour, screen volume, sinking background and loop volume. Begin records the fog baseline and
 * starts the sounds and the rim break, and End or OnDisable undoes it all. Awake builds the audio
 * sources and a runtime volume profile, and OnDestroy frees the profile.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Elbevo.Game
{
    /// <summary>
    /// Der Riss in der Welt: nach einer zufaelligen Wartezeit oeffnet er sich, bleibt
    /// eine Weile ganz offen und schliesst sich wieder. Seine Staerke und Drehphase
    /// gehen als globale Shaderwerte (_RiftIntensity, _RiftPhase, _RiftCenter) an die
    /// Materialien; dazu zieht er die Nebelfarbe, senkt den Hintergrund ab, laesst die
    /// Randschollen wegbrechen, legt einen Bildschirmeffekt darueber und spielt seinen
    /// Klang.
    /// </summary>
    public class RiftEvent : MonoBehaviour
    {
        /// <summary>
        /// Property ids are resolved once, so per-frame global writes skip the string lookup.
        /// </summary>
        private static readonly int RiftIntensityId = Shader.PropertyToID("_RiftIntensity");
        private static readonly int RiftPhaseId = Shader.PropertyToID("_RiftPhase");
        private static readonly int RiftCenterId = Shader.PropertyToID("_RiftCenter");

        [Header("Lage")]
        [Tooltip("Mitte der Spielflaeche (Welt x/z) -- um sie dreht sich der Strudel. Den Abstand zum Rand, Ring und Farben stellen die Materialien ein (Nebelmeer, Terrain).")]
        [SerializeField] private Vector2 center = new Vector2(47.5f, 47.5f);

        /// <summary>
        /// firstDelay, pause and holdTime all go through RandomRange, so min and max may be entered
        /// in either order.
        /// </summary>
        [Header("Fahrplan")]
        [Tooltip("Wartezeit bis zum ersten Riss nach dem Laden der Karte (Sekunden, min/max).")]
        [SerializeField] private Vector2 firstDelay = new Vector2(40f, 70f);
        [Tooltip("Pause zwischen zwei Rissen (Sekunden, min/max), gezaehlt ab dem Schliessen.")]
        [SerializeField] private Vector2 pause = new Vector2(60f, 110f);
        [Tooltip("Oeffnen (Sekunden).")]
        [SerializeField] private float openTime = 4f;
        [Tooltip("Ganz offen (Sekunden, min/max).")]
        [SerializeField] private Vector2 holdTime = new Vector2(10f, 16f);
        [Tooltip("Schliessen (Sekunden).")]
        [SerializeField] private float closeTime = 6f;

        [Header("Drehung")]
        [Tooltip("Drehung am Anfang (Bogenmass pro Sekunde bei voller Staerke). Treibt Strudel, Spiralarme, Wellen in den Bodenfugen und den Sog des Bodennebels.")]
        [SerializeField] private float spinSpeed = 0.35f;
        /// <summary>
        /// The multiplier rises linearly from 1 to spinUp until the end of the hold and stays there
        /// while closing; with 0.35 and 2.5 the rate reaches 0.875 rad/s at full intensity.
        /// </summary>
        [Tooltip("So viel schneller dreht es am Ende der offenen Phase -- der Riss kommt in Fahrt.")]
        [SerializeField] private float spinUp = 2.5f;

        [Header("Rand")]
        [Tooltip("Optional: die Randschollen, die beim Oeffnen wegbrechen und beim Schliessen zurueckkehren.")]
        [SerializeField] private RimBreakaway rim;
        [Header("Abgrund")]
        [Tooltip("Optional: sinkt waehrend des Risses ab (Nebelmeer, Felsnadeln) -- der Abgrund oeffnet sich, und die Randschollen haben Platz zum Fallen. In Ruhe unveraendert.")]
        [SerializeField] private Transform sinkingBackground;
        [Tooltip("So tief sinkt er bei voller Staerke (Meter).")]
        [SerializeField] private float sinkDepth = 25f;

        [Header("Nebel")]
        [Tooltip("Nebelfarbe, zu der hin der Nebel waehrend des Risses gezogen wird.")]
        [SerializeField] private Color fogTint = new Color(0.07f, 0.05f, 0.14f);
        /// <summary>
        /// At full intensity, 0.55 moves the fog 55 percent of the way from its baseline toward
        /// fogTint.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float fogTintStrength = 0.55f;

        [Header("Bildschirm")]
        [Tooltip("Dauer des Effekts beim Aufreissen (Sekunden): kurz hoch, dann sanft zurueck.")]
        [SerializeField] private float flashTime = 2f;
        /// <summary>
        /// The screen weight is the larger of the flash and screenHold times intensity, so with
        /// 0.25 it settles at 0.25 after the flash and then fades out with the closing.
        /// </summary>
        [Tooltip("Rest des Effekts, solange der Riss offen ist (Anteil). 0 = nur beim Aufreissen.")]
        [SerializeField, Range(0f, 1f)] private float screenHold = 0.25f;
        /// <summary>
        /// These screen values are read only once, when Awake builds the profile, so changing them
        /// during play has no effect.
        /// </summary>
        [SerializeField] private Color vignetteColor = new Color(0.3f, 0.04f, 0.55f);
        [SerializeField, Range(0f, 1f)] private float vignetteIntensity = 0.45f;
        [SerializeField, Range(0f, 1f)] private float chromaticAberration = 0.6f;
        [Tooltip("Negativ = das Bild zieht sich zur Mitte. Klein halten: die Mauszielrechnung kennt die Verzerrung nicht.")]
        [SerializeField, Range(-0.5f, 0.5f)] private float lensDistortion = -0.12f;

        [Header("Sound")]
        [Tooltip("Einmal beim Aufreissen, ueberall gleich laut (2D). Leer = stumm.")]
        [SerializeField] private AudioClip openSound;
        [Tooltip("Laeuft in Schleife, solange der Riss offen ist; die Lautstaerke folgt seiner Staerke. Ueberall gleich laut (2D) -- der Riss umschliesst die ganze Karte. Leer = stumm.")]
        [SerializeField] private AudioClip riftSound;
        [Tooltip("Mixergruppe -- 'Sounds', damit der Lautstaerkeregler im Menue greift.")]
        [SerializeField] private AudioMixerGroup output;
        /// <summary>
        /// The one-shot source keeps this volume from creation, while the loop is rescaled every
        /// frame by intensity.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float volume = 0.7f;

        /// <summary>
        /// A per-instance generator, so scheduling draws do not touch UnityEngine.Random's shared
        /// state.
        /// </summary>
        private System.Random _random;
        private AudioSource _loop;
        private AudioSource _oneShot;
        private Volume _screen;
        private VolumeProfile _screenProfile;

        /// <summary>
        /// _closing makes rim.Restore run once per rift, either when closing starts or in End.
        /// </summary>
        private bool _active;
        private bool _closing;
        /// <summary>
        /// _startTime and _hold are fixed by Begin and together define every phase boundary of the
        /// current rift.
        /// </summary>
        private float _startTime;
        private float _hold;
        private float _phase;
        /// <summary>
        /// Read only while idle.
        /// </summary>
        private float _nextStart;
        /// <summary>
        /// _writtenFog holds the last colour this component wrote, so OnDisable can tell its own
        /// value from one set by something else.
        /// </summary>
        private Color _baseFog;
        private Color _writtenFog;
        /// <summary>
        /// Captured in Awake, so the background must be at rest then; every sink is an offset from
        /// this point.
        /// </summary>
        private Vector3 _backgroundRest;

        private void Awake()
        {
            // Mixing the instance id with the tick count gives several instances, and separate
            // sessions, different schedules.
            _random = new System.Random(GetInstanceID() ^ System.Environment.TickCount);

            if (sinkingBackground)
            {
                _backgroundRest = sinkingBackground.position;
            }

            if (riftSound)
            {
                // CreateAudioSource starts a looping source at volume 0, so it is silent until
                // Apply raises it.
                _loop = CreateAudioSource("Rissgeraeusch", riftSound, loop: true);
            }

            if (openSound)
            {
                _oneShot = CreateAudioSource("Aufreissen", openSound, loop: false);
            }

            // The volume is created even when no rift runs; weight 0 keeps it without effect.
            CreateScreenVolume();
        }

        private void OnEnable()
        {
            // Each enable restarts the wait for the first rift.
            _nextStart = Time.time + RandomRange(firstDelay);
            // The centre is published while idle too, so materials have it before the first rift.
            Shader.SetGlobalVector(RiftCenterId, new Vector4(center.x, center.y, 0f, 0f));
            Shader.SetGlobalFloat(RiftIntensityId, 0f);
        }

        private void OnDisable()
        {
            // Fog and sound are restored only for a running rift, while the screen, rim,
            // background and shader globals below are reset in every case.
            if (_active)
            {
                // Nicht der gemerkte Ausgangswert zurueck, sondern nur unser eigener Zug --
                // ein Uebergang der Stimmung (Wetterwende) bleibt erhalten.
                if (RenderSettings.fogColor == _writtenFog)
                {
                    RenderSettings.fogColor = _baseFog;
                }

                if (_loop)
                {
                    _loop.Stop();
                }

                _active = false;
            }

            if (_screen)
            {
                _screen.weight = 0f;
            }

            if (rim)
            {
                rim.ResetToRest();
            }

            if (sinkingBackground)
            {
                sinkingBackground.position = _backgroundRest;
            }

            // Global shader values outlive the component, so they are cleared here.
            Shader.SetGlobalFloat(RiftIntensityId, 0f);
            Shader.SetGlobalFloat(RiftPhaseId, 0f);
        }

        private void OnDestroy()
        {
            if (_screenProfile)
            {
                // A profile from ScriptableObject.CreateInstance is not destroyed with the
                // GameObject, so it is freed explicitly.
                Destroy(_screenProfile);
            }
        }

        private void Update()
        {
            if (!_active)
            {
                // The rift starts on the first frame at or after _nextStart, so it can start up to
                // one frame late.
                if (Time.time >= _nextStart)
                {
                    Begin();
                }

                return;
            }

            float elapsed = Time.time - _startTime;
            // Example: openTime 4 and _hold 12 give openEnd 16, closing runs from elapsed 16 to
            // 22, and End fires once past reaches closeTime 6.
            float openEnd = openTime + _hold;
            // Schliessen ab dem Ende von openTime und _hold -- gerechnet von der
            // geplanten Grenze, nicht vom Wert des letzten Bildes.
            float past = elapsed - openEnd;

            // End is checked before the curve, so the last frame writes the resting values instead
            // of a value just above zero.
            if (past >= closeTime)
            {
                End();
                return;
            }

            // This is the first frame of closing; _closing keeps Restore from being called again
            // on later frames.
            if (past >= 0f && !_closing)
            {
                _closing = true;
                if (rim)
                {
                    rim.Restore();
                }
            }

            // Kurve dieses Aufreissens: auf, halten, zu.
            float intensity;
            if (elapsed < openTime)
            {
                // The 0.01 floor guards against division by zero; SmoothStep eases both ends of
                // the rise.
                intensity = Mathf.SmoothStep(0f, 1f, elapsed / Mathf.Max(openTime, 0.01f));
            }
            else if (past < 0f)
            {
                intensity = 1f;
            }
            else
            {
                // Example: past 3 with closeTime 6 gives SmoothStep(1, 0, 0.5) = 0.5.
                intensity = Mathf.SmoothStep(1f, 0f, past / Mathf.Max(closeTime, 0.01f));
            }

            Apply(intensity, elapsed, Time.deltaTime);
        }

        [ContextMenu("Riss jetzt oeffnen")]
        private void OpenNow()
        {
            // This context-menu entry works only in play mode, on an enabled component, and when
            // no rift is running.
            if (Application.isPlaying && isActiveAndEnabled && !_active)
            {
                Begin();
            }
        }

        private void Begin()
        {
            _active = true;
            _closing = false;
            _startTime = Time.time;
            // A new hold length is drawn for each rift.
            _hold = RandomRange(holdTime);
            _phase = 0f;
            // The baseline is taken at each Begin. Apply blends from it every frame, so any other
            // fog change made during the rift is overwritten.
            _baseFog = RenderSettings.fogColor;
            // Nachgefuehrt, was geschrieben wird -- nur der eigene Zug gilt als Zug.
            _writtenFog = _baseFog;

            Shader.SetGlobalVector(RiftCenterId, new Vector4(center.x, center.y, 0f, 0f));

            if (_loop)
            {
                // Volume is set to zero before Play, so the loop fades in with intensity instead
                // of starting loud.
                _loop.volume = 0f;
                _loop.Play();
            }

            if (_oneShot)
            {
                _oneShot.Play();
            }

            if (rim)
            {
                // Break is paired with exactly one Restore, from Update when closing starts or
                // from End.
                rim.Break();
            }
        }

        private void Apply(float intensity, float elapsed, float deltaTime)
        {
            float span = Mathf.Max(openTime + _hold, 0.01f);
            float spin = Mathf.Lerp(1f, spinUp, Mathf.Clamp01(elapsed / span));
            // The phase is integrated instead of computed from time, so it slows to a stop as
            // intensity falls and does not jump when the spin rate changes.
            _phase += spinSpeed * spin * intensity * deltaTime;

            Shader.SetGlobalFloat(RiftIntensityId, intensity);
            Shader.SetGlobalFloat(RiftPhaseId, _phase);

            _writtenFog = Color.Lerp(_baseFog, fogTint, fogTintStrength * intensity);
            RenderSettings.fogColor = _writtenFog;

            if (_screen)
            {
                // Example: at elapsed 10 with flashTime 2, Flash returns 0 and full intensity
                // gives 0.25 times 1 = 0.25.
                _screen.weight = Mathf.Max(Flash(elapsed), screenHold * intensity);
            }

            if (sinkingBackground)
            {
                // At full intensity with sinkDepth 25, the background sits 25 m below its rest
                // position.
                sinkingBackground.position = _backgroundRest + Vector3.down * (sinkDepth * intensity);
            }

            if (_loop)
            {
                _loop.volume = volume * intensity;
            }
        }

        private void End()
        {
            _active = false;
            Shader.SetGlobalFloat(RiftIntensityId, 0f);
            Shader.SetGlobalFloat(RiftPhaseId, 0f);
            RenderSettings.fogColor = _baseFog;

            if (sinkingBackground)
            {
                sinkingBackground.position = _backgroundRest;
            }

            if (_screen)
            {
                _screen.weight = 0f;
            }

            if (_loop)
            {
                _loop.Stop();
            }

            // Covers a rift whose closing phase was never seen, for example when one frame jumps
            // past openEnd + closeTime, so the rim still comes back.
            if (rim && !_closing)
            {
                rim.Restore();
            }

            // The pause is counted from the actual end of the rift.
            _nextStart = Time.time + RandomRange(pause);
        }

        // 0 zu 1 fuer den ersten Teil, dann zurueck zu 0.
        private float Flash(float elapsed)
        {
            // Example: flashTime 2 rises over 0.25 s, stays at 1 until 0.6 s, then fades to 0 at 2
            // s. Note that holdEnd is a point in time, not a length. The 0.1 floor keeps the
            // divisions away from zero.
            float total = Mathf.Max(flashTime, 0.1f);
            float rise = total * 0.125f;
            float holdEnd = total * 0.3f;
            if (elapsed >= total)
            {
                return 0f;
            }

            if (elapsed < rise)
            {
                return Mathf.SmoothStep(0f, 1f, elapsed / rise);
            }

            if (elapsed < holdEnd)
            {
                return 1f;
            }

            // Fades over total minus holdEnd, which is 1.4 s for flashTime 2.
            return Mathf.SmoothStep(1f, 0f, (elapsed - holdEnd) / (total - holdEnd));
        }

        private void CreateScreenVolume()
        {
            // Built at runtime instead of loaded as an asset, so it exists only while this
            // component lives.
            _screenProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            _screenProfile.name = "Riss (Laufzeit)";

            Vignette vignette = _screenProfile.Add<Vignette>();
            vignette.color.Override(vignetteColor);
            vignette.intensity.Override(vignetteIntensity);

            ChromaticAberration ca = _screenProfile.Add<ChromaticAberration>();
            ca.intensity.Override(chromaticAberration);

            LensDistortion distortion = _screenProfile.Add<LensDistortion>();
            distortion.intensity.Override(lensDistortion);

            GameObject holder = new GameObject("Bildschirmeffekt");
            // Uses the same layer as this object, so cameras whose volume mask includes that layer
            // pick it up.
            holder.layer = gameObject.layer;
            holder.transform.SetParent(transform, false);
            _screen = holder.AddComponent<Volume>();
            _screen.isGlobal = true;
            // Global with priority 100, so its three overrides win over lower-priority volumes
            // while weight is above zero.
            _screen.priority = 100f;
            _screen.weight = 0f;
            // Assigning sharedProfile uses this profile directly instead of the copy that reading
            // Volume.profile would create.
            _screen.sharedProfile = _screenProfile;
        }

        private AudioSource CreateAudioSource(string objectName, AudioClip clip, bool loop)
        {
            GameObject holder = new GameObject(objectName);
            holder.transform.SetParent(transform, false);
            AudioSource source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = loop;
            source.playOnAwake = false;
            source.volume = loop ? 0f : volume;
            source.outputAudioMixerGroup = output;
            // A spatialBlend of 0 makes the source fully 2D, so it plays at the same volume
            // everywhere.
            source.spatialBlend = 0f;
            return source;
        }

        private float RandomRange(Vector2 range)
        {
            // Min and Max make the order irrelevant; for (70, 40) and a draw of 0.5 the result is
            // 55. NextDouble is below 1, so the maximum itself is never drawn.
            return Mathf.Lerp(Mathf.Min(range.x, range.y), Mathf.Max(range.x, range.y), (float)_random.NextDouble());
        }
    }
}
