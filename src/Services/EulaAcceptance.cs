using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// Zustimmung zur Nutzungsvereinbarung. Gespeichert wird nicht nur "akzeptiert", sondern das
    /// Datum -- trifft die App auf ein anderes Datum, fragt die Vereinbarung neu nach.
    /// </summary>
    public static class EulaAcceptance
    {
        /// <summary>Datum der aktuellen Fassung im Format YYYY-MM-DD.</summary>
        public const string Date = "2026-09-14";

        /// <summary>
        /// Stores the date of the accepted version, not a flag, so HasAccepted turns false when
        /// Date changes.
        /// </summary>
        private const string AcceptedKey = "eula.accepted.date";

        /// <summary>Stimmt das gespeicherte Datum mit der aktuellen Fassung ueberein.
        /// Deswegen muss eine neue Fassung nur ihr Datum ersetzen, damit alle neu zustimmen muessen.</summary>
        public static bool HasAccepted => PlayerPrefs.GetString(AcceptedKey, "") == Date;

        /// <summary>
        /// Saved right away, so the acceptance is on disk before the app goes on.
        /// </summary>
        public static void MarkAccepted()
        {
            PlayerPrefs.SetString(AcceptedKey, Date);
            PlayerPrefs.Save();
        }
    }
}
