/*
 * Plays a music track on one base source plus extra looping layer sources, plays pooled 3D sound
 * effects, previews tracks for the loadout while ducking the music, and writes volumes to an audio
 * mixer. Update drives the music each frame: AnalyzeMusic follows the bass energy, UpdateMood
 * reads a precomputed loudness profile, ApplyMusicVolume writes the fade-in level times the
 * preview duck, and UpdateLayers fades each layer by combat intensity and keeps it in sync with
 * the base track. _musicLevel and _musicDuck are shared by the fade-in coroutine, the preview
 * fades and Update, and only their product reaches the base source. PlayMusic resets layers,
 * preview, bass state and mood analysis before the new track fades in. Awake must build the SFX
 * pool before PlaySFX is called.
 */
using System.Collections;
using System.Collections.Generic;
using Elbevo.Game.Utils;
using UnityEngine;
using UnityEngine.Audio;

namespace Elbevo.Game
{
    /// <summary>
    /// Unity component. Its Inspector settings are declared next to the members that read them
    /// rather than in one block.
    /// </summary>
    public class AudioPlayer : MonoBehaviour
    {
        [SerializeField] private AudioSource musicSource;
        /// <summary>
        /// Awake replaces this with a pool of at least sfxSourceCount sources, cloned from the
        /// first non-null entry, or with an empty array when none is assigned.
        /// </summary>
        [SerializeField] private AudioSource[] sfxSources;

        [Header("Mixer (Settings-Menue)")]
        [SerializeField] private AudioMixer mixer;

        /// <summary>
        /// Names of exposed mixer parameters. SetMixerVolume writes decibels to them and logs a
        /// warning when the mixer does not expose one.
        /// </summary>
        private const string MasterVolumeParam = "master";
        private const string MusicVolumeParam = "music";
        private const string SoundsVolumeParam = "sounds";

        /// <summary>
        /// Slot where FindFreeSource starts searching. AcquireSource sets it to the slot after the
        /// one just used, so successive effects spread over the pool.
        /// </summary>
        private int _nextSource;

        /// <summary>
        /// Both properties report 0 or false when no music source is assigned, so callers need no
        /// null check.
        /// </summary>
        public float MusicTime => musicSource ? musicSource.time : 0;
        public bool MusicIsPlaying => musicSource && musicSource.isPlaying;
        /// <summary>
        /// Smoothed combat intensity from 0 to 1. UpdateIntensity moves it, and UpdateLayers reads
        /// it to fade each layer within its range. It is reset to 0 whenever layers start or stop.
        /// </summary>
        public float MusicIntensity { get; private set; }

        
        /// <summary>
        /// Stops any previous layers and zeroes heat, target and intensity, then starts every layer
        /// that has a clip, muted and aligned with the base track. Layers without a clip are
        /// skipped, and each started layer takes the next pooled source. This keeps _layers[i]
        /// playing on _layerSources[i].
        /// </summary>
        private void StartLayers(MusicTrack track)
        {
            StopLayers();
            _layerTrack = track;
            _heat = 0;
            _target = 0;
            MusicIntensity = 0;
            CombatIntensity.Clear(); 

            foreach (MusicLayer layer in track.Layers)
            {
                if (!layer.clip)
                {
                    continue;
                }

                AudioSource source = GetLayerSource(_layers.Count);
                source.clip = layer.clip;
                source.volume = 0; // hoerbar schaltet das Gefecht
                // Aligned to base time 0, because PlayMusic starts the base source from its
                // current position just before this call.
                source.time = ExpectedLayerTime(layer.clip, 0);
                source.Play();
                _layers.Add(layer);
            }
        }

        /// <summary>
        /// Stops and unclips every pooled source but keeps their GameObjects, so the next
        /// StartLayers reuses them.
        /// </summary>
        private void StopLayers()
        {
            foreach (AudioSource source in _layerSources)
            {
                source.Stop();
                source.clip = null;
            }
            _layers.Clear();
            _layerTrack = null;
            MusicIntensity = 0;
        }

        /// <summary>
        /// Grows the pool lazily up to the requested index. New sources copy routing and 3D
        /// settings from musicSource, so layers mix in the same group as the base track. For
        /// example, asking for index 2 with one source pooled creates Music Layer 2 and Music Layer
        /// 3.
        /// </summary>
        private AudioSource GetLayerSource(int index)
        {
            while (_layerSources.Count <= index)
            {
                GameObject go = new($"Music Layer {_layerSources.Count + 1}");
                go.transform.SetParent(transform, false);
                AudioSource source = go.AddComponent<AudioSource>();
                source.outputAudioMixerGroup = musicSource.outputAudioMixerGroup;
                source.loop = true;
                source.playOnAwake = false;
                source.priority = musicSource.priority;
                source.spatialBlend = musicSource.spatialBlend;
                source.bypassEffects = musicSource.bypassEffects;
                source.bypassListenerEffects = musicSource.bypassListenerEffects;
                source.bypassReverbZones = musicSource.bypassReverbZones;
                _layerSources.Add(source);
            }
            return _layerSources[index];
        }

        /// <summary>
        /// Intensity is updated even when no layers play, so heat keeps being drained and decaying.
        /// Layer volumes are only touched while the base music plays.
        /// </summary>
        private void UpdateLayers(float dt)
        {
            UpdateIntensity(dt);
            if (_layers.Count == 0 || !MusicIsPlaying)
            {
                return;
            }

            for (int i = 0; i < _layers.Count; i++)
            {
                AudioSource source = _layerSources[i];
                Vector2 range = _layers[i].intensityRange;
                // Linear fade across the layer's intensity range. With range (0.2, 0.6) and
                // intensity 0.4, the layer plays at half the base volume. A range with y not above
                // x acts as a hard switch at x.
                float fade = range.y > range.x
                    ? Mathf.Clamp01((MusicIntensity - range.x) / (range.y - range.x))
                    : MusicIntensity >= range.x ? 1f : 0f;
                // Multiplied by the base source's volume, so the fade-in and preview ducking apply
                // to the layers too.
                source.volume = musicSource.volume * fade;
                Resync(source);
            }
        }

        /// <summary>
        /// Gefechtshitze aus den Ereignissen dieses Frames (entfernungsgedaempft am
        /// beobachteten Hellmet). Ein Anstieg wird erst beim naechsten Schlag/Takt
        /// angenommen, ein Absinken sofort; die Intensitaet sinkt aber erst nach
        /// der Haltezeit, und immer als gemessener Abfall.
        /// </summary>
        private void UpdateIntensity(float dt)
        {
            CameraManager cam = CameraManager.Instance;
            Vector3 anchor = Vector3.zero;
            // The first argument is false when there is no camera, no observed position or no
            // music. In that case the anchor stays at zero.
            float frameHeat = CombatIntensity.Drain(
                cam && cam.TryGetObservedPosition(out anchor) && MusicIsPlaying,
                anchor, heatNearDistance, heatFarDistance);

            // Exponential decay with time constant heatDecaySeconds, plus this frame's heat. With
            // 1.5 s and no new events, heat falls to about 37 percent after 1.5 s. The 0.01 floor
            // prevents division by zero.
            _heat = _heat * Mathf.Exp(-dt / Mathf.Max(heatDecaySeconds, 0.01f)) + frameHeat;

            // Maps heat linearly to 0..1. With the default of 12, a heat of 6 gives 0.5, and any
            // heat from 12 up gives 1.
            float desired = Mathf.Clamp01(_heat / Mathf.Max(heatForFullIntensity, 0.01f));
            // A lower target is taken at once, while a higher one waits for CrossedQuantizeStep to
            // report a new beat or bar. The short-circuit means a falling target does not call
            // CrossedQuantizeStep, so it does not advance the remembered step index.
            if (desired <= _target || CrossedQuantizeStep())
            {
                _target = desired;
            }

            float now = Time.unscaledTime;
            // While the target is at or above the intensity, intensity rises by at most
            // dt/attackSeconds per frame. With attack 1 s and dt 0.016, that is 0.016 per frame.
            // The hold deadline is renewed on every such frame, including when both values are 0.
            if (_target >= MusicIntensity)
            {
                MusicIntensity = Mathf.MoveTowards(MusicIntensity, _target, dt / Mathf.Max(attackSeconds, 0.01f));
                _holdUntil = now + holdSeconds;
            }
            else if (now >= _holdUntil)
            {
                MusicIntensity = Mathf.MoveTowards(MusicIntensity, _target, dt / Mathf.Max(releaseSeconds, 0.01f));
            }
        }

        /// <summary>
        /// Returns true once for each new beat or bar index and false on later calls within the
        /// same one. Without quantizing, a track, beat data or playing music, a rise is always
        /// allowed. Example: beat 0.5 s, offset 0.1 s, time 1.32 s gives index 2. The first call in
        /// that beat returns true, later calls return false.
        /// </summary>
        private bool CrossedQuantizeStep()
        {
            MusicTrack track = _layerTrack;
            if (quantize == MusicQuantize.None || !track || !track.HasBeat || !MusicIsPlaying)
            {
                return true;
            }

            float step = quantize == MusicQuantize.Bar ? track.BarLength : track.BeatLength;
            // Times before the offset give negative indices, which the long holds without trouble.
            long index = (long)Mathf.Floor((MusicTime - track.BeatOffset) / step);
            if (index == _lastQuantizeStep)
            {
                return false;
            }
            _lastQuantizeStep = index;
            return true;
        }

        /// <summary>
        /// Rutscht eine Zusatzspur mehr als die Toleranz von der Grundspur weg, wird
        /// sie neu angesetzt; die Abweichung wird ueber den Zyklus gemessen.
        /// </summary>
        private void Resync(AudioSource source)
        {
            // Drift is measured around the loop. For an 8 s clip with the layer at 7.99 s and
            // expected 0.01 s, the raw 7.98 becomes 0.02. That is under the default 0.03 s, so
            // there is no jump at the loop point.
            float length = source.clip.length;
            float expected = ExpectedLayerTime(source.clip, musicSource.time);
            float drift = Mathf.Abs(source.time - expected);
            drift = Mathf.Min(drift, length - drift); // um den Zyklus
            if (drift > resyncToleranceSeconds)
            {
                source.time = expected;
            }
        }

        /// <summary>
        /// Lage jeder Spur im laufenden Zyklus: bei gleicher Laenge mitlaufend
        /// (im Beat ausgerichtet), bei anderer Laenge gleiche Phase relativ zum
        /// Beatraster -- dann bleibt sie im Takt, nur eben anderthalb- oder
        /// doppeltlang.
        /// </summary>
        private float ExpectedLayerTime(AudioClip clip, float baseTime)
        {
            // A clip within 0.1 s of the base length follows base time directly, clamped just
            // before its end. Any other length wraps base time minus the beat offset. For example,
            // base 10 s, offset 0.5 s and a 6 s layer give 3.5 s. Without a base clip, the direct
            // path is used.
            AudioClip baseClip = musicSource.clip;
            if (!baseClip || Mathf.Abs(clip.length - baseClip.length) < 0.1f)
            {
                return Mathf.Min(baseTime, clip.length - 0.001f);
            }

            float offset = _layerTrack ? _layerTrack.BeatOffset : 0;
            return Mathf.Repeat(baseTime - offset, clip.length);
        }

        /// <summary>
        /// Das gerade gehoerte Stueck (Loadout-Vorhoeren); null, wenn nichts zu
        /// hoeren ist.
        /// </summary>
        public MusicTrack PreviewTrack { get; private set; }

        /// <summary>
        /// Vorhoeren im Loadout: blendet die Musik aus und spielt die Base-Spur
        /// ab startTime oder PreviewStart.
        /// </summary>
        public void StartPreview(MusicTrack track, float? startTime = null)
        {
            // Tracks without a base clip are ignored. Otherwise any running preview coroutine is
            // replaced by one that fades over to this track.
            if (!track || !track.BaseClip)
            {
                return;
            }

            PreviewTrack = track;
            RestartPreviewRoutine(PreviewTo(track, startTime));
        }

        public void StopPreview()
        {
            // Returns early only when no preview is set, the preview source is silent and the
            // music is at full level. Any leftover, such as a playing source or ducked music,
            // still gets the fade back.
            if (!PreviewTrack && (!_previewSource || !_previewSource.isPlaying) && Mathf.Approximately(_musicDuck, 1f))
            {
                return; // nichts zu hoeren (auch: Menuemusik zurueck gar nicht erst anfassen)
            }

            PreviewTrack = null;
            RestartPreviewRoutine(PreviewTo(null));
        }

        /// <summary>
        /// Sofort, ohne Ausblenden: bricht das Vorhoeren ab und gibt die Musik
        /// wieder voll frei.
        /// </summary>
        private void StopPreviewImmediately()
        {
            if (_previewRoutine != null)
            {
                StopCoroutine(_previewRoutine);
            }
            _previewRoutine = null;
            PreviewTrack = null;
            _musicDuck = 1f;
            if (_previewSource)
            {
                ReleasePreviewClip(_previewSource);
            }
        }

        /// <summary>
        /// Only one preview coroutine runs at a time. A new request cancels the old one mid-fade,
        /// and the next Fade starts from whatever volume and duck it left behind.
        /// </summary>
        private void RestartPreviewRoutine(IEnumerator routine)
        {
            if (_previewRoutine != null)
            {
                StopCoroutine(_previewRoutine);
            }
            _previewRoutine = StartCoroutine(routine);
        }

        /// <summary>
        /// A null track fades the preview out, brings the music duck back to 1 and frees the clip.
        /// Otherwise it loads the base clip and fades out a different playing clip while the music
        /// stays ducked. It then starts the new clip and fades it in to the track's gain while the
        /// music is ducked to 0.
        /// </summary>
        private IEnumerator PreviewTo(MusicTrack track, float? startTime = null)
        {
            AudioSource source = GetPreviewSource();

            if (!track)
            {
                yield return Fade(source, 0, 1);
                ReleasePreviewClip(source);
                _previewRoutine = null;
                yield break;
            }

            // Erst fertig geladen spielen -- AudioSource.Play auf einem Clip,
            // der noch laedt, spielt schlicht nichts.
            AudioClip clip = track.BaseClip;
            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                // LoadAudioData only starts loading, so the loop below waits until the state
                // leaves Loading.
                clip.LoadAudioData();
            }
            while (clip.loadState == AudioDataLoadState.Loading)
            {
                yield return null;
            }
            // Laden fehlgeschlagen: nur warnen und die Musik zurueckholen.
            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                Debug.LogWarning($"[AudioPlayer] '{clip.name}' laesst sich nicht laden -- kein Probehoeren.");
                PreviewTrack = null;
                // Restores the music, because an earlier preview may have left it ducked.
                yield return Fade(source, 0, 1);
                ReleasePreviewClip(source);
                _previewRoutine = null;
                yield break;
            }

            // If the same clip is already playing, the fade-out is skipped, but the clip still
            // restarts below at the start time, with volume 0.
            if (source.isPlaying && source.clip != clip)
            {
                // Ein anderes Stueck laeuft noch: erst ausblenden.
                yield return Fade(source, 0, 0);
                ReleasePreviewClip(source);
            }

            source.clip = clip;
            source.volume = 0;
            // Nicht immer am Anfang: uebergebene Zeit oder PreviewStart.
            source.time = Mathf.Clamp(startTime ?? track.PreviewStart, 0, clip.length - 0.1f);
            source.Play();
            yield return Fade(source, Mathf.Clamp01(track.Gain), 0);
            // Clears the handle so a later stop does not try to stop a finished coroutine.
            _previewRoutine = null;
        }

        /// <summary>
        /// Moves preview volume and music duck together over previewFadeSeconds of unscaled time,
        /// so it also runs while the game is paused. With 0.6 s at 60 fps, this takes about 36
        /// frames. The loop stops one step short, so the exact targets are written afterwards.
        /// </summary>
        private IEnumerator Fade(AudioSource source, float previewTarget, float duckTarget)
        {
            float previewStart = source.volume;
            float duckStart = _musicDuck;
            float duration = Mathf.Max(previewFadeSeconds, 0.01f);

            for (float t = 0; t < duration; t += Time.unscaledDeltaTime)
            {
                float k = t / duration;
                source.volume = Mathf.Lerp(previewStart, previewTarget, k);
                _musicDuck = Mathf.Lerp(duckStart, duckTarget, k);
                ApplyMusicVolume();
                yield return null;
            }

            source.volume = previewTarget;
            _musicDuck = duckTarget;
            ApplyMusicVolume();
        }

        /// <summary>
        /// Unloading is skipped when the music plays the same clip. That is why PlayMusic assigns
        /// its clip before stopping the preview.
        /// </summary>
        private void ReleasePreviewClip(AudioSource source)
        {
            AudioClip clip = source.clip;
            source.Stop();
            source.clip = null;

            // Den Vorhoer-Clip aus dem Speicher nehmen, sofern die Musik ihn
            // nicht selbst spielt.
            if (clip && clip != musicSource.clip)
            {
                clip.UnloadAudioData();
            }
        }

        /// <summary>
        /// Eigene Quelle fuer das Vorhoeren, eingestellt wie die Musikquelle;
        /// sie wird beim ersten Bedarf angelegt.
        /// </summary>
        private AudioSource GetPreviewSource()
        {
            // Created once and then reused; it is routed and configured like musicSource so the
            // preview sounds like the real music.
            if (_previewSource)
            {
                return _previewSource;
            }

            GameObject go = new("Music Preview");
            go.transform.SetParent(transform, false);
            _previewSource = go.AddComponent<AudioSource>();
            _previewSource.outputAudioMixerGroup = musicSource.outputAudioMixerGroup;
            _previewSource.loop = true;
            _previewSource.playOnAwake = false;
            _previewSource.priority = musicSource.priority;
            _previewSource.spatialBlend = musicSource.spatialBlend;
            _previewSource.bypassEffects = musicSource.bypassEffects;
            _previewSource.bypassListenerEffects = musicSource.bypassListenerEffects;
            _previewSource.bypassReverbZones = musicSource.bypassReverbZones;
            return _previewSource;
        }

        [Header("Gefechtsmusik (Zusatzspuren)")]
        [Tooltip("Bis zu dieser Entfernung vom beobachteten Hellmet zaehlt ein Schuss oder Treffer voll.")]
        [SerializeField] private float heatNearDistance = 10f;
        [Tooltip("Ab dieser Entfernung zaehlt er gar nicht mehr.")]
        [SerializeField] private float heatFarDistance = 28f;
        [Tooltip("Wie schnell die Hitze von selbst abklingt (Zeitkonstante, Sekunden).")]
        [SerializeField] private float heatDecaySeconds = 1.5f;
        [Tooltip("Hitze fuer volle Intensitaet, in Schuss-Einheiten (CombatIntensity.Shot = 1). " +
                 "Gemessen auf Neon City (4 Bots): mitten im Gefecht 15-25, ein einzelner Schuss 1. " +
                 "Bei 12 hebt ein Einzelschuss die Spur kaum an, ein echtes Gefecht dreht sie ganz auf.")]
        [SerializeField] private float heatForFullIntensity = 12f;
        [Tooltip("Ein Anstieg wartet auf den naechsten Schlag oder Takt des laufenden Stuecks.")]
        [SerializeField] private MusicQuantize quantize = MusicQuantize.Beat;
        [Tooltip("Sekunden von 0 auf volle Intensitaet.")]
        [SerializeField] private float attackSeconds = 1f;
        [Tooltip("So lange bleibt die Intensitaet nach dem letzten Anstieg stehen.")]
        [SerializeField] private float holdSeconds = 3f;
        [Tooltip("Sekunden von voller Intensitaet zurueck auf 0.")]
        [SerializeField] private float releaseSeconds = 6f;
        [Tooltip("Ab dieser Abweichung von der Grundspur wird eine Zusatzspur neu angesetzt.")]
        [SerializeField] private float resyncToleranceSeconds = 0.03f;

        /// <summary>
        /// _layerSources only grows. _layers holds the started layers, and layer i plays on
        /// _layerSources[i].
        /// </summary>
        private readonly List<AudioSource> _layerSources = new();
        private readonly List<MusicLayer> _layers = new();
        /// <summary>
        /// Track whose layers are playing. It supplies beat data for quantizing and the beat offset
        /// for aligning layers of other lengths.
        /// </summary>
        private MusicTrack _layerTrack;
        /// <summary>
        /// _heat is unbounded. _target is heat mapped to 0..1, gated by the quantize grid.
        /// _holdUntil is an unscaled time.
        /// </summary>
        private float _heat;
        private float _target;
        private float _holdUntil;
        /// <summary>
        /// Starts at long.MinValue, so the first beat index seen always counts as new.
        /// </summary>
        private long _lastQuantizeStep = long.MinValue;

        /// <summary>Raster, auf das ein Anstieg der Intensitaet wartet.</summary>
        public enum MusicQuantize
        {
            None,
            Beat,
            Bar,
        }

        [Header("Probehoeren (Loadout)")]
        [Tooltip("Sekunden fuer das Aus- und Einblenden beim Probehoeren.")]
        [SerializeField] private float previewFadeSeconds = 0.6f;

        private AudioSource _previewSource;
        private Coroutine _previewRoutine;

        // Faktor, um den die Musik beim Vorhoeren abgesenkt wird (1 = voll).
        private float _musicDuck = 1f;
        
        /// <summary>
        /// Writes the fade-in level times the preview duck. For example, a gain of 0.8 fully faded
        /// in with a duck of 0.5 gives 0.4. It is called each Update and by the fade coroutines, so
        /// a duck set without it takes effect on the next frame.
        /// </summary>
        private void ApplyMusicVolume()
        {
            if (musicSource)
            {
                musicSource.volume = _musicLevel * _musicDuck;
            }
        }

        /// <summary>
        /// _sfxStartedAt is sized after BuildSfxSources, so it matches the final pool length that
        /// AcquireSource indexes in parallel.
        /// </summary>
        private void Awake()
        {
            BuildSfxSources();
            ApplySfxFalloff();
            _sfxStartedAt = new float[sfxSources.Length];
        }

        [Tooltip("Wie viele SFX duerfen gleichzeitig an unterschiedlichen Orten laufen. " +
                 "Fehlende Quellen werden beim Start aus der ersten geklont.")]
        [SerializeField] private int sfxSourceCount = 24;

        /// <summary>
        /// Legt die SFX-Quellen an, falls der Inspector zu wenige mitbringt.
        /// </summary>
        private void BuildSfxSources()
        {
            // Null Inspector entries are dropped before the pool is counted.
            var sources = new List<AudioSource>();
            if (sfxSources != null)
            {
                foreach (AudioSource source in sfxSources)
                {
                    if (source)
                    {
                        sources.Add(source);
                    }
                }
            }

            if (sources.Count == 0)
            {
                Debug.LogWarning("[AudioPlayer] Keine SFX-Quelle zugewiesen -- Soundeffekte bleiben stumm. " +
                                 "Inspector: AudioPlayer -> 'Sfx Sources' mindestens eine AudioSource reinziehen.");
                sfxSources = System.Array.Empty<AudioSource>();
                return;
            }

            AudioSource template = sources[0];
            // Clones copy the template with all its settings and share its parent. None are
            // created when the Inspector already supplies sfxSourceCount or more, and any extra
            // sources are kept.
            while (sources.Count < sfxSourceCount)
            {
                AudioSource clone = Instantiate(template, template.transform.parent);
                clone.name = $"{template.name} ({sources.Count})";
                // Keeps clones from starting on their own, regardless of the template's setting.
                clone.playOnAwake = false;
                sources.Add(clone);
            }
            sfxSources = sources.ToArray();
        }

        /// <summary>
        /// Eigene Abfallkurve fuer alle SFX-Quellen: bis sfxFullVolumeDistance
        /// volle Lautstaerke, danach parabolisch bis stumm bei sfxAudibleDistance
        /// (f(1) = 0, f'(1) = 0).
        /// </summary>
        private void ApplySfxFalloff()
        {
            // The curve's x axis is distance divided by maxDistance. With the defaults 8 and 32,
            // flat is 0.25: volume stays 1 up to 8 units, then follows u squared as u falls from 1
            // to 0 across x 0.25..1. At 20 units (x 0.625, t 0.5), the level is 0.25.
            float maxDistance = Mathf.Max(sfxAudibleDistance, 0.1f);
            float minDistance = Mathf.Clamp(sfxFullVolumeDistance, 0, maxDistance);
            float flat = minDistance / maxDistance;
            // The floor keeps the slope finite when the full-volume distance reaches the audible
            // distance and flat becomes 1.
            float span = Mathf.Max(1f - flat, SilenceReference);

            var curve = new AnimationCurve();
            // A flat key is added only when a flat part exists. Otherwise the first segment key
            // already sits at x 0.
            if (flat > 0)
            {
                curve.AddKey(new Keyframe(0, 1f, 0f, 0f));
            }

            const int segments = 8;
            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                float u = 1f - t;
                // The derivative of u squared with respect to x is -2u/span. The first in-tangent
                // is 0 so the curve meets the flat part smoothly, and the last key's slope is 0
                // because u is 0 there.
                float slope = -2f * u / span;
                float inTangent = i == 0 ? 0 : slope;
                curve.AddKey(new Keyframe(Mathf.Lerp(flat, 1f, t), u * u, inTangent, slope));
            }

            foreach (AudioSource source in sfxSources)
            {
                if (!source)
                {
                    continue;
                }
                // Custom rolloff makes Unity use the curve between 0 and maxDistance instead of
                // its built-in falloff.
                source.rolloffMode = AudioRolloffMode.Custom;
                source.minDistance = minDistance;
                source.maxDistance = maxDistance;
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
            }
        }

        /// <summary>
        /// Re-applies the curve when Inspector values change during play. Before Awake has built
        /// the pool, the null check prevents this.
        /// </summary>
        private void OnValidate()
        {
            if (Application.isPlaying && sfxSources != null)
            {
                ApplySfxFalloff();
            }
        }

        /// <summary>
        /// Spectrum buffer, reused every frame to avoid allocations; its length is the FFT size
        /// passed to GetSpectrumData.
        /// </summary>
        private const int SpectrumSize = 512;
        private readonly float[] _spectrum = new float[SpectrumSize];
        private float _bassEnvelope;
        private float _bassReference;

        /// <summary>
        /// Fade-in level of the music, from 0 up to the track's gain. It is raised by VolumeUp and
        /// multiplied by _musicDuck.
        /// </summary>
        private float _musicLevel;

        /// <summary>
        /// UpdateLayers runs after ApplyMusicVolume, so the layers copy this frame's base volume.
        /// Unscaled time keeps the music logic running while the game is paused.
        /// </summary>
        private void Update()
        {
            AnalyzeMusic(Time.unscaledDeltaTime);
            UpdateMood(Time.unscaledDeltaTime);
            ApplyMusicVolume();
            UpdateLayers(Time.unscaledDeltaTime);
        }

        private void AnalyzeMusic(float dt)
        {
            float bass = 0;
            if (musicSource && musicSource.isPlaying)
            {
                musicSource.GetSpectrumData(_spectrum, 0, FFTWindow.BlackmanHarris);
                // At 48000 Hz, each of the 512 bins spans 46.875 Hz. The default 40..160 Hz band
                // then maps to bins 0..4, and bin 0, the DC component, is excluded by the clamp.
                float binHz = AudioSettings.outputSampleRate * 0.5f / SpectrumSize;
                int first = Mathf.Clamp(Mathf.FloorToInt(bassBandHz.x / binHz), 1, SpectrumSize - 1);
                int last = Mathf.Clamp(Mathf.CeilToInt(bassBandHz.y / binHz), first, SpectrumSize - 1);
                for (int i = first; i <= last; i++)
                {
                    bass += _spectrum[i];
                }
            }

            // One-pole envelope with separate attack and release time constants. With 0.03 s and
            // dt 0.016, the envelope closes about 41 percent of the gap this frame.
            float tau = Mathf.Max(bass > _bassEnvelope ? energyAttack : energyRelease, SilenceReference);
            _bassEnvelope += (bass - _bassEnvelope) * (1f - Mathf.Exp(-dt / tau));
            // Decaying peak over energyReferenceHold. It is never below the envelope, so the ratio
            // below stays within 0..1.
            _bassReference = Mathf.Max(_bassEnvelope, _bassReference * Mathf.Exp(-dt / Mathf.Max(energyReferenceHold, 0.001f)));

            // When no music plays, the bass sum is 0, so the envelope decays and energy falls
            // toward 0.
            MusicEnergy = _bassReference > SilenceReference ? Mathf.Clamp01(_bassEnvelope / _bassReference) : 0f;
        }

        /// <summary>
        /// Wucht der Musik von 0 bis 1 (Bass und Kickdrum; siehe <see cref="bassBandHz"/>).
        /// </summary>
        public float MusicEnergy { get; private set; }
        
        /// <summary>
        /// Expects a non-null track and an assigned musicSource. The bass state is zeroed so the
        /// new track is not measured against the old track's peaks. The base clip starts at volume
        /// 0, and VolumeUp raises it to the track's gain over about one second.
        /// </summary>
        public void PlayMusic(MusicTrack track)
        {
            // A string-based StopCoroutine only stops coroutines started by name, which matches
            // the StartCoroutine call below. Without it, an older fade-in would keep raising the
            // level.
            StopCoroutine("VolumeUp");
            
            AudioClip clip = track.BaseClip;
            // The music takes its clip before the preview is released, so a preview of this same
            // track keeps its loaded data.
            musicSource.clip = clip;

            // Ein laufendes Vorhoeren vor dem Spiel beenden.
            StopPreviewImmediately();

            _musicLevel = 0;
            musicSource.volume = 0;
            musicSource.Play();
            StartLayers(track);
            _bassEnvelope   = 0;
            _bassReference  = 0;
            StartMoodAnalysis(clip);
            StartCoroutine("VolumeUp", Mathf.Clamp01(track.Gain));
        }

        /// <summary>
        /// Linear ramp over about one second of game time (Time.deltaTime). With target 0.8, the
        /// level is 0.4 after 0.5 s. The level is then pinned exactly at target.
        /// </summary>
        private IEnumerator VolumeUp(float target)
        {
            float elapsed = 0f;

            while (elapsed < 1f)
            {
                elapsed += Time.deltaTime;
                _musicLevel = elapsed * target;
                ApplyMusicVolume();
                yield return null;
            }
            
            _musicLevel = target;
            ApplyMusicVolume();
            yield return null;
        }

        /// <summary>
        /// Without a music source this does nothing at all. Otherwise it stops the base track,
        /// layers, preview and mood analysis together.
        /// </summary>
        public void StopMusic()
        {
            if (!musicSource)
            {
                return;
            }

            musicSource.Stop();
            musicSource.clip = null;
            StopLayers();
            StopPreviewImmediately();
            StopMoodAnalysis();
        }

        public void PlaySFX(AudioClip clip, Vector3 position, float volume = 1f)
        {
            // Calls with no clip or beyond hearing range are dropped before a source is taken, so
            // they never evict a playing effect.
            if (!clip || IsOutOfEarshot(position))
            {
                return;
            }

            AudioSource source = AcquireSource(position, volume);
            if (!source)
            {
                return;
            }
            // PlayOneShot uses the pitch and volume just set by AcquireSource.
            source.PlayOneShot(clip);
        }

        public void PlaySFX(AudioResource clip, Vector3 position, float volume = 1f)
        {
            if (!clip || IsOutOfEarshot(position))
            {
                return;
            }

            AudioSource source = AcquireSource(position, volume);
            if (!source)
            {
                return;
            }
            // Assigning the resource replaces whatever the source last played.
            source.resource = clip;
            source.Play();
        }

        // Freie Quelle nehmen, reihum; ist keine frei, die am laengsten spielende abwuergen.
        private AudioSource AcquireSource(Vector3 position, float volume)
        {
            if (sfxSources.Length == 0)
            {
                return null;
            }

            int index = FindFreeSource();
            if (index < 0)
            {
                index = FindLongestRunningSource();
                sfxSources[index].Stop();
            }

            AudioSource source = sfxSources[index];
            _nextSource = (index + 1) % sfxSources.Length;
            _sfxStartedAt[index] = Time.unscaledTime;
            source.transform.position = position;
            source.pitch = 1f + Random.Range(-pitchVariation, pitchVariation);
            source.volume = volume * (1f - Random.Range(0f, volumeVariation));
            return source;
        }

        /// <summary>
        /// Jenseits der Hoerweite wird der Aufruf gar nicht angenommen: stuende die
        /// Quelle mit Volume 0, liefe die 3D-Raeumlichmachung trotzdem mit.
        /// </summary>
        private bool IsOutOfEarshot(Vector3 position)
        {
            // The listener is cached and searched for again only when it is missing or disabled.
            if (!_listener || !_listener.isActiveAndEnabled)
            {
                _listener = FindFirstObjectByType<AudioListener>();
            }
            if (!_listener)
            {
                return false; // ohne Hoerer kein Test; rolloffMode Custom haelt den Ton schon bei 0
            }
            // Compares squared distances to avoid a square root. With the default 32 units, the
            // limit is 1024.
            return (position - _listener.transform.position).sqrMagnitude >
                   sfxAudibleDistance * sfxAudibleDistance;
        }

        /// <summary>
        /// Scans every slot once, starting at _nextSource and wrapping around. With 4 sources and
        /// _nextSource 3, it checks 3, 0, 1, 2. It returns -1 when all are busy.
        /// </summary>
        private int FindFreeSource()
        {
            for (int i = 0; i < sfxSources.Length; i++)
            {
                int index = (_nextSource + i) % sfxSources.Length;
                if (!sfxSources[index].isPlaying)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Called only when every slot is busy. On ties, the lowest index wins.
        /// </summary>
        private int FindLongestRunningSource()
        {
            int oldest = 0;
            for (int i = 1; i < sfxSources.Length; i++)
            {
                if (_sfxStartedAt[i] < _sfxStartedAt[oldest])
                {
                    oldest = i;
                }
            }
            return oldest;
        }

        public void SetMasterVolume(float linear01) => SetMixerVolume(MasterVolumeParam, linear01);
        public void SetMusicVolume(float linear01)  => SetMixerVolume(MusicVolumeParam,  linear01);
        public void SetSoundsVolume(float linear01) => SetMixerVolume(SoundsVolumeParam, linear01);

        /// <summary>
        /// Converts linear volume to decibels. 1 gives 0 dB, 0.5 about -6 dB, and anything at or
        /// below 0.0001 gives -80 dB, which is also where the log formula lands.
        /// </summary>
        private void SetMixerVolume(string paramName, float linear01)
        {
            if (!mixer)
            {
                Debug.LogWarning("[AudioPlayer] Kein AudioMixer zugewiesen -- Inspector: AudioPlayer -> Feld 'Mixer' -> AudioMixer-Asset reinziehen.");
                return;
            }
            float db = linear01 <= SilenceReference ? -80f : Mathf.Log10(linear01) * 20f;
            if (!mixer.SetFloat(paramName, db))
            {
                Debug.LogWarning($"[AudioPlayer] Mixer-Parameter '{paramName}' ist nicht exponiert -- " +
                                 $"Audio Mixer Fenster -> Gruppe -> Rechtsklick auf Volume -> 'Expose ... to script', " +
                                 $"danach im Reiter oben rechts auf '{paramName}' umbenennen.");
            }
        }

        /// <summary>
        /// Shared floor, used both as a silence threshold and as a minimum time constant.
        /// </summary>
        private const float SilenceReference = 0.0001f;

        /// <summary>
        /// Akustische Stimmung des laufenden Stuecks: 0 = ruhig, 1 = fetzig,
        /// 0,5 = normal.
        /// </summary>
        public float MusicMood { get; private set; }

        /// <summary>
        /// Ob <see cref="MusicMood"/> zur laufenden Musik gehoert. Der RMS-Verlauf
        /// entsteht in einer Coroutine nach dem Ladevorgang und haengt am Stueck:
        /// vorher gibt es noch keine Stimmung.
        /// </summary>
        public bool HasMusicMood => _moodLevelDb != null && _moodPrimed && MusicIsPlaying;

        /// <summary>
        /// Half-second analysis windows. Twenty per frame means about 10 s of audio is processed
        /// each frame.
        /// </summary>
        private const float MoodWindowSeconds = 0.5f;
        private const int MoodWindowsPerFrame = 20;

        /// <summary>RMS-Verlauf des laufenden Stuecks, Pegel in dB relativ zu dessen lautestem Teil.</summary>
        private float[] _moodLevelDb;
        private Coroutine _moodAnalysis;
        /// <summary>
        /// Stays false until UpdateMood has taken its first value directly, and HasMusicMood
        /// reports false until then.
        /// </summary>
        private bool _moodPrimed;

        /// <summary>Verwirft eine laufende Analyse und startet die fuer den neuen Clip.</summary>
        private void StartMoodAnalysis(AudioClip clip)
        {
            // Stops first so an older analysis cannot publish its profile after the new clip has
            // started.
            StopMoodAnalysis();
            if (clip)
            {
                _moodAnalysis = StartCoroutine(AnalyzeMood(clip));
            }
        }

        /// <summary>
        /// Clearing the profile makes HasMusicMood false and UpdateMood idle, while MusicMood keeps
        /// its last value.
        /// </summary>
        private void StopMoodAnalysis()
        {
            if (_moodAnalysis != null)
            {
                StopCoroutine(_moodAnalysis);
            }
            _moodAnalysis = null;
            _moodLevelDb = null;
            _moodPrimed = false;
        }

        /// <summary>
        /// Liest den Grundclip einmal vollstaendig aus und berechnet je Fenster den
        /// RMS-Pegel relativ zu den lauten Teilen des Stuecks. Setzt Decompress On
        /// Load voraus.
        /// </summary>
        private IEnumerator AnalyzeMood(AudioClip clip)
        {
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad)
            {
                Debug.LogWarning($"[AudioPlayer] '{clip.name}' ist nicht auf Decompress On Load importiert -- " +
                                 "ohne Zugriff auf die Samples bleibt die Karte bei normaler Helligkeit statt mit der Musik mitzugehen.");
                yield break;
            }

            // Waits while the clip is loading or not yet loaded. Once loading fails, the check
            // below ends the analysis.
            while (clip.loadState == AudioDataLoadState.Loading || clip.loadState == AudioDataLoadState.Unloaded)
            {
                yield return null;
            }
            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                yield break;
            }

            // At 44100 Hz, a window is 22050 sample frames, so a three-minute clip gives 360
            // windows. A partial final window is dropped, and clips shorter than two windows are
            // not analysed.
            int window = Mathf.Max(1, Mathf.RoundToInt(clip.frequency * MoodWindowSeconds));
            int count = clip.samples / window;
            if (count < 2)
            {
                yield break;
            }
            var rms = new float[count];
            // GetData fills interleaved samples, so each window's RMS covers all channels.
            var buffer = new float[window * clip.channels];

            for (int i = 0; i < count; i++)
            {
                // The offset is in sample frames. On failure the profile stays null, so there is
                // no mood for this track.
                if (!clip.GetData(buffer, i * window))
                {
                    yield break;
                }
                double sum = 0;
                for (int j = 0; j < buffer.Length; j++)
                {
                    sum += buffer[j] * buffer[j];
                }
                rms[i] = Mathf.Sqrt((float)(sum / buffer.Length));

                // Die Arbeit auf mehrere Frames verteilen.
                if ((i + 1) % MoodWindowsPerFrame == 0)
                {
                    yield return null;
                }
            }

            // Den 90.-Prozent-Pegel als Stueckpegel
            // halbwegs zwischen lautester Stelle und flachgerechnetem Mittel.
            var sorted = (float[])rms.Clone();
            System.Array.Sort(sorted);
            // The 90th percentile. With 360 windows, this is sorted index 324.
            float reference = sorted[Mathf.Min(count - 1, (int)(count * 0.9f))];
            if (reference <= SilenceReference)
            {
                yield break;
            }
            float referenceDb = 20f * Mathf.Log10(reference);

            var levelDb = new float[count];
            for (int i = 0; i < count; i++)
            {
                // Silent windows are floored at 1e-6 (-120 dB) before the reference is subtracted.
                // Windows louder than the reference come out positive.
                levelDb[i] = 20f * Mathf.Log10(Mathf.Max(rms[i], 1e-6f)) - referenceDb;
            }

            // The profile is published only once it is complete, so UpdateMood never reads a
            // partial array.
            _moodLevelDb = levelDb;
            _moodPrimed = false; // beim ersten Frame kommt der Zustand direkt statt sich zu wuseln
            _moodAnalysis = null;
        }

        /// <summary>
        /// Geglaettete akustische Stimmung des laufenden Stuecks: 0 = ruhig (leise),
        /// 1 = fetzig (laut), 0.5 = normal. Der RMS-Verlauf ist stueckrelativ,
        /// die Abbildung damit unabhaengig vom Grundpegel gueltig.
        /// </summary>
        private void UpdateMood(float dt)
        {
            if (_moodLevelDb == null || !MusicIsPlaying)
            {
                return;
            }
            int last = _moodLevelDb.Length - 1;
            // Window i is centred at (i + 0.5) × 0.5 s, so subtracting 0.5 interpolates between
            // window centres. At 1.0 s, position 1.5 gives the midpoint of windows 1 and 2.
            float position = musicSource.time / MoodWindowSeconds - 0.5f;
            int i0 = Mathf.Clamp(Mathf.FloorToInt(position), 0, last);
            float level = Mathf.Lerp(_moodLevelDb[i0], _moodLevelDb[Mathf.Min(i0 + 1, last)],
                                     Mathf.Clamp01(position - i0));

            // Maps level to mood. 0 dB gives 1, -4.5 dB gives 0.5, and -9 dB or lower gives 0 with
            // the default range. Levels above the reference clamp to 1.
            float target = Mathf.Clamp01( 1f + level / Mathf.Max(moodRangeDb, 0.1f));
            if (!_moodPrimed)
            {
                MusicMood = target;
                _moodPrimed = true;
                return;
            }
            // Same one-pole smoothing as the bass envelope, with a faster rise than fall.
            float tau = Mathf.Max(target > MusicMood ? moodAttack : moodRelease, SilenceReference);
            MusicMood += (target - MusicMood) * (1f - Mathf.Exp(-dt / tau));
        }

        [Header("Musik-Analyse (Spektrum)")]
        [Tooltip("Frequenzband, dessen Energie als Wucht der Musik gilt (Hz). Bass und Kickdrum: " +
                 "darin steckt der Schlag, und Gesang oder Melodie aendern daran wenig.")]
        [SerializeField] private Vector2 bassBandHz = new(40f, 160f);
        [Tooltip("Wie schnell die Energie einem lauteren Signal folgt (Sekunden). Klein, " +
                 "damit ein Schlag sofort ankommt.")]
        [SerializeField] private float energyAttack = 0.03f;
        [Tooltip("Wie schnell sie danach wieder abfaellt (Sekunden). Laenger als der Anstieg, " +
                 "sonst zappelt der Wert mit jeder einzelnen Schwingung.")]
        [SerializeField] private float energyRelease = 0.25f;
        [Tooltip("Wie lange der lauteste Stand der letzten Zeit als Massstab gilt (Sekunden). " +
                 "Kurz: jede leise Stelle regelt sich schnell wieder auf volle Staerke hoch. " +
                 "Lang: eine ruhige Bridge bleibt sichtbar ruhiger als der Refrain davor.")]
        [SerializeField] private float energyReferenceHold = 20f;
        
        [Header("Raeumlicher Abfall (SFX)")]
        [Tooltip("Bis zu dieser Entfernung vom beobachteten Hellmet volle Lautstaerke.")]
        [SerializeField] private float sfxFullVolumeDistance = 8f;
        [Tooltip("Ab dieser Entfernung ist ein Sound stumm. Die Spielkamera zeigt zu Fuss " +
                 "etwa 15-20 Einheiten um den Hellmet -- was dort passiert, ist noch leise zu hoeren.")]
        [SerializeField] private float sfxAudibleDistance = 32f;

        [Header("Variation (SFX)")]
        [Tooltip("Tonhoehe zufaellig um bis zu diesen Anteil hoeher oder tiefer (0.06 = +-6 %).")]
        [SerializeField] private float pitchVariation = 0.06f;
        [Tooltip("Lautstaerke zufaellig um bis zu diesen Anteil leiser (0.15 = 85-100 %).")]
        [SerializeField] private float volumeVariation = 0.15f;

        [Header("Musik-Stimmung (ruhig / fetzig)")]
        [Tooltip("Wie weit (dB) eine Passage unter den lauten Teilen des Stuecks liegen muss, " +
                 "um als ganz ruhig zu gelten. Kleiner = schon leichte Zuruecknahmen wirken ruhig.")]
        [SerializeField] private float moodRangeDb = 9f;
        [Tooltip("Wie schnell die Stimmung einer lauter werdenden Passage folgt (Sekunden). " +
                 "Kurz, damit ein Drop sofort ankommt.")]
        [SerializeField] private float moodAttack = 0.3f;
        [Tooltip("Wie schnell sie in eine ruhige Passage zuruecksinkt (Sekunden). Laenger, " +
                 "damit eine kurze Pause im Beat die Karte nicht gleich abdunkelt.")]
        [SerializeField] private float moodRelease = 1.5f;

        /// <summary>
        /// Unscaled start time for each SFX slot, parallel to sfxSources, and read by
        /// FindLongestRunningSource.
        /// </summary>
        private float[] _sfxStartedAt;
        /// <summary>
        /// Cached listener used by IsOutOfEarshot.
        /// </summary>
        private AudioListener _listener;
    }
}
