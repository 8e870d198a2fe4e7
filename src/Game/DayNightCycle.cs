/*
 * Turns the attached Light once per cycle around a fixed compass heading and derives its intensity
 * and colour, and optionally the scene's ambient intensity, from how high the sun stands. Awake
 * sets the phase to the start time, saves the scene's ambient intensity and applies the first
 * frame. Update advances a normalised phase and calls Apply every frame. OnDestroy puts the saved
 * ambient back, and OnValidate previews the start phase in the editor.
 */
using UnityEngine;

namespace Elbevo.Game
{
    /// Dreht das Sonnenlicht einmal pro Umlauf im Kreis und fuehrt Farbe, Staerke
    /// und Umgebungslicht mit dem Sonnenstand mit.
    [RequireComponent(typeof(Light))]
    public class DayNightCycle : MonoBehaviour
    {
        [Header("Lauf")]
        [Tooltip("Dauer eines vollstaendigen Umlaufs (Tag UND Nacht) in Sekunden.")]
        [SerializeField] private float cycleDuration = 300f;

        [Tooltip("Startzeit im Umlauf: 0 = Mitternacht, 0.25 = Sonnenaufgang, 0.5 = Mittag, 0.75 = Sonnenuntergang.")]
        [Range(0f, 1f)]
        [SerializeField] private float startTimeOfDay = 0.3f;

        [Tooltip("Himmelsrichtung, aus der die Sonne kommt (Drehung um die Hochachse).")]
        [SerializeField] private float compassAngle = 30f;

        [Header("Sonne")]
        [Tooltip("Staerke im Zenit.")]
        [SerializeField] private float dayIntensity = 0.5f;

        // Bewusst nicht 0: voellige Schwaerze nimmt den Modellen jede Silhouette,
        // und die Spieler muessen sich weiter orientieren koennen.
        [Tooltip("Staerke, wenn die Sonne unter dem Horizont steht. Bewusst nicht 0 -- voellige Schwaerze nimmt den Modellen jede Silhouette, und die Spieler muessen sich weiter orientieren koennen.")]
        [SerializeField] private float nightIntensity = 0.06f;

        [SerializeField] private Color dayColor = new Color(0.42f, 0.33f, 0.35f);

        [Tooltip("Farbe nahe am Horizont -- der kurze warme Moment bei Auf- und Untergang.")]
        [SerializeField] private Color horizonColor = new Color(0.85f, 0.35f, 0.12f);

        [SerializeField] private Color nightColor = new Color(0.16f, 0.15f, 0.3f);

        [Header("Umgebungslicht")]
        [Tooltip("Zieht auch das Ambient mit. Ohne das bliebe die Szene nachts durch das Umgebungslicht fast genauso hell -- der Effekt waere kaum zu sehen.")]
        [SerializeField] private bool driveAmbient = true;

        [SerializeField] private float dayAmbient = 0.55f;

        [SerializeField] private float nightAmbient = 0.18f;

        private Light _sun;
        private float _originalAmbientIntensity;
        /// <summary>
        /// Phase of the cycle in [0, 1), on the same scale as startTimeOfDay.
        /// </summary>
        private float _time;

        private void Awake()
        {
            _sun = GetComponent<Light>();
            _time = startTimeOfDay;
            // Must be read before Apply, because Apply overwrites RenderSettings.ambientIntensity
            // when driveAmbient is set.
            _originalAmbientIntensity = RenderSettings.ambientIntensity;
            Apply();
        }

        // Das Ambient ist globaler Szenenzustand -- ohne das waere die Nacht nach
        // dem Spielende noch da.
        private void OnDestroy()
        {
            if (driveAmbient)
                RenderSettings.ambientIntensity = _originalAmbientIntensity;
        }

        private void Update()
        {
            // Example: with 300 seconds per cycle at 60 frames per second, each frame adds 1/18000
            // to the phase.
            if (cycleDuration > 0.01f)
                _time += Time.deltaTime / cycleDuration;
            _time %= 1f;
            Apply();
        }

        private void Apply()
        {
            // -90 fuer den Zeitwert 0 = Mitternacht.
            float elevation = _time * 360f - 90f;
            transform.rotation = Quaternion.Euler(elevation, compassAngle, 0f);

            // Stand ueber dem Horizont: -1 (unten durch) .. 1 (Zenit).
            float height = Mathf.Sin(elevation * Mathf.Deg2Rad);
            float dayAmount = Mathf.Clamp01(height);
            // Twilight is 1 exactly on the horizon and reaches 0 once |height| is 1/3, which is
            // about 19.5 degrees above or below it.
            float twilight = 1f - Mathf.Clamp01(Mathf.Abs(height) * 3f);

            // Below the horizon dayAmount is 0, so the whole night holds nightIntensity.
            _sun.intensity = Mathf.Lerp(nightIntensity, dayIntensity, dayAmount);
            Color baseColor = Color.Lerp(nightColor, dayColor, dayAmount);
            // At phase 0.25 dayAmount is 0 and twilight is 1, so the colour is purely
            // horizonColor.
            _sun.color = Color.Lerp(baseColor, horizonColor, twilight);

            if (driveAmbient)
                RenderSettings.ambientIntensity = Mathf.Lerp(nightAmbient, dayAmbient, dayAmount);
        }

        private void OnValidate()
        {
            // Only runs in edit mode, so inspector edits during play don't reset the running
            // phase. Awake hasn't run here, so the light is looked up again.
            if (!isActiveAndEnabled || Application.isPlaying) return;
            _sun = GetComponent<Light>();
            _time = startTimeOfDay;
            Apply();
        }
    }
}
