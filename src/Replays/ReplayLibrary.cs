using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Elbevo.Replays
{
    /// <summary>The replay folder: where the recorder writes, what the Replays tab lists and opens.</summary>
    public static class ReplayLibrary
    {
        private static string s_folder;

        /// <summary>Defaults to "Replays" under the per-user data path; tests may point it elsewhere.</summary>
        public static string Folder
        {
            get => s_folder ?? Path.Combine(Application.persistentDataPath, "Replays");
            set => s_folder = value;
        }

        /// <summary>Every playable replay, newest first. Files that cannot be read or hold no frame are left out.</summary>
        public static List<ReplaySummary> List()
        {
            var result = new List<ReplaySummary>();
            if (!Directory.Exists(Folder)) return result;

            foreach (var path in Directory.GetFiles(Folder, "*" + ReplayFormat.Extension))
            {
                ReplayReader reader;
                try
                {
                    reader = new ReplayReader(path);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[Replay] {path} unreadable: {e.Message}");
                    continue;
                }

                if (reader.Chunks.Count == 0) continue;

                result.Add(new ReplaySummary
                {
                    complete = reader.Complete,
                    winnerId = reader.WinnerId,
                    teams = reader.Init.PlayerData?.Select(p => p._team).ToArray(),
                    localPlayerId = reader.LocalPlayerId,
                    mapName = reader.Init.MapName,
                    durationTicks = reader.Chunks[reader.Chunks.Count - 1].LastTick - reader.Chunks[0].FirstTick,
                    replayPath = path,
                    RecordedUtc = reader.RecordedUtc,
                });
            }

            return result.OrderByDescending(r => r.RecordedUtc).ToList();
        }

        public static void OpenFolder()
        {
            Directory.CreateDirectory(Folder);
            Application.OpenURL("file://" + Folder);
        }
    }
}
