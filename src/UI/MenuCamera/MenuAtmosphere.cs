/*
 * Puts the main menu's skybox, trilight ambient colours and linear fog into Unity's RenderSettings
 * while the component is enabled. When it is disabled, it returns them to a saved state. OnEnable
 * records the current settings once into a static Snapshot shared by all instances, then Apply
 * writes the serialized values. LateUpdate repeats Apply each frame, so writes made elsewhere are
 * overwritten again. OnDisable restores the snapshot only if this instance actually applied its
 * look.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Elbevo.UI.MenuCamera
{
    /// <summary>
    /// Skybox, Ambient- und Fog-Look des Hauptmenues.
    ///
    /// RenderSettings sind ein prozessweiter Singleton, kein Szenenzustand. Deshalb wird beim ersten
    /// Anwenden ein Snapshot genommen und beim Deaktivieren wiederhergestellt.
    /// </summary>
    [DisallowMultipleComponent]
    public class MenuAtmosphere : MonoBehaviour
    {
        /// <summary>
        /// Optional: when left empty, Apply keeps whatever skybox RenderSettings currently holds.
        /// </summary>
        [SerializeField] private Material skybox;

        [SerializeField] private Color ambientSky = Color.gray;
        [SerializeField] private Color ambientEquator = Color.gray;
        [SerializeField] private Color ambientGround = Color.gray;

        [SerializeField] private Color fogColor = Color.gray;
        /// <summary>
        /// Linear fog distances in world units: with the defaults, fog starts at 60 and is at full
        /// colour from 450 onward.
        /// </summary>
        [SerializeField] private float fogStart = 60f;
        [SerializeField] private float fogEnd = 450f;

        /// <summary>
        /// Static, so the first captured state is shared by every instance and survives
        /// disable/enable cycles. OnEnable only fills it while it is null, so each later OnDisable
        /// restores the state from before the first application in this run.
        /// </summary>
        private static Snapshot? _boot;
        /// <summary>
        /// True only between an OnEnable that applied and the next OnDisable; it gates both the
        /// per-frame Apply and the restore.
        /// </summary>
        private bool _applied;

        // Setzt den statischen Snapshot zurueck, auch wenn der Editor ohne Domain-Reload startet.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _boot = null;

        /// <summary>
        /// If the object sits in the active scene, this returns before _applied is set, so that
        /// instance neither applies per frame nor restores anything on disable.
        /// </summary>
        private void OnEnable()
        {
            // In der aktiven Szene nichts anfassen.
            if (gameObject.scene == SceneManager.GetActiveScene()) return;

            // Erst-Snapshot NUR beim ersten Lauf.
            _boot ??= Snapshot.Capture();
            _applied = true;
            Apply();
        }

        // Jedes Bild nachziehen, falls andere Stellen die RenderSettings ueberschreiben.
        private void LateUpdate()
        {
            if (_applied) Apply();
        }

        private void OnDisable()
        {
            // Skips restoring for an instance that never applied, for example one placed in the
            // active scene.
            if (!_applied) return;
            _applied = false;

            _boot?.Restore();
        }

        /// <summary>
        /// Each property is compared first and written only when it differs, so the call from
        /// LateUpdate does not reassign unchanged values every frame.
        /// </summary>
        private void Apply()
        {
            if (skybox && RenderSettings.skybox != skybox)
                RenderSettings.skybox = skybox;

            if (RenderSettings.ambientMode != AmbientMode.Trilight)
                RenderSettings.ambientMode = AmbientMode.Trilight;

            if (RenderSettings.ambientSkyColor != ambientSky)
                RenderSettings.ambientSkyColor = ambientSky;

            if (RenderSettings.ambientEquatorColor != ambientEquator)
                RenderSettings.ambientEquatorColor = ambientEquator;

            if (RenderSettings.ambientGroundColor != ambientGround)
                RenderSettings.ambientGroundColor = ambientGround;

            // Mathf.Approximately absorbs float noise, so a stored 0.9999999 does not cause a
            // write on every frame.
            if (!Mathf.Approximately(RenderSettings.ambientIntensity, 1f))
                RenderSettings.ambientIntensity = 1f;

            if (!RenderSettings.fog)
                RenderSettings.fog = true;

            if (RenderSettings.fogMode != FogMode.Linear)
                RenderSettings.fogMode = FogMode.Linear;

            if (RenderSettings.fogColor != fogColor)
                RenderSettings.fogColor = fogColor;

            if (!Mathf.Approximately(RenderSettings.fogStartDistance, fogStart))
                RenderSettings.fogStartDistance = fogStart;

            if (!Mathf.Approximately(RenderSettings.fogEndDistance, fogEnd))
                RenderSettings.fogEndDistance = fogEnd;
        }

        /// <summary>
        /// Value copy of every RenderSettings property Apply changes, plus ambientProbe and
        /// fogDensity, which Apply never touches but Restore still writes back.
        /// </summary>
        private struct Snapshot
        {
            private Material _skybox;
            private AmbientMode _ambientMode;
            private SphericalHarmonicsL2 _ambientProbe;
            private Color _ambientSky;
            private Color _ambientEquator;
            private Color _ambientGround;
            private float _ambientIntensity;
            private bool _fog;
            private FogMode _fogMode;
            private Color _fogColor;
            private float _fogDensity;
            private float _fogStart;
            private float _fogEnd;

            public static Snapshot Capture() => new Snapshot
            {
                _skybox = RenderSettings.skybox,
                _ambientMode = RenderSettings.ambientMode,
                _ambientProbe = RenderSettings.ambientProbe,
                _ambientSky = RenderSettings.ambientSkyColor,
                _ambientEquator = RenderSettings.ambientEquatorColor,
                _ambientGround = RenderSettings.ambientGroundColor,
                _ambientIntensity = RenderSettings.ambientIntensity,
                _fog = RenderSettings.fog,
                _fogMode = RenderSettings.fogMode,
                _fogColor = RenderSettings.fogColor,
                _fogDensity = RenderSettings.fogDensity,
                _fogStart = RenderSettings.fogStartDistance,
                _fogEnd = RenderSettings.fogEndDistance,
            };

            public void Restore()
            {
                RenderSettings.skybox = _skybox;
                RenderSettings.ambientMode = _ambientMode;
                RenderSettings.ambientSkyColor = _ambientSky;
                RenderSettings.ambientEquatorColor = _ambientEquator;
                RenderSettings.ambientGroundColor = _ambientGround;
                RenderSettings.ambientIntensity = _ambientIntensity;
                RenderSettings.ambientProbe = _ambientProbe;
                RenderSettings.fog = _fog;
                RenderSettings.fogMode = _fogMode;
                RenderSettings.fogColor = _fogColor;
                RenderSettings.fogDensity = _fogDensity;
                RenderSettings.fogStartDistance = _fogStart;
                RenderSettings.fogEndDistance = _fogEnd;
            }
        }
    }
}
