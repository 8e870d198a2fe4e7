using UnityEngine;
using UnityEngine.Networking;

namespace Elbevo.Services
{
    /// <summary>
    /// Laedt die Vereinbarung.
    ///
    /// Zuerst Assets/Resources/Legal/<c>eula.&lt;code&gt;.txt</c>, dem aktuellen Sprachcode entsprechend.
    ///
    /// Fehlt die Datei in der gewaehlten Sprache, wird auf Englisch zurueckgefallen.
    ///
    /// Ist auch die nicht da, wird ein Fehler geloggt und ein leerer Text geliefert.
    /// </summary>
    public static class EulaText
    {
        private const string ResourcePathPrefix = "Legal/eula.";
        private const string FallbackCode = "en";

        /// <summary>
        /// Tries the current language, then English. An empty string means neither file exists.
        /// </summary>
        public static string Get()
        {
            string code = Localization.CurrentLanguageCode;
            if (LoadFor(code) is string text)
            {
                return text;
            }

            // Englisch nur laden, wenn es nicht schon die gewaehlte Sprache war.
            if (code != FallbackCode && LoadFor(FallbackCode) is string fallback)
            {
                return fallback;
            }

            // Sichtbar machen statt still "".
            Debug.LogError($"[EulaText] Kein EULA-Text gefunden (weder in der aktuellen Sprache noch auf Englisch) -- " +
                $"Assets/Resources/Legal/eula.<code>.txt anlegen.");
            return string.Empty;
        }

        private static string LoadFor(string code)
        {
            // Null or empty codes are skipped so no bare "Legal/eula." path is loaded.
            if (string.IsNullOrEmpty(code))
                return null;

            // Resources paths have no extension. Example: code "de" loads
            // Resources/Legal/eula.de.txt.
            var asset = Resources.Load<TextAsset>(ResourcePathPrefix + code);
            return asset != null ? asset.text : null;
        }
    }
}
