/*
 * Recolors the color-over-lifetime gradients of up to four particle systems to one color while
 * keeping each key's brightness. Awake takes one snapshot of the original color keys. SetColor
 * always builds its gradients from that snapshot, so repeated calls never compound tints, and any
 * system that was unassigned at Awake is skipped in both.
 */
using UnityEngine;

namespace Elbevo.Game.Gameplay
{
    public class ParticleTeamColorTinter : MonoBehaviour
    {
        [SerializeField]
        private ParticleSystem glow;
        [SerializeField]
        private ParticleSystem plasma;
        [SerializeField]
        private ParticleSystem electricArcs;
        [SerializeField]
        private ParticleSystem flares;

        private ParticleSystem[] _systems;
        /// <summary>
        /// Holds one array per entry of _systems, at the same index; an entry stays null when its
        /// system was unassigned at Awake.
        /// </summary>
        private GradientColorKey[][] _originalColorKeys;

        private void Awake()
        {
            _systems = new[] { glow, plasma, electricArcs, flares };
            _originalColorKeys = new GradientColorKey[_systems.Length][];

            for (int index = 0; index < _systems.Length; index++)
            {
                if (!_systems[index])
                {
                    continue;
                }

                // The snapshot is taken before any tint, which lets SetColor run many times
                // without the gradient darkening further each time.
                _originalColorKeys[index] = _systems[index].colorOverLifetime.color.gradient.colorKeys;
            }
        }

        /// <summary>
        /// Must run after Awake, because it reads _systems and _originalColorKeys, which Awake
        /// fills.
        /// </summary>
        public void SetColor(Color color)
        {
            for (int index = 0; index < _systems.Length; index++)
            {
                ParticleSystem system = _systems[index];
                if (!system || _originalColorKeys[index] == null)
                {
                    continue;
                }

                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = system.colorOverLifetime;
                // Alpha keys come from the current gradient, so the transparency curve is kept as
                // it is.
                GradientAlphaKey[] alphaKeys = colorOverLifetime.color.gradient.alphaKeys;
                GradientColorKey[] originalKeys = _originalColorKeys[index];
                GradientColorKey[] tintedKeys = new GradientColorKey[originalKeys.Length];

                for (int keyIndex = 0; keyIndex < tintedKeys.Length; keyIndex++)
                {
                    GradientColorKey originalKey = originalKeys[keyIndex];
                    // Uses the Rec. 601 luma weights, which sum to 1. A white key gives 1, so the
                    // tint shows at full strength; a grey 0.5 key gives color * 0.5.
                    float luminance = originalKey.color.r * 0.299f + originalKey.color.g * 0.587f + originalKey.color.b * 0.114f;
                    tintedKeys[keyIndex] = new GradientColorKey(color * luminance, originalKey.time);
                }

                Gradient gradient = new Gradient();
                gradient.SetKeys(tintedKeys, alphaKeys);
                // Assigning through the module copy writes back to the particle system.
                colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
            }
        }
    }
}
