/*
 * Swaps the menu base's platform and house models and keeps the figure's stand on top of the
 * platform. Show updates a part only when its skin name changes, passing the team palette and glow
 * colour last stored by SetTeam. A platform change then runs PlaceStand, which lifts the stand and
 * refreshes the helmet stand.
 */
using Elbevo.Game.Gameplay;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elbevo.UI.MenuCamera
{
    /// <summary>
    /// Plattform und Haus der Menue-Basis. Wechselt die Plattform, wird der Standplatz der Figur
    /// auf deren Oberkante gehoben.
    /// </summary>
    [DisallowMultipleComponent]
    public class MenuBaseDiorama : MonoBehaviour
    {
        [SerializeField] private SkinPartView platform;
        [SerializeField] private SkinPartView house;

        [Tooltip("Standplatz der Figur an den Stationen Loadout und LoadoutBase. Wird auf die Oberkante " +
                 "der Plattform gehoben.")]
        [SerializeField] private Transform stand;

        [FormerlySerializedAs("elbeVotand")] [SerializeField] private MenuHellmetStand hellmetStand;

        [Tooltip("So weit sinken die Fuesse in die Plattform ein -- die Oberkante der Bounds liegt an " +
                 "Kanten und Zierteilen hoeher als die Trittflaeche.")]
        [SerializeField] private float footSink = 0.04f;

        private string _platformSkin;
        private string _houseSkin;

        private Texture _palette;
        private Color _glowColor;

        public void Show(string platformSkin, string houseSkin)
        {
            if (platform && platformSkin != _platformSkin)
            {
                // Keeps the name platform.Show returns, or the requested name when that is null;
                // the next Show compares against this stored value.
                _platformSkin = platform.Show(platformSkin, _palette, _glowColor) ?? platformSkin;
                PlaceStand();
            }

            if (house && houseSkin != _houseSkin)
                _houseSkin = house.Show(houseSkin, _palette, _glowColor) ?? houseSkin;
        }

        /// <summary>
        /// Only parts with an active model are recoloured now; the stored palette and glow colour
        /// are used by later Show calls.
        /// </summary>
        public void SetTeam(Texture palette, Color glowColor)
        {
            _palette = palette;
            _glowColor = glowColor;

            if (platform && platform.ActiveModel) platform.ApplyTeam(palette, glowColor);
            if (house && house.ActiveModel) house.ApplyTeam(palette, glowColor);
        }

        private void PlaceStand()
        {
            if (!stand || !platform) return;

            var bounds = platform.GetBounds();
            // Bounds with zero or negative height leave the stand where it is.
            if (bounds.size.y <= 0f) return;

            var position = stand.position;
            // Example: a bounds top at 1.20 with footSink 0.04 puts the stand at y 1.16; x and z
            // stay unchanged.
            position.y = bounds.max.y - footSink;
            stand.position = position;

            if (hellmetStand) hellmetStand.Refresh();
        }
    }
}
