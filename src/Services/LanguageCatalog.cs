using System;
using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// Alle Sprachen des Spiels in einer Liste -- in Reihenfolge, damit die Sprachen im
    /// Einstellungsmenue immer gleich aussehen.
    ///
    /// Neue Sprache hinzufuegen: <c>LanguagePack</c>-Asset anlegen, dann hier in die Liste ziehen.
    /// </summary>
    [CreateAssetMenu(fileName = "Languages", menuName = "Elbevo/Language Catalog")]
    public class LanguageCatalog : ScriptableObject
    {
        /// <summary>
        /// Empty on a new asset, so no language is listed until packs are added here.
        /// </summary>
        [Tooltip("Reihenfolge = Reihenfolge im Einstellungsmenue. Neue Sprachen hinten anhaengen.")]
        public LanguagePack[] languages = Array.Empty<LanguagePack>();

        /// <summary>
        /// Holds language codes, not display names. The defaults apply only while the asset leaves
        /// them unchanged.
        /// </summary>
        [Tooltip("Fehlt ein Text in der gewaehlten Sprache, wird in dieser Reihenfolge gesucht (Codes). " +
                 "Erst danach erscheint der Schluessel selbst.")]
        public string[] fallbackCodes = { "en", "de" };

        [Tooltip("Sprache, wenn keine Systemsprache passt.")]
        public string defaultCode = "en";
    }
}
