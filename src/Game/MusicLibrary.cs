using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Alle <see cref="MusicTrack"/> unter <c>Resources/Music</c> plus die Menge der Stuecke, die
    /// der Spieler besitzt. Ein Stueck ist frei, wenn es standardmaessig freigeschaltet ist oder
    /// in dieser Menge steht.
    /// </summary>
    public static class MusicLibrary
    {
        /// <summary>
        /// Holds only non-blank ids. Duplicates collapse because it is a set.
        /// </summary>
        private static readonly HashSet<string> Owned = new();

        public static void SetOwned(IEnumerable<string> trackIds)
        {
            // Replaces the whole set. Null leaves it empty.
            Owned.Clear();
            if (trackIds != null)
                Owned.UnionWith(trackIds.Where(id => !string.IsNullOrWhiteSpace(id)));
        }

        /// <summary>
        /// Ein weiteres Stueck freischalten, ohne den Rest abzuwaehlen.
        /// </summary>
        public static void AddOwned(string trackId)
        {
            if (!string.IsNullOrWhiteSpace(trackId))
                Owned.Add(trackId);
        }

        /// <summary>id (<see cref="MusicTrack.Id"/>) → Asset, null wenn unbekannt.</summary>
        public static MusicTrack Find(string id)
        {
            // If ids are duplicated, the first track in title order wins.
            return string.IsNullOrWhiteSpace(id) ? null : All.FirstOrDefault(t => t.Id == id);
        }

        static MusicTrack[] _all;
        /// <summary>
        /// Loaded once, on first access, and then cached. Sorted by title with the current culture,
        /// ignoring case.
        /// </summary>
        public static IReadOnlyList<MusicTrack> All => _all ??= Resources.LoadAll<MusicTrack>(MusicTrack.ResourcesFolder)
            .OrderBy(t => t.Title, System.StringComparer.CurrentCultureIgnoreCase).ToArray();

        /// <summary>
        /// A null or destroyed track is never unlocked.
        /// </summary>
        public static bool IsUnlocked(MusicTrack track) => track && (track.UnlockedByDefault || Owned.Contains(track.Id));
        public static List<MusicTrack> Unlocked() => All.Where(IsUnlocked).ToList();
    }
}
