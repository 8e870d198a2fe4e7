using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Szenenanker fuer das <see cref="MapTheme"/> der Karte: traegt das Asset und stellt es dem
    /// laufenden Gefecht als <see cref="Theme"/> bereit. Standardmaessig leer – die Kulisse bleibt
    /// stehen, solange die Karte kein Theme traegt.
    /// </summary>
    public class MapThemeProvider : MonoBehaviour
    {
        [SerializeField] private MapTheme theme;

        /// <summary>
        /// Null while no theme is assigned; the scene's own look then stays in place.
        /// </summary>
        public MapTheme Theme => theme;
    }
}
