using UnityEngine;

namespace Elbevo.Game.Utils
{
    /// <summary>
    /// Eine Lampe wackelt per Perlin-Rauschen um ihre eigene lokale Ruhelage.
    /// </summary>
    public class LightShake : MonoBehaviour
    {
        [Tooltip("Bewegungsausschlag in lokalen Einheiten.")]
        [SerializeField] private float positionAmplitude = 0.01f;
        [Tooltip("Wie schnell das Rauschen durchlaeuft. Hoeher = hektischer, niedriger = traeger.")]
        [SerializeField] private float frequency = 18f;
        [Tooltip("Der bewegte Transform. Leer = dieses GameObject selbst.")]
        [SerializeField] private Transform target;

        // Drei verschiedene Bahnen -- teilten sie sich eine, traeten X/Y/Z auf dieselbe Kurve.
        private static readonly Vector3 NoiseSeedOffset = new(0f, 91.7f, 183.4f);

        private Vector3 _restPosition;
        private bool _hasRestPosition;
        private bool _active;

        private void Awake()
        {
            // Awake always captures the rest position, so later moves of the target's local
            // position are overwritten while shaking.
            if (!target)
            {
                target = transform;
            }
            CaptureRestPosition();
        }

        private void CaptureRestPosition()
        {
            _restPosition = target.localPosition;
            _hasRestPosition = true;
        }

        /// <summary>Schaltet das Wackeln ein oder aus; beim Ausschalten kehrt die Lampe in die Ruhelage zurueck.</summary>
        public void SetActive(bool active)
        {
            if (active == _active)
            {
                return;
            }

            _active = active;
            // Switching off puts the lamp straight back, without waiting for the next Update.
            if (!active && _hasRestPosition)
            {
                target.localPosition = _restPosition;
            }
        }

        private void Update()
        {
            if (!_active || !target)
            {
                return;
            }

            // Falls die Ruhelage noch fehlt, wird sie vor dem ersten Wackeln festgehalten.
            if (!_hasRestPosition)
            {
                CaptureRestPosition();
            }

            // This uses scaled time, so the jitter freezes while the game is paused. At frequency
            // 18, the noise coordinate moves 18 units per second.
            float t = Time.time * frequency;
            // Perlin noise is roughly 0 to 1, so this maps it to about -1 to 1 before scaling by
            // the amplitude.
            float x = Mathf.PerlinNoise(t + NoiseSeedOffset.x, 0f) * 2f - 1f;
            float y = Mathf.PerlinNoise(t + NoiseSeedOffset.y, 0f) * 2f - 1f;
            float z = Mathf.PerlinNoise(t + NoiseSeedOffset.z, 0f) * 2f - 1f;

            Vector3 jitter = new Vector3(x, y, z) * positionAmplitude;
            target.localPosition = _restPosition + jitter;
        }

        /// <summary>
        /// Disabling restores the rest position and turns shaking off, so a re-enabled lamp stays
        /// still until SetActive(true).
        /// </summary>
        private void OnDisable()
        {
            if (_hasRestPosition && target)
            {
                target.localPosition = _restPosition;
            }
            _active = false;
        }
    }
}
