/*
 * Holds one language as an editor asset: its code, its display name, the system languages that
 * preselect it on first start, and its key and text pairs.
 */
using System;
using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// Eine Sprache samt allen Texten, als Schluessel-Text-Paare.
    /// </summary>
    [CreateAssetMenu(fileName = "Language", menuName = "Elbevo/Language Pack")]
    public class LanguagePack : ScriptableObject
    {
        [Tooltip("Kurzcode, ISO 639-1 (de, en, sv). Wird gespeichert, wenn der Spieler die Sprache waehlt, " +
                 "und benennt die EULA-Datei (Resources/Legal/eula.<code>.txt).")]
        public string code;
        [Tooltip("Name der Sprache in ihr selbst (\"Deutsch\", \"Svenska\") -- so steht er im Einstellungsmenue, " +
                 "egal welche Sprache gerade aktiv ist.")]
        public string displayName;

        [Tooltip("Systemsprachen, bei denen diese Sprache beim allerersten Start voreingestellt wird.")]
        public SystemLanguage[] systemLanguages = Array.Empty<SystemLanguage>();

        public Entry[] entries = Array.Empty<Entry>();

        /// <summary>
        /// Serializable so that Unity stores the pairs inside the asset and shows them in the
        /// inspector.
        /// </summary>
        [Serializable]
        public struct Entry
        {
            public string key;
            /// <summary>
            /// Edited as a multi-line box in the inspector.
            /// </summary>
            [TextArea] public string text;
        }
    }
}
