using System.Collections.Generic;
using Elbevo.Core.Maps;
using Elbevo.Services;
using UnityEngine;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Liefert eine Vorschau fuer eine Karte: bevorzugt die vorgerenderte Textur
    /// unter Resources/MapPreviews/&lt;Name&gt;, faellt sonst auf das zur Laufzeit
    /// gebackene Terrain zurueck, falls die Karte sich bauen laesst.
    /// </summary>
    public static class MapPreviewProvider
    {
        /// <summary>
        /// Keyed by the exact map name, so names that differ only in case are loaded and cached
        /// separately.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_cache = new Dictionary<string, Texture2D>();

        public const string ResourcesFolder = "MapPreviews";

        public static Texture2D Get(string mapName)
        {
            if (string.IsNullOrWhiteSpace(mapName))
                return null;

            // Null entries do not count as hits. A map without a preview is looked up again on
            // every call, and a texture destroyed elsewhere compares equal to null and is
            // reloaded.
            if (s_cache.TryGetValue(mapName, out Texture2D cached) && cached != null)
                return cached;

            Texture2D texture = Resources.Load<Texture2D>(ResourcesFolder + "/" + mapName);
            if (texture == null && MapCatalog.TryBuild(mapName, out MapData data))
            {
                texture = Minimap.BakeTerrainTexture(data.VisualHeightMap ?? data.HeightMap);
            }

            s_cache[mapName] = texture;
            return texture;
        }

        /// <summary>
        /// Optionale, rein informative Prosa zur Karte ("map.&lt;name&gt;.description" in der
        /// Strings-Tabelle); leer, falls es keinen Eintrag dafuer gibt.
        /// </summary>
        public static string DescriptionOf(string mapName)
        {
            if (string.IsNullOrWhiteSpace(mapName))
                return string.Empty;

            // Lowercased, so "Dunes" and "dunes" share one description key.
            string key = "map." + mapName.ToLowerInvariant() + ".description";
            return Localization.Has(key) ? Localization.Get(key) : string.Empty;
        }
    }
}
