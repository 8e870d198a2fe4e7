/*
 * Makes the map music visible across the arena. A beat pulse raises URP Bloom and Vignette
 * intensity and is published through global shader properties, and a mood value reshapes
 * directional lights, other scene lights and ambient lighting. Begin copies the theme settings,
 * records base values of lights, post-processing and RenderSettings ambient, then marks the
 * component running. Each frame Update calls UpdatePulse and UpdateMood. End runs from OnDisable
 * and at the start of Begin; it writes the recorded values back, zeroes the shader globals and
 * resets the static Pulse and LightBoost, which MusicPulse reads.
 */
using System.Collections.Generic;
using Elbevo.Services.Interfaces;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Elbevo.Game
{
    /// <summary>
    /// Macht die Arena zur laufenden Kartenmusik sichtbar: ein Puls im Takt auf
    /// Bloom, Vignette und globalen Shader-Groessen, dazu eine Stimmungsanpassung
    /// von Sonne, lokalen Lichtern und Umgebungslicht.
    ///
    /// Die Schalter liegen am Thema der Karte (MapTheme).
    /// </summary>
    public class MusicReactiveVisuals : MonoBehaviour
    {
        /// <summary>
        /// _moodWeight moves by 1/MoodFadeTime per second of unscaled time, so a full fade in or
        /// out takes one second.
        /// </summary>
        private const float MoodFadeTime = 1f;

        private IAudioManager _audioManager;

        /// <summary>
        /// 0 when the theme has the pulse switched off or the track has no beat. In that case
        /// UpdatePulse does nothing and no post-processing is collected.
        /// </summary>
        private float _bpm;
        private float _beatOffset;
        private float _decaySharpness;
        private float _energyInfluence;
        private float _bloomBoost;
        private float _vignetteBoost;
        private float _calmSunFactor;
        private float _calmAmbientFactor;
        private float _loudLightBoost;
        /// <summary>
        /// Last mood read from the audio manager. It is kept after the mood disappears, so the
        /// fade-out starts from that value.
        /// </summary>
        private float _mood;
        /// <summary>
        /// Blends between neutral factors at 0 and the full mood adjustment at 1.
        /// </summary>
        private float _moodWeight;

        /// <summary>
        /// Base values recorded in Begin. End writes them back and clears the lists.
        /// </summary>
        private readonly List<(Bloom bloom, float baseValue)> _blooms = new List<(Bloom, float)>();
        private readonly List<(Vignette vignette, float baseValue)> _vignettes = new List<(Vignette, float)>();
        private readonly List<(Light light, float baseIntensity)> _sunLights = new List<(Light, float)>();
        private readonly List<(Light light, float baseIntensity)> _localLights = new List<(Light, float)>();

        /// <summary>
        /// Last factor written to RenderSettings. UpdateMood compares against it to skip changes of
        /// 0.002 or less.
        /// </summary>
        private float _appliedAmbientFactor = 1f;

        private bool _running;
        /// <summary>
        /// Smoothed copy of the clip time that drives the beat vector sent to shaders.
        /// </summary>
        private float _clock;
        private bool _clockValid;

        // Energie der letzten WaveCount Schlaege, der neueste an Index 0.
        private const int WaveCount = 4;
        private const float EnergyAttackWindow = 0.09f; // Sekunden nach dem Schlag, in denen die Energie noch steigen darf
        private readonly float[] _waveEnergy = new float[WaveCount];
        /// <summary>
        /// int.MinValue means no beat has been seen since the last reset.
        /// </summary>
        private int _lastBeatIndex = int.MinValue;

        /// <summary>
        /// Aktueller, energiegewichteter Pulswert der Kartenmusik (0 ohne Takt).
        /// </summary>
        public static float Pulse { get; private set; }

        // Globale Shader-Groessen fuer Materialien, die im Takt reagieren.
        private static readonly int MusicPulseId = Shader.PropertyToID("_MusicPulse");
        private static readonly int MusicMoodGlowId = Shader.PropertyToID("_MusicMoodGlow");
        private static readonly int MusicBeatId = Shader.PropertyToID("_MusicBeat");
        private static readonly int MusicWaveEnergyId = Shader.PropertyToID("_MusicWaveEnergy");

        /// <summary>
        /// Multiplikator, den die Arena-Lichter auf ihre Intensitaet setzen:
        /// 1 ohne Stimmung, im lauten Teil hoeher.
        /// </summary>
        public static float LightBoost { get; private set; } = 1f;

        /// <summary>
        /// Sammelt Lichter und Post-Processing der Szene und startet die Reaktion
        /// auf die laufende Kartenmusik.
        /// </summary>
        public void Begin(IAudioManager audioManager, MapTheme theme, Scene scene)
        {
            // Restores anything a previous Begin captured, so base values are never recorded from
            // already modified lights.
            End();
            _audioManager = audioManager;

            MusicTrack track = audioManager.CurrentTrack;
            // _bpm stays 0 unless the theme enables the pulse and the track has a beat.
            _bpm = theme.MusicPulse && track && track.HasBeat ? track.Bpm : 0f;
            _beatOffset = track ? track.BeatOffset : 0f;
            _decaySharpness = theme.MusicPulseDecay;
            _energyInfluence = theme.MusicEnergyInfluence;
            _bloomBoost = theme.MusicBloomBoost;
            _vignetteBoost = theme.MusicVignetteBoost;
            _calmSunFactor = theme.MoodCalmSunFactor;
            _calmAmbientFactor = theme.MoodCalmAmbientFactor;
            _loudLightBoost = theme.MoodLoudLightBoost;

            // Lichter, die MusicPulse bzw. FireFlicker selbst steuern, bleiben aussen vor.
            GameObject[] roots = scene.GetRootGameObjects();
            // Lights that MusicPulse or FireFlicker drive themselves are gathered first, so the
            // next loop can leave them out of the local lights.
            HashSet<Light> controlled = new HashSet<Light>();
            foreach (GameObject root in roots)
            {
                foreach (MusicPulse pulse in root.GetComponentsInChildren<MusicPulse>(true))
                    if (pulse.ControlledLight) controlled.Add(pulse.ControlledLight);
                foreach (FireFlicker flicker in root.GetComponentsInChildren<FireFlicker>(true))
                    if (flicker.ControlledLight) controlled.Add(flicker.ControlledLight);
            }

            foreach (GameObject root in roots)
            {
                foreach (Light light in root.GetComponentsInChildren<Light>(true))
                {
                    // Directional lights go into the sun list without checking the controlled set.
                    if (light.type == LightType.Directional)
                    {
                        _sunLights.Add((light, light.intensity));
                    }
                    else if (!controlled.Contains(light))
                    {
                        _localLights.Add((light, light.intensity));
                    }
                }

                // Lights are collected for every root, but post-processing only while the beat
                // pulse is active.
                if (_bpm <= 0f) continue;
                foreach (Volume volume in root.GetComponentsInChildren<Volume>(true))
                {
                    CollectPostProcessing(volume);
                }
            }

            // These captures are the base for every later ApplyAmbient call.
            _baseAmbientSky = RenderSettings.ambientSkyColor;
            _baseAmbientEquator = RenderSettings.ambientEquatorColor;
            _baseAmbientGround = RenderSettings.ambientGroundColor;
            _baseAmbientIntensity = RenderSettings.ambientIntensity;
            _appliedAmbientFactor = 1f;
            _ambientCaptured = true;

            // With _moodWeight 0 the sun and ambient factors start neutral, and the fade toward
            // any mood begins from there.
            _mood = 1f;
            _moodWeight = 0f;
            _running = true;
        }

        private Color _baseAmbientSky;
        private Color _baseAmbientEquator;
        private Color _baseAmbientGround;
        private float _baseAmbientIntensity;
        private bool _ambientCaptured;

        private void CollectPostProcessing(Volume volume)
        {
            // Reading profile rather than sharedProfile gives the volume its own profile instance,
            // so the intensity writes do not change the shared asset.
            if (!volume || !volume.sharedProfile) return;
            VolumeProfile profile = volume.profile;

            // Only a bloom whose intensity is overridden in the profile is collected, and only
            // when the boost is above 0.
            if (_bloomBoost > 0f
                && profile.TryGet(out Bloom bloom)
                && bloom.intensity.overrideState)
            {
                _blooms.Add((bloom, bloom.intensity.value));
            }

            if (_vignetteBoost > 0f
                && profile.TryGet(out Vignette vignette)
                && vignette.intensity.overrideState)
            {
                _vignettes.Add((vignette, vignette.intensity.value));
            }
        }

        public void End()
        {
            foreach ((Bloom bloom, float value) in _blooms)
            {
                // Null checks skip entries whose profile has been destroyed since Begin.
                if (bloom != null)
                    bloom.intensity.value = value;
            }
            foreach ((Vignette vignette, float value) in _vignettes)
            {
                if (vignette != null)
                    vignette.intensity.value = value;
            }

            RestoreLights(_sunLights);
            RestoreLights(_localLights);
            // Before any Begin the ambient base fields hold default black, so calling ApplyAmbient
            // unguarded would blacken the scene when End runs from OnDisable or from the first
            // Begin.
            if (_ambientCaptured)
            {
                ApplyAmbient(1f);
            }

            _blooms.Clear();
            _vignettes.Clear();
            _sunLights.Clear();
            _localLights.Clear();
            _ambientCaptured = false;

            Shader.SetGlobalFloat(MusicPulseId, 0f);
            Shader.SetGlobalFloat(MusicMoodGlowId, 0f);
            Shader.SetGlobalVector(MusicBeatId, Vector4.zero);
            Shader.SetGlobalVector(MusicWaveEnergyId, Vector4.zero);
            // Clearing the clock makes the next active frame snap to the clip time instead of
            // smoothing from a stale value.
            _clockValid = false;
            _lastBeatIndex = int.MinValue;
            LightBoost = 1f;
            Pulse = 0f;
            _running = false;
        }

        private static void RestoreLights(List<(Light light, float baseIntensity)> lights)
        {
            foreach ((Light light, float baseIntensity) in lights)
            {
                if (light) light.intensity = baseIntensity;
            }
        }

        private void OnDisable()
        {
            End();
        }

        private void Update()
        {
            if (!_running || _audioManager == null) return;

            UpdatePulse();
            UpdateMood();
        }

        private void UpdatePulse()
        {
            float pulse = 0f;
            Vector4 beat = Vector4.zero; // Phase im Schlag, Schlaglaenge, 1, 1
            Vector4 waveEnergy = Vector4.zero; // Energie der letzten vier Schlaege

            // When there is no beat or the music is stopped, the globals are still written below,
            // with zero values.
            if (_bpm > 0f && _audioManager.MusicIsPlaying)
            {
                // Same weighting as in MusicPulse. With influence 0.6 and energy 0.5 the factor is
                // 0.7.
                float energyFactor = Mathf.Lerp(1f - _energyInfluence, 1f, _audioManager.MusicEnergy);
                float musicTime = _audioManager.MusicTime;
                // The pulse uses the raw clip time, while the beat vector uses the smoothed clock.
                pulse = ComputeBeat(musicTime) * energyFactor;

                float beatLength = 60f / Mathf.Max(_bpm, 1f);

                // Die Clip-Zeit kommt in unregelmaessigen Spruengen. Eine eigene Uhr laeuft
                // mit der Echtzeit weiter und wird sanft nachgezogen, bei grossem Abstand
                // direkt gesetzt.
                float delta = Time.unscaledDeltaTime;
                // A gap above 0.1 s, as after a start, a seek or a loop, snaps the clock instead
                // of smoothing toward it.
                if (!_clockValid || Mathf.Abs(musicTime - _clock) > 0.1f)
                {
                    _clock = musicTime;
                    _clockValid = true;
                }
                else
                {
                    _clock += delta;
                    // The clock closes a fraction 1 - exp(-6 * delta) of the gap per frame. At 60
                    // fps that is about 9.5 percent.
                    _clock += (musicTime - _clock) * (1f - Mathf.Exp(-delta * 6f));
                }

                float displayTime = _clock - _beatOffset;
                // FloorToInt keeps beatFrac in the range from 0 to the beat length before the
                // offset as well. With displayTime -0.2 and beat length 0.5, the index is -1 and
                // the fraction is 0.3.
                int beatIndex = Mathf.FloorToInt(displayTime / beatLength);
                float beatFrac = displayTime - beatIndex * beatLength;

                beat = new Vector4(beatFrac, beatLength, 1f, 1f);

                // Bei jedem neuen Schlag rueckt die Energie eine Stelle weiter; nach einem
                // Sprung werden alle Stellen mit dem aktuellen Wert gefuellt. Kurz nach dem
                // Schlag darf der neueste Wert noch steigen.
                if (beatIndex != _lastBeatIndex)
                {
                    // Only a step of exactly one beat shifts the history. A first beat, a skipped
                    // beat or a backward jump refills all older slots with the current energy.
                    if (_lastBeatIndex != int.MinValue && beatIndex == _lastBeatIndex + 1)
                    {
                        for (int i = WaveCount - 1; i > 0; i--) _waveEnergy[i] = _waveEnergy[i - 1];
                    }
                    else
                    {
                        for (int i = 1; i < WaveCount; i++) _waveEnergy[i] = energyFactor;
                    }
                    _waveEnergy[0] = energyFactor;
                    _lastBeatIndex = beatIndex;
                }
                else if (beatFrac < EnergyAttackWindow)
                {
                    // Within 0.09 s after the beat the newest slot only rises, so it holds the
                    // loudest energy of the beat's attack.
                    _waveEnergy[0] = Mathf.Max(_waveEnergy[0], energyFactor);
                }

                waveEnergy = new Vector4(_waveEnergy[0], _waveEnergy[1], _waveEnergy[2], _waveEnergy[3]);
            }
            else
            {
                _clockValid = false;
                _lastBeatIndex = int.MinValue;
            }

            Pulse = pulse;
            Shader.SetGlobalFloat(MusicPulseId, pulse);
            Shader.SetGlobalVector(MusicBeatId, beat);
            Shader.SetGlobalVector(MusicWaveEnergyId, waveEnergy);

            foreach ((Bloom bloom, float baseValue) in _blooms)
            {
                // Scales the recorded base. With a boost of 1 and pulse 0.5 the bloom intensity is
                // 1.5 times its base.
                bloom.intensity.value = baseValue * (1f + _bloomBoost * pulse);
            }

            foreach ((Vignette vignette, float baseValue) in _vignettes)
            {
                // Additive and clamped, because Vignette intensity is limited to 0 to 1.
                vignette.intensity.value = Mathf.Clamp01(baseValue + _vignetteBoost * pulse);
            }
        }

        private void UpdateMood()
        {
            bool hasMood = _audioManager.HasMusicMood;
            if (hasMood) _mood = _audioManager.MusicMood;

            // Moves toward 1 while a mood exists and toward 0 without one.
            _moodWeight = Mathf.MoveTowards(_moodWeight, hasMood ? 1f : 0f,
                Time.unscaledDeltaTime / MoodFadeTime);

            // With calmSunFactor 0.6 and full weight, mood 0 gives 0.6 and mood 1 gives 1. At
            // weight 0 the factor is always 1.
            float sunFactor = Mathf.Lerp(1f, Mathf.Lerp(_calmSunFactor, 1f, _mood), _moodWeight);
            float ambientFactor = Mathf.Lerp(1f, Mathf.Lerp(_calmAmbientFactor, 1f, _mood),
                _moodWeight);

            // Grows only toward loud passages and is 0 without a mood.
            float loudGlow = _loudLightBoost * _mood * _moodWeight;
            LightBoost = 1f + loudGlow;

            Shader.SetGlobalFloat(MusicMoodGlowId, loudGlow);

            foreach ((Light light, float baseIntensity) in _sunLights)
            {
                if (light) light.intensity = baseIntensity * sunFactor;
            }
            foreach ((Light light, float baseIntensity) in _localLights)
            {
                // Local lights use the same LightBoost that MusicPulse applies to the lights it
                // drives.
                if (light) light.intensity = baseIntensity * LightBoost;
            }

            if (Mathf.Abs(ambientFactor - _appliedAmbientFactor) > 0.002f)
            {
                ApplyAmbient(ambientFactor);
            }
        }

        private void ApplyAmbient(float factor)
        {
            // Always scaled from the captured base, so factor 1 restores the original ambient
            // exactly.
            RenderSettings.ambientSkyColor = _baseAmbientSky * factor;
            RenderSettings.ambientEquatorColor = _baseAmbientEquator * factor;
            RenderSettings.ambientGroundColor = _baseAmbientGround * factor;
            RenderSettings.ambientIntensity = _baseAmbientIntensity * factor;

            _appliedAmbientFactor = factor;
        }

        /// <summary>
        /// 1 im Schlag, hinter dem Schlag exponentiell abklingend.
        /// </summary>
        private float ComputeBeat(float musicTime)
        {
            float beatLength = 60f / Mathf.Max(_bpm, 1f);
            // Same phase calculation as in MusicPulse.ComputePulse, but it always uses the track's
            // BPM and offset stored in Begin.
            float phase = (musicTime - _beatOffset) % beatLength;
            if (phase < 0f) phase += beatLength; // vor dem ersten Schlag in den Takt holen
            return Mathf.Exp(-phase * _decaySharpness);
        }
    }
}
