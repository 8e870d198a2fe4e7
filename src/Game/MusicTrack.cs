using System;
using System.Collections.Generic;
using Elbevo.Services;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Eine Kartenmusik als Asset.
    ///
    /// Zeiten liegen im Stueck (Sekunden im Clip).
    /// </summary>
    [CreateAssetMenu(menuName = "Elbevo/Music Track", fileName = "MusicTrack")]
    public class MusicTrack : ScriptableObject
    {
        /// <summary>
        /// Resources-Unterordner der Stuecke -- die Id eines Stuecks ist sein Assetname.
        /// </summary>
        public const string ResourcesFolder = "Music";

        /// <summary>
        /// Marke fuer den Aufschlag des Aufzugs (ArenaLift).
        /// </summary>
        public const string DropCue = "drop";

        /// <summary>
        /// Startstelle fuer die Vorschau -- ohne Marke ab dem Anfang.
        /// </summary>
        public const string PreviewCue = "preview";

        /// <summary>
        /// Startstelle fuer den Ausschnitt -- ohne Marke ab dem ersten Drittel.
        /// </summary>
        public const string HighlightCue = "highlight";

        /// <summary>
        /// Id is the asset name, and Load finds the track only when it lies directly under
        /// Resources/Music with that name.
        /// </summary>
        public string Id => name;

        [Header("Angaben")]
        [Tooltip("Titel, wie er auf dem Ladebildschirm und spaeter im Shop steht.")]
        [SerializeField]
        private string title;

        [SerializeField]
        private string composer;

        [Tooltip("Dieselben Stufen wie bei den Skins -- bestimmt spaeter den Preis im Shop.")]
        [SerializeField]
        private SkinRarity rarity;

        /// <summary>
        /// Without a title the asset name is shown.
        /// </summary>
        public string Title => string.IsNullOrWhiteSpace(title) ? name : title;
        public string Composer => composer;
        public SkinRarity Rarity => rarity;

        [Tooltip("Optional: Albumcover fuer die Kachel im Loadout (spaeter auch Shop). " +
                 "Wird auf die Kachel zugeschnitten (etwa 4:3), quadratische Bilder " +
                 "verlieren oben und unten etwas. Leer -> Equalizer auf dunklem Grund.")]
        [SerializeField]
        private Texture2D cover;

        public Texture2D Cover => cover;

        [Tooltip("Jeder hat es, ohne Kauf. Muss fuer jedes Standardstueck einer Karte " +
                 "gelten -- im Matchmaking laeuft immer das Standardstueck.")]
        [SerializeField]
        private bool unlockedByDefault;

        public bool UnlockedByDefault => unlockedByDefault;

        [Header("Audio")]
        [Tooltip("Die Grundspur, laeuft immer. Die heutigen Stuecke sind die ruhige Fassung.")]
        [SerializeField]
        private AudioClip baseClip;

        [Tooltip("Zusatzspuren, die bei Gefechten dazukommen (Stufe 2, noch ohne Wirkung). " +
                 "Gleich lang und taktgleich mit der Grundspur, sie werden nur hinzugemischt -- nie ersetzt.")]
        [SerializeField]
        private MusicLayer[] layers = Array.Empty<MusicLayer>();

        public AudioClip BaseClip => baseClip;
        public IReadOnlyList<MusicLayer> Layers => layers;

        [Tooltip("Lautstaerkeausgleich in dB, damit alle Stuecke gleich laut wirken. " +
                 "Negativ = leiser. Mehr als 0 geht nicht ueber die volle Lautstaerke der Quelle hinaus.")]
        [SerializeField, Range(-20f, 0f)]
        private float gainDb;

        /// <summary>
        /// Converts dB to linear volume. -6 dB gives about 0.5 and 0 dB gives 1. The range keeps
        /// Gain at or below 1.
        /// </summary>
        public float Gain => Mathf.Pow(10f, gainDb / 20f);

        [Header("Takt")]
        [Tooltip("Schlaege pro Minute. 0 = kein fester Takt -- dann pulsiert auf der Karte " +
                 "nichts im Takt, und der Aufzug faellt auf seine eigenen Zeiten zurueck.")]
        [SerializeField]
        private float bpm = 128f;

        [Tooltip("Schlaege pro Takt.")]
        [SerializeField, Min(1)]
        private int beatsPerBar = 4;

        [Tooltip("Sekunde, auf der Takt 1, Schlag 1 liegt (der erste Taktanfang, nicht irgendein " +
                 "Schlag). Daran haengt alles, was im Takt laeuft.")]
        [SerializeField]
        private float beatOffset;

        public bool HasBeat => bpm > 0f;
        public float Bpm => bpm;
        /// <summary>
        /// Max also covers values below 1 that reach the field without going through the inspector.
        /// </summary>
        public int BeatsPerBar => Mathf.Max(1, beatsPerBar);
        public float BeatOffset => beatOffset;

        /// <summary>
        /// Ein Taktschlag in Sekunden.
        /// </summary>
        public float BeatLength => HasBeat ? 60f / bpm : 0f;

        /// <summary>
        /// This is 0 without a beat, and HighlightStart checks for that.
        /// </summary>
        public float BarLength => BeatLength * BeatsPerBar;

        /// <summary>
        /// Sekunde im Clip fuer Takt und Schlag -- beide gezaehlt wie in der Musik: ab 1.
        /// Schlag darf krumm sein (2.5 = die zweite Achtel nach Schlag 2).
        /// </summary>
        public float TimeAt(int bar, float beat)
        {
            // Bar and beat count from 1. At 128 bpm, 4 beats per bar and an offset of 0.5, bar 3
            // beat 2.5 lands at 0.5 + 9.5 × 0.46875 = 4.953 s.
            return beatOffset + ((bar - 1) * BeatsPerBar + (beat - 1f)) * BeatLength;
        }

        /// <summary>
        /// Alle Marken mit diesem Namen als Sekunden, aufsteigend. Ohne Takt leer.
        /// </summary>
        public List<float> GetCueTimes(string cueName)
        {
            List<float> times = new List<float>();
            // Cues are stored in bars and beats, so without a tempo they have no time.
            if (!HasBeat) return times;

            foreach (MusicCue cue in cues)
            {
                // Cue names match regardless of case.
                if (string.Equals(cue.name, cueName, StringComparison.OrdinalIgnoreCase))
                    times.Add(TimeAt(Mathf.Max(1, cue.bar), Mathf.Max(1f, cue.beat)));
            }

            // Sorted because the inspector order is arbitrary. Callers take the first entry as the
            // earliest.
            times.Sort();
            return times;
        }

        /// <summary>
        /// Startstelle fuer die Vorschau: die erste "preview"-Marke, sonst der Anfang.
        /// </summary>
        public float PreviewStart
        {
            get
            {
                List<float> times = GetCueTimes(PreviewCue);
                // A negative beatOffset can give a negative time, so it is clamped to 0.
                return times.Count > 0 ? Mathf.Max(0f, times[0]) : 0f;
            }
        }

        /// <summary>
        /// Startstelle fuer den Ausschnitt: die erste "highlight"-Marke, sonst das erste
        /// Drittel des Clips, mit Takt auf die naechste Taktgrenze gerundet.
        /// </summary>
        public float HighlightStart
        {
            get
            {
                List<float> times = GetCueTimes(HighlightCue);
                if (times.Count > 0) return Mathf.Max(0f, times[0]);

                // Without a clip the length is 0, and the fallback becomes 0.
                float length = baseClip ? baseClip.length : 0f;
                float third = length / 3f;
                if (!HasBeat || BarLength <= 0f) return third;

                // Rounds to the nearest bar line. For a 180 s clip at 128 bpm in 4/4 with offset
                // 0.5, the third (60 s) becomes bar 32, which is 60.5 s.
                int bar = Mathf.Max(0, Mathf.RoundToInt((third - beatOffset) / BarLength));
                // This keeps the start at least one second before the clip ends. Clips shorter
                // than a second start at 0.
                return Mathf.Clamp(beatOffset + bar * BarLength, 0f, Mathf.Max(0f, length - 1f));
            }
        }

        [Header("Marken")]
        [Tooltip("Benannte Stellen im Stueck, gezaehlt wie in der Musik: Takt ab 1, Schlag ab 1 " +
                 "(Kommawerte erlaubt, 2.5 = die Achtel nach Schlag 2). Bisher gelesen: " +
                 "\"drop\" (Aufschlag des Aufzugs, ArenaLift).")]
        [SerializeField]
        private MusicCue[] cues = Array.Empty<MusicCue>();

        /// <summary>
        /// Stueck zur Id aus dem Resources-Ordner. Null bei leerer Id oder unbekanntem Stueck.
        /// </summary>
        public static MusicTrack Load(string id)
        {
            // A blank id returns null without calling Resources.
            return string.IsNullOrWhiteSpace(id) ? null : Resources.Load<MusicTrack>(ResourcesFolder + "/" + id);
        }
    }
}
