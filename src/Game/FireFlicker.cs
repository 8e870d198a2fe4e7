/*
 * Scales a light's intensity and one material slot's emission colour by a single brightness factor
 * that is recomputed every frame. Awake stores the base intensity and the base emission. Update
 * builds the factor from Perlin noise, from an optional beat pulse fed by the audio manager handed
 * in through Init, and from the global MusicReactiveVisuals.LightBoost, then multiplies both base
 * values by it. Emission is written through a MaterialPropertyBlock for the chosen slot, so the
 * shared material is not edited. Until Init is called, the music term is skipped.
 */
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Game
{
    // Flackert ein Feuer: Licht UND Glow (Emission), optional zusaetzlich
    // aufflammend auf dem Schlag der Musik.
    public class FireFlicker : MonoBehaviour
    {
        // Shader-Property einmal ermitteln statt jeden Frame per String.
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        [Header("Flackern")]
        [Tooltip("Licht, dessen Intensitaet flackert. Leer = kein Lichtflackern.")]
        [SerializeField] private Light flickerLight;

        [TooltipAttribute("Wie weit die Intensitaet nach unten ausschlaegt, als Anteil der Ausgangshelligkeit. 0.4 = schwankt zwischen 60% und 100%.")]
        [Range(0f, 1f)]
        [SerializeField] private float flickerDepth = 0.4f;

        [TooltipAttribute("Geschwindigkeit des Flackerns. Hoeher = nervoeser. Ueber ~12 wirkt es weniger wie Feuer und mehr wie ein Wackelkontakt.")]
        [SerializeField] private float flickerSpeed = 7f;

        [HeaderAttribute("Musik-Verstaerkung (optional)")]
        [TooltipAttribute("Rueckfall: Schlaege pro Minute, falls das laufende Stueck keinen festen Takt hat (sonst gilt der Takt des Stuecks). Nur noetig, wenn musicBoost groesser als 0 ist.")]
        [SerializeField] private float bpm = 120f;
        // Versatz des ersten Schlags (Sekunden) fuer den Rueckfall-Takt.
        [SerializeField] private float beatOffset;
        [TooltipAttribute("Wie stark das Feuer auf dem Schlag zusaetzlich aufflammt. 0 = laeuft voellig unabhaengig von der Musik.")]
        [SerializeField] private float musicBoost = 0.5f;
        [TooltipAttribute("Wie schnell das Aufflammen abklingt (wie decaySharpness bei MusicPulse).")]
        [SerializeField] private float decaySharpness = 6f;
        [TooltipAttribute("Wie stark die Bass-Energie der Musik das Aufflammen mitbestimmt (wie energyInfluence bei MusicPulse). 0 = jeder Schlag gleich stark.")]
        [Range(0f, 1f)]
        [SerializeField] private float energyInfluence = 0.6f;

        [Header("Glow (Emission)")]
        [Tooltip("Renderer, dessen Emission mitflackert. Leer = nur das Licht flackert.")]
        [SerializeField] private Renderer glowRenderer;

        /// <summary>
        /// Slot in glowRenderer.sharedMaterials whose _EmissionColor is driven; Awake checks it
        /// against the material count.
        /// </summary>
        [SerializeField] private int glowMaterialIndex;

        private IAudioManager _audioManager;
        private MaterialPropertyBlock _propertyBlock;
        private Color _baseEmission;
        /// <summary>
        /// Read once in Awake, and Update overwrites the intensity from it every frame, so changes
        /// made to the light elsewhere do not persist.
        /// </summary>
        private float _baseLightIntensity;
        private float _noiseSeed;

        private void Awake()
        {
            // Jedes Feuer sein eigener Verlauf -- sonst flackerten alle Feuer gleich.
            _noiseSeed = Random.Range(0f, 1000f);

            if (flickerLight)
                _baseLightIntensity = flickerLight.intensity;

            if (glowRenderer)
            {
                // Ein Index ausserhalb der Materialliste ist ein Einstellungsfehler --
                // dann bleibt der Glow aus.
                int materialCount = glowRenderer.sharedMaterials.Length;
                if (glowMaterialIndex < 0 || glowMaterialIndex >= materialCount)
                {
                    Debug.LogWarning(
                        $"[FireFlicker] '{name}': glowMaterialIndex {glowMaterialIndex} liegt " +
                        $"ausserhalb der {materialCount} Materialien von '{glowRenderer.name}' -- " +
                        $"der Glow bleibt aus. Index im Inspector korrigieren.", this);
                    // With the reference cleared, Update's glowRenderer check skips emission
                    // entirely. The light was already set up above, so it still flickers.
                    glowRenderer = null;
                    return;
                }

                _propertyBlock = new MaterialPropertyBlock();
                // Every frame scales this stored value rather than the current one, so the
                // brightness factors never compound.
                _baseEmission = glowRenderer.sharedMaterials[glowMaterialIndex]
                    .GetColor(EmissionColorId);
            }
        }

        public void Init(IAudioManager audioManager)
        {
            _audioManager = audioManager;
        }

        public Light ControlledLight => flickerLight;

        private void Update()
        {
            // Perlin statt Random.Range: weiches Flackern ohne Spruenge. Echtes
            // Feuer ist glatt -- harte Wechsel wirken wie ein Dimmer.
            float noise = Mathf.PerlinNoise(_noiseSeed, Time.time * flickerSpeed);
            // Example: with depth 0.4, noise 0 gives 0.6 and noise 1 gives 1.0.
            float brightness = 1f - flickerDepth * (1f - noise);

            // Schlag: bei weniger Bass-Energie flammt das Feuer schwaecher auf.
            if (musicBoost > 0f && _audioManager != null)
                brightness += musicBoost * ComputeBeat(_audioManager.MusicTime)
                    * Mathf.Lerp(1f - energyInfluence, 1f, _audioManager.MusicEnergy);

            // Globaler Lichtfaktor der musikreaktiven Effekte.
            brightness *= MusicReactiveVisuals.LightBoost;

            if (flickerLight)
                flickerLight.intensity = _baseLightIntensity * brightness;

            if (glowRenderer)
            {
                // Reading the block first keeps any other values already stored for this slot.
                glowRenderer.GetPropertyBlock(_propertyBlock, glowMaterialIndex);
                _propertyBlock.SetColor(EmissionColorId, _baseEmission * brightness);
                glowRenderer.SetPropertyBlock(_propertyBlock, glowMaterialIndex);
            }
        }

        // 1 direkt nach dem Schlag, laufend kleiner darauf bis kurz vor dem naechsten.
        private float ComputeBeat(float musicTime)
        {
            MusicTrack track = _audioManager?.CurrentTrack;
            bool hasBeat = track && track.HasBeat;
            // A track's own beat length takes precedence. Otherwise the fallback bpm is used, and
            // 120 bpm gives 0.5 seconds; Max keeps zero or negative bpm from dividing by zero.
            float beatLength = hasBeat ? track.BeatLength : 60f / Mathf.Max(bpm, 1f);
            float offset = hasBeat ? track.BeatOffset : beatOffset;

            float t = (musicTime - offset) % beatLength;
            // C#'s % keeps the sign of the dividend, so a music time before the offset gives a
            // negative t. Adding one beat length folds it back into [0, beatLength).
            if (t < 0f) t += beatLength;
            // Example: with decaySharpness 6, t = 0 gives 1 and t = 0.25 seconds gives exp(-1.5),
            // about 0.22.
            return Mathf.Exp(-t * decaySharpness);
        }
    }
}
