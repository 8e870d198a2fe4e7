/*
 * Asset listing display data per skin, namely rarity and sort order, keyed by the skin's technical
 * name and looked up through TryGet.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// Seltenheit je Skin.
    /// </summary>
    public enum SkinRarity
    {
        Common,
        Rare,
        Iconic,
    }

    /// <summary>
    /// Fachliche Stammdaten je Skin, die die Anzeige braucht.
    /// </summary>
    [CreateAssetMenu(menuName = "Elbevo/Skin-Info", fileName = "SkinInfo")]
    public class SkinCatalog : ScriptableObject
    {
        [SerializeField] private List<Entry> entries = new List<Entry>();

        public IReadOnlyList<Entry> Entries => entries;

        /// <summary>
        /// Linear search that ignores case, so names differing only in case match; with duplicate
        /// names the first in list order wins.
        /// </summary>
        public bool TryGet(string skinName, out Entry entry)
        {
            foreach (Entry candidate in entries)
            {
                if (string.Equals(candidate.name, skinName, System.StringComparison.OrdinalIgnoreCase))
                {
                    entry = candidate;
                    return true;
                }
            }

            // On a miss, entry is the struct default: name null, rarity Common, sortOrder 0.
            entry = default;
            return false;
        }

        [System.Serializable]
        public struct Entry
        {
            [Tooltip("Technischer Name, genau wie Dateiname in Characters/Houses/Platforms und SkinName in der Datenbank.")]
            public string name;
            public SkinRarity rarity;

            [Tooltip("Reihenfolge in Loadout und Shop, kleinere zuerst. Gleichstand: nach Name.")]
            public int sortOrder;
        }
    }
}
