/*
 * Makes an object pulse on each beat of the playing music by scaling its transform, brightening
 * one material's emission and raising a light's intensity, all timed by the audio clip position
 * from an IAudioManager rather than by game time. Awake captures the base scale, light intensity
 * and emission colour, and Init must hand over the audio manager; until then the pulse is 0 and
 * everything stays at its base value. Each frame ComputePulse yields a value that is 1 on the beat
 * and decays exponentially, weighted by the music energy. Glow and light are also multiplied by
 * MusicReactiveVisuals.LightBoost.
 */
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Laesst ein Objekt im Musikrhythmus leuchten oder pulsieren.
    ///
    /// Haengt die Animation an der Zeit des Audio-Clips (MusicTime),
    /// nicht an der Spielzeit.
    /// </summary>
    public class MusicPulse : MonoBehaviour
    {
        [Header("Takt")]
        [Tooltip("Rueckfall: Schlaege pro Minute, falls das laufende Stueck keinen festen Takt hat. " +
                 "Sonst gilt der Takt des Stuecks (MusicTrack).")]
        [SerializeField]
        private float bpm = 120f;

        [Tooltip("Rueckfall wie bpm: Verschiebung in Sekunden, falls der erste Schlag nicht auf Musikzeit 0 liegt.")]
        [SerializeField]
        private float beatOffset;

        [Tooltip("Wie schnell der Puls nach dem Schlag wieder abklingt. Hoeher = kuerzer/knackiger, niedriger = weicher/laenger.")]
        [SerializeField]
        private float decaySharpness = 6f;

        [Tooltip("Wie stark die tatsaechliche Wucht der Musik (Bass-Energie, siehe AudioPlayer.MusicEnergy) den Puls mitbestimmt. " +
                 "0 = jeder Schlag gleich stark, wie frueher. 1 = in leisen Passagen pulst gar nichts mehr. " +
                 "Dazwischen pulst eine ruhige Bridge sichtbar schwaecher als der Refrain.")]
        [SerializeField, Range(0f, 1f)]
        private float energyInfluence = 0.6f;

        [Header("Bounce (Skalierung)")]
        [Tooltip("Zusaetzliche Skalierung im Puls-Hoehepunkt, relativ zur Ausgangsgroesse. " +
                 "0 schaltet den Bounce ab -- fuer Deko nahe der Spielflaeche, " +
                 "wo die Silhouette stabil bleiben soll.")]
        [SerializeField]
        private float scaleAmount;

        [Header("Glow (Emission)")]
        [Tooltip("Renderer, dessen Emissionsfarbe im Takt heller wird. Leer = kein Glow.")]
        [SerializeField]
        private Renderer glowRenderer;

        [Tooltip("Vervielfacher der Emissionsfarbe im Puls-Hoehepunkt. 1 = keine Aenderung.")]
        [SerializeField]
        private float glowIntensity = 2f;

        [Tooltip("Materialindex am Renderer, falls mehrere Materialien sitzen.")]
        [SerializeField]
        private int glowMaterialIndex;

        [Header("Licht")]
        [Tooltip("Licht, dessen Intensitaet im Takt steigt. Leer = kein Lichtpuls.")]
        [SerializeField]
        private Light pulseLight;

        [Tooltip("Vervielfacher der Lichtintensitaet im Puls-Hoehepunkt.")]
        [SerializeField]
        private float lightIntensity = 1.5f;

        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        private IAudioManager _audioManager;
        private MaterialPropertyBlock _propertyBlock;
        private Color _baseEmission;
        private float _baseLightIntensity;
        /// <summary>
        /// Captured once in Awake, so while scaleAmount is above 0, scale changes made later by
        /// other code are overwritten every frame.
        /// </summary>
        private Vector3 _baseScale;

        private void Awake()
        {
            _baseScale = transform.localScale;

            if (pulseLight)
                _baseLightIntensity = pulseLight.intensity;

            // PropertyBlock statt einer eigenen Materialinstanz: das geteilte Material
            // bleibt unangetastet.
            if (glowRenderer)
            {
                int count = glowRenderer.sharedMaterials.Length;
                // An invalid index turns the glow off for the life of the object by clearing
                // glowRenderer, so Update skips the glow branch.
                if (glowMaterialIndex < 0 || glowMaterialIndex >= count)
                {
                    Debug.LogWarning($"[MusicPulse] '{name}': glowMaterialIndex {glowMaterialIndex} liegt " +
                                     $"ausserhalb der {count} Materialien von '{glowRenderer.name}' -- " +
                                     "der Glow bleibt aus. Index im Inspector korrigieren.", this);
                    glowRenderer = null;
                }
                else
                {
                    _propertyBlock = new MaterialPropertyBlock();
                    // Read once from the shared material. Later changes to that material's
                    // emission are not picked up.
                    _baseEmission = glowRenderer.sharedMaterials[glowMaterialIndex].GetColor(EmissionColorId);
                }
            }
        }

        public void Init(IAudioManager audioManager)
        {
            _audioManager = audioManager;
        }

        /// <summary>
        /// Das von diesem Objekt gesteuerte Licht. MusicReactiveVisuals
        /// laesst es in Ruhe, sonst richteten zwei Systeme es gegeneinander aus.
        /// </summary>
        public Light ControlledLight => pulseLight;

        private void Update()
        {
            // Without an audio manager the pulse is 0.
            float pulse = _audioManager != null ? ComputePulse(_audioManager.MusicTime) : 0f;

            if (_audioManager != null)
            {
                // With energyInfluence 0.6 the factor runs from 0.4 at energy 0 to 1 at energy 1.
                // At energy 0.5 it is 0.7.
                pulse *= Mathf.Lerp(1f - energyInfluence, 1f, _audioManager.MusicEnergy);
            }

            if (scaleAmount > 0f)
            {
                transform.localScale = _baseScale * (1f + scaleAmount * pulse);
            }

            float moodBoost = MusicReactiveVisuals.LightBoost;

            if (glowRenderer)
            {
                // The multiplier runs from 1 off the beat to glowIntensity on it. With
                // glowIntensity 2 and pulse 0.5 it is 1.5, then scaled by the mood boost.
                Color color = _baseEmission * (Mathf.Lerp(1f, glowIntensity, pulse) * moodBoost);
                // Reading the block first keeps any other properties already set for this material
                // index.
                glowRenderer.GetPropertyBlock(_propertyBlock, glowMaterialIndex);
                _propertyBlock.SetColor(EmissionColorId, color);
                glowRenderer.SetPropertyBlock(_propertyBlock, glowMaterialIndex);
            }

            if (pulseLight)
            {
                pulseLight.intensity = _baseLightIntensity * Mathf.Lerp(1f, lightIntensity, pulse) * moodBoost;
            }
        }

        /// <summary>
        /// 1 im Schlag, danach exponentiell abklingend.
        /// Nutzt den Takt des laufenden Stuecks, sonst die Inspector-Werte.
        /// </summary>
        private float ComputePulse(float musicTime)
        {
            MusicTrack track = _audioManager?.CurrentTrack;
            bool hasTrackBeat = track && track.HasBeat;
            // The track's beat wins over the Inspector values. At 120 BPM the beat length is 0.5
            // s.
            float beatLength = hasTrackBeat ? track.BeatLength : 60f / Mathf.Max(bpm, 1f);
            float phase = (musicTime - (hasTrackBeat ? track.BeatOffset : beatOffset)) % beatLength;
            // C# % keeps the sign of the dividend. With musicTime 0.2, offset 0.5 and beat length
            // 0.5, the result -0.3 becomes 0.2.
            if (phase < 0f) phase += beatLength; // vor dem ersten Schlag in den Takt holen
            return Mathf.Exp(-phase * decaySharpness);
        }
    }
}
