using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// Texts are read once from the catalog asset and kept per language code. Every public member
    /// loads on first use, so the first access of any kind calls Resources.Load.
    /// </summary>
    public static class Localization
    {
        private const string LanguageCodeKey = "settings.language.code";

        // Frueherer Schluessel aus der dreisprachigen Version -- 0 de, 1 en, 2 sv.
        // Nur noch ausgewertet, wenn es noch keinen Code gibt.
        private const string LegacyLanguageKey = "settings.language";
        /// <summary>
        /// The index matches the old stored integer: 0 gives "de", 1 "en", 2 "sv".
        /// </summary>
        private static readonly string[] LegacyCodes = { "de", "en", "sv" };

        private const string CatalogPath = "Localization/Languages";

        private static readonly Dictionary<string, Dictionary<string, string>> s_textsByCode = new();
        private static LanguageCatalog _catalog;
        private static LanguagePack[] s_languages = Array.Empty<LanguagePack>();
        /// <summary>
        /// Null means nothing is loaded yet. An empty string marks a missing catalog, so later
        /// calls do not retry the load.
        /// </summary>
        private static string s_currentCode;

        public static event Action OnLanguageChanged;

        /// <summary>
        /// Alle im Katalog eingetragenen Sprachen, in der Reihenfolge des Katalogs.
        /// Laedt beim ersten Zugriff.
        /// </summary>
        public static IReadOnlyList<LanguagePack> Languages
        {
            get
            {
                EnsureLoaded();
                return s_languages;
            }
        }

        /// <summary>
        /// Die aktive Sprache als Code, z. B. "de". Setzen prueft den Code gegen die
        /// vorhandenen Pakete -- ein unbekannter Code aendert nichts -- und merkt ihn
        /// sich; bei einem neuen Wert wird <see cref="OnLanguageChanged"/> ausgeloest.
        /// </summary>
        public static string CurrentLanguageCode
        {
            get
            {
                EnsureLoaded();
                return s_currentCode;
            }
            set
            {
                EnsureLoaded();
                // Empty, unchanged and unknown codes are ignored, so the event fires only for a
                // real switch.
                if (string.IsNullOrEmpty(value) || value == s_currentCode || !s_textsByCode.ContainsKey(value))
                    return;

                s_currentCode = value;
                // Saved so that ResolveInitialCode restores this choice on the next start.
                PlayerPrefs.SetString(LanguageCodeKey, value);
                OnLanguageChanged?.Invoke();
            }
        }

        public static LanguagePack CurrentLanguage
        {
            get
            {
                EnsureLoaded();
                foreach (LanguagePack language in s_languages)
                {
                    if (language.code == s_currentCode) return language;
                }
                // Null when the code matches no pack, for instance when no catalog was found.
                return null;
            }
        }

        public static string Get(string key)
        {
            EnsureLoaded();
            // An empty key yields an empty string rather than the key, and logs nothing.
            if (string.IsNullOrEmpty(key)) return string.Empty;

            // Erst die aktive Sprache, dann die Rueckfall-Reihenfolge -- so faellt
            // ein fehlender Text auf eine andere Sprache zurueck statt auf den Schluessel.
            if (TryGetText(s_currentCode, key, out string text))
                return text;

            if (_catalog != null)
            {
                foreach (string code in _catalog.fallbackCodes)
                {
                    if (TryGetText(code, key, out text))
                        return text;
                }
            }

            Debug.LogWarning($"[Localization] Kein Text fuer Schluessel '{key}' -- in den Sprachpaketen ergaenzen (Tools > Elbevo > Lokalisierung).");
            // Returning the key keeps a missing text visible on screen. The warning repeats on
            // every lookup.
            return key;
        }

        public static bool Has(string key)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(key)) return false;

            // Searches every pack, not only the active one, in line with how Get falls back.
            foreach (Dictionary<string, string> texts in s_textsByCode.Values)
            {
                if (texts.ContainsKey(key)) return true;
            }
            return false;
        }

        /// <summary>
        /// Verwirft Katalog und Zwischenspeicher, sodass beim naechsten Zugriff neu
        /// eingelesen wird, und meldet danach <see cref="OnLanguageChanged"/>, damit offene
        /// Beschriftungen die neuen Texte ziehen. Die gewaehlte Sprache bleibt erhalten,
        /// sofern ihr Code weiter existiert.
        /// </summary>
        public static void Reload()
        {
            _catalog = null;
            s_textsByCode.Clear();
            s_languages = Array.Empty<LanguagePack>();
            // Clearing both fields reopens the guard in EnsureLoaded. The next access reloads and
            // takes the saved code from PlayerPrefs again, so handlers reading texts trigger that
            // reload themselves.
            s_currentCode = null;

            OnLanguageChanged?.Invoke();
        }

        private static bool TryGetText(string code, string key, out string text)
        {
            text = null;
            // An empty text counts as missing, so it falls back just like an absent key.
            return code != null
                && s_textsByCode.TryGetValue(code, out Dictionary<string, string> texts)
                && texts.TryGetValue(key, out text)
                && !string.IsNullOrEmpty(text);
        }

        private static void EnsureLoaded()
        {
            // If either field is set, a load has already run, including one that found no catalog.
            if (_catalog != null || s_currentCode != null) return;

            _catalog = Resources.Load<LanguageCatalog>(CatalogPath);
            if (!_catalog)
            {
                Debug.LogWarning($"[Localization] Kein Sprachkatalog unter 'Resources/{CatalogPath}.asset' gefunden -- alle Texte fallen auf ihren Schluessel zurueck.");
                s_currentCode = string.Empty;
                return;
            }

            var languages = new List<LanguagePack>();
            foreach (LanguagePack language in _catalog.languages)
            {
                // Packs without a code could never be selected, so they are skipped.
                if (!language || string.IsNullOrEmpty(language.code)) continue;

                var texts = new Dictionary<string, string>(language.entries.Length);
                foreach (LanguagePack.Entry entry in language.entries)
                {
                    // Entries with an empty key are dropped. A repeated key keeps the last text.
                    if (!string.IsNullOrEmpty(entry.key)) texts[entry.key] = entry.text;
                }

                s_textsByCode[language.code] = texts;
                languages.Add(language);
            }
            s_languages = languages.ToArray();
            s_currentCode = ResolveInitialCode();
        }

        private static string ResolveInitialCode()
        {
            // The order is saved code, legacy index, system language, catalog default, then the
            // first pack. Each candidate must name a loaded pack.
            string saved = PlayerPrefs.GetString(LanguageCodeKey, null);
            if (!string.IsNullOrEmpty(saved) && s_textsByCode.ContainsKey(saved))
                return saved;

            if (PlayerPrefs.HasKey(LegacyLanguageKey))
            {
                int legacy = PlayerPrefs.GetInt(LegacyLanguageKey, -1);
                if (legacy >= 0 && legacy < LegacyCodes.Length && s_textsByCode.ContainsKey(LegacyCodes[legacy]))
                {
                    // Writes the new key so that later starts take the first branch.
                    PlayerPrefs.SetString(LanguageCodeKey, LegacyCodes[legacy]);
                    return LegacyCodes[legacy];
                }
            }

            // Die Systemsprache nur berücksichtigen, wenn noch nichts gesichert ist --
            // sonst fände der Wechsel im Menü für immer nur beim ersten Start statt.
            foreach (LanguagePack language in s_languages)
            {
                // The first pack in catalog order that lists the system language wins.
                if (Array.IndexOf(language.systemLanguages, Application.systemLanguage) >= 0)
                    return language.code;
            }

            if (s_textsByCode.ContainsKey(_catalog.defaultCode))
                return _catalog.defaultCode;

            // Empty only when no pack was loaded.
            return s_languages.Length > 0 ? s_languages[0].code : string.Empty;
        }
    }
}
