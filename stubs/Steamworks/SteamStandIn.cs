// Stand-in for the Steam client behind Steamworks.NET (no Steam counterpart): the signed-in user, rich
// presence, recorded overlay calls, the micro-transaction overlay (orders from the backend stand-in) and its test hook, and the lobbies that all game processes
// on this machine share through one JSON file ($ELBEVO_STEAM_DIR or <temp>/elbevo-steam, lobbies.json).
// Each process is one user: name from ELBEVO_STEAM_USER (default "Player"), SteamID derived from the name.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Steamworks
{
    public static class SteamStandIn
    {
        private static readonly Dictionary<string, string> s_richPresence = new Dictionary<string, string>();
        private static readonly List<string> s_overlays = new List<string>();
        private static readonly Dictionary<ulong, (string members, string data)> s_seen = new Dictionary<ulong, (string, string)>();
        private static readonly int s_pid = Environment.ProcessId;

        internal static CSteamID User { get; private set; }
        internal static string Persona { get; private set; } = "Player";

        public static IReadOnlyDictionary<string, string> RichPresence => s_richPresence;
        public static IReadOnlyList<string> Overlays => s_overlays;

        /// <summary>Test hook: whether the overlay approves the orders it is shown. Unpaid (false) unless a test sets it.</summary>
        public static bool AuthorizeMicroTxns;

        private static readonly List<(ulong order, DateTime shown)> s_shownOrders = new List<(ulong, DateTime)>();

        /// <summary>The backend stand-in opens an order for a user by adding its id as a line to
        /// microtxn-&lt;steamId&gt;.txt beside lobbies.json. The overlay shows each order and answers it half a second
        /// later, as a player would, so the game has taken the backend's reply by then.</summary>
        internal static void PollMicroTxns()
        {
            var path = Path.Combine(Path.GetDirectoryName(FilePath), $"microtxn-{User.m_SteamID}.txt");
            if (File.Exists(path))
            {
                try
                {
                    var orders = File.ReadAllLines(path);
                    File.Delete(path);
                    foreach (var order in orders)
                        if (ulong.TryParse(order, out var id)) s_shownOrders.Add((id, DateTime.UtcNow));
                }
                catch (IOException)
                {
                }
            }
            foreach (var answered in s_shownOrders.Where(o => DateTime.UtcNow - o.shown > TimeSpan.FromSeconds(0.5)).ToList())
            {
                s_shownOrders.Remove(answered);
                UnityEngine.Debug.Log($"[Steam stand-in] order {answered.order}: {(AuthorizeMicroTxns ? "authorized" : "not authorized")}");
                SteamAPI.Post(new MicroTxnAuthorizationResponse_t { m_ulOrderID = answered.order, m_bAuthorized = (byte)(AuthorizeMicroTxns ? 1 : 0) });
            }
        }

        internal static void SignIn()
        {
            var name = Environment.GetEnvironmentVariable("ELBEVO_STEAM_USER");
            Persona = string.IsNullOrWhiteSpace(name) ? "Player" : name;
            uint hash = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(Persona)) hash = (hash ^ b) * 16777619;
            User = new CSteamID(76561197960265728UL + (hash & 0x0FFFFFFF));
        }

        internal static void SetRichPresence(string key, string value)
        {
            s_richPresence.TryGetValue(key, out var before);
            if (string.IsNullOrEmpty(value)) s_richPresence.Remove(key);
            else s_richPresence[key] = value;
            if (before != value) UnityEngine.Debug.Log($"[Steam stand-in] rich presence {key}={value}");
        }

        internal static void ClearRichPresence() => s_richPresence.Clear();

        internal static void Overlay(string what)
        {
            s_overlays.Add(what);
            UnityEngine.Debug.Log($"[Steam stand-in] overlay: {what}");
        }

        // ---- shared lobbies ----

        internal sealed class LobbyFile
        {
            public ulong NextLobby;
            public List<LobbyRecord> Lobbies = new List<LobbyRecord>();
        }

        internal sealed class LobbyRecord
        {
            public ulong Id;
            public ulong Owner;
            public ELobbyType Type;
            public bool Joinable = true;
            public int MemberLimit;
            public Dictionary<string, string> Data = new Dictionary<string, string>();
            public List<MemberRecord> Members = new List<MemberRecord>();

            public MemberRecord Member(ulong id) => Members.FirstOrDefault(m => m.Id == id);
        }

        internal sealed class MemberRecord
        {
            public ulong Id;
            public string Name;
            public int Pid;
            public Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        private static string FilePath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("ELBEVO_STEAM_DIR");
                if (string.IsNullOrWhiteSpace(dir)) dir = Path.Combine(Path.GetTempPath(), "elbevo-steam");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "lobbies.json");
            }
        }

        /// <summary>Runs work on the shared file under an exclusive lock; members of ended processes are dropped.</summary>
        internal static T Lobbies<T>(Func<LobbyFile, T> work, bool write)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var stream = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    string text;
                    using (var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, true)) text = reader.ReadToEnd();
                    var file = string.IsNullOrWhiteSpace(text) ? new LobbyFile() : JsonConvert.DeserializeObject<LobbyFile>(text);
                    foreach (var lobby in file.Lobbies) Remove(lobby, lobby.Members.Where(m => !Alive(m.Pid)).ToList());
                    file.Lobbies.RemoveAll(l => l.Members.Count == 0);
                    var result = work(file);
                    if (write)
                    {
                        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(file));
                        stream.SetLength(0);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    return result;
                }
                catch (IOException) when (attempt < 500)
                {
                    Thread.Sleep(5);
                }
            }
        }

        internal static void Lobbies(Action<LobbyFile> work) => Lobbies(f => { work(f); return true; }, true);

        internal static MemberRecord NewMember() => new MemberRecord { Id = User.m_SteamID, Name = Persona, Pid = s_pid };

        /// <summary>Removes members; the first one left becomes owner if the owner went.</summary>
        internal static void Remove(LobbyRecord lobby, List<MemberRecord> members)
        {
            foreach (var member in members) lobby.Members.Remove(member);
            if (lobby.Member(lobby.Owner) == null && lobby.Members.Count > 0) lobby.Owner = lobby.Members[0].Id;
        }

        private static bool Alive(int pid)
        {
            if (pid == s_pid) return true;
            try
            {
                using var process = Process.GetProcessById(pid);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static (string members, string data) Snapshot(LobbyRecord lobby) =>
            (string.Join(",", lobby.Members.Select(m => m.Id)),
             JsonConvert.SerializeObject(new { lobby.Data, Members = lobby.Members.Select(m => new { m.Id, m.Data }) }));

        /// <summary>Remembers the lobby's state so later changes are reported; null forgets it.</summary>
        internal static void Watch(ulong lobbyId, LobbyRecord lobby)
        {
            if (lobby == null) s_seen.Remove(lobbyId);
            else s_seen[lobbyId] = Snapshot(lobby);
        }

        /// <summary>Queues LobbyChatUpdate_t (members) and LobbyDataUpdate_t (lobby or member data) for the
        /// lobbies this user is in, whoever changed them.</summary>
        internal static void PollLobbies()
        {
            if (s_seen.Count == 0) return;
            var now = Lobbies(f => s_seen.Keys.ToDictionary(id => id, id => f.Lobbies.FirstOrDefault(l => l.Id == id)), false);
            foreach (var (id, lobby) in now)
            {
                var before = s_seen[id];
                if (lobby == null || lobby.Member(User.m_SteamID) == null)
                {
                    s_seen.Remove(id);
                    continue;
                }
                var after = Snapshot(lobby);
                s_seen[id] = after;
                if (before.members != after.members) SteamAPI.Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = id });
                if (before.data != after.data) SteamAPI.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = id });
            }
        }

        internal static void LeaveAll()
        {
            foreach (var id in s_seen.Keys.ToList()) SteamMatchmaking.LeaveLobby(new CSteamID(id));
        }
    }
}
