/*
 * Data shapes exchanged with the game API for lobbies, matches, purchases and matchmaking, plus
 * LobbySlots, the static helper for a lobby's row list. Row 0 of that list is the host:
 * CreateDefault or Decode build the rows, AssignPlayers seats the host and the joined players on
 * them, and Encode writes every row after the host as a comma-separated string that Decode reads
 * back. TeamOf reads a bot row's own Team but an open row's player's Team, and FreeTeam picks an
 * unused team from those. BaseCountOf caches each map's base count in a static dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbevo.Core.Maps;

namespace Elbevo.Services.Models.GameApi
{
    public class CreateLobbyDataDto
    {
        public string MapName  { get; set; } = string.Empty;
        /// <summary>Zahl der Basen der Karte.</summary>
        public int    BaseCount { get; set; }
    }

    public class InitPurchaseResultDto
    {
        public long OrderId { get; set; }
    }

    public class ConfirmPurchaseDto
    {
        public long OrderId { get; set; }
        public bool Authorized { get; set; }
    }

    public class CurrencyPurchaseResultDto
    {
        public int Balance { get; set; }
    }

    public class GameServerInfo
    {
        public string Ip { get; set; } = string.Empty;
        public int Port { get; set; }
        public string JoinTicket { get; set; } = string.Empty;
    }

    public class InitPlayerData
    {
        public string PlayerName { get; set; } = string.Empty;
        public int WonGames { get; set; }
        public int Balance { get; set; }
        /// <summary>
        /// These collections and CurrentSkin start as empty instances, so a new object holds no
        /// null here until something assigns one.
        /// </summary>
        public List<string> AvailableSkins { get; set; } = new();
        public SkinDataDto CurrentSkin { get; set; } = new();
        public List<MapInfoDto> AvailableMaps { get; set; } = new();
        public List<string> AvailableMusic { get; set; } = new();
    }

    public class LobbyDto
    {
        public string HostName { get; set; } = string.Empty;
        public Guid HostId { get; set; }
        public string MapName { get; set; } = string.Empty;
        public int NumPlayers { get; set; }
        public int MaxPlayers { get; set; }
    }

    public class LobbyListDto
    {
        /// <summary>
        /// No initializer, unlike the list properties elsewhere here, so a new LobbyListDto holds
        /// null until this is assigned.
        /// </summary>
        public Dictionary<Guid, LobbyDto> Lobbies { get; set; }
    }

    /// <summary>
    /// Ein Platz in der Aufstellung. Ein Spieler trägt sein Team selbst –
    /// <c>Team</c> zählt allein für Bots.
    /// </summary>
    public class LobbySlotDto
    {
        /// <summary>
        /// Type picks which team TeamOf reads: Bot rows use Team, Open rows their Player's team,
        /// and Closed rows none.
        /// </summary>
        public LobbySlotType Type { get; set; }
        public byte Team { get; set; }

        /// <summary>Der Spieler auf diesem Platz, sonst <c>null</c>.</summary>
        public PlayerDto Player { get; set; }

        /// <summary>
        /// Player is a class, so the clone and the original share one PlayerDto object.
        /// </summary>
        public LobbySlotDto Clone()
        {
            return new() { Type = Type, Team = Team, Player = Player };
        }
    }

    /// <summary>
    /// Die Einstellungen einer Lobby.
    /// </summary>
    public class LobbySettingsDto
    {
        public const int UnlimitedDuration = -1;
        /// <summary>
        /// Bounds and defaults for StartElbevo. Nothing in this class clamps the property.
        /// </summary>
        public const int MinStartElbevo = 1;
        public const int MaxStartElbevo = 4;
        public const int DefaultStartElbevo = 1;
        public const int OfflineStartElbevo = 2;

        public byte WeaponSet { get; set; }
        /// <summary>
        /// Starts at 5 minutes; UnlimitedDuration (-1) is a separate constant that nothing here
        /// assigns.
        /// </summary>
        public int MatchDurationMinutes { get; set; } = 5;
        public bool FriendlyFire { get; set; } = true;
        public bool IsPrivate { get; set; }
        /// <summary>
        /// Starts at 1 (DefaultStartElbevo); a value outside 1 to 4 is stored as given.
        /// </summary>
        public int StartElbevo { get; set; } = DefaultStartElbevo;
        public string MusicId { get; set; } = string.Empty;

        public LobbySettingsDto Clone()
        {
            // Bewusst alle Felder -- ein neu hinzugekommenes, das hier fehlt, ginge beim Kopieren verloren.
            return new()
            {
                WeaponSet               = WeaponSet,
                MatchDurationMinutes    = MatchDurationMinutes,
                FriendlyFire            = FriendlyFire,
                IsPrivate               = IsPrivate,
                StartElbevo           = StartElbevo,
                MusicId                 = MusicId,
            };
        }
    }

    /// <summary>
    /// Hilfen für die Aufstellung einer Lobby; die Zahl der Basen je Karte wird zwischengespeichert.
    /// </summary>
    public static class LobbySlots
    {
        /// <summary>
        /// BaseCountOf, the row count in Decode and the bot team parsed in Decode are all capped at
        /// this value of 4.
        /// </summary>
        public const int MaxBases = 4;
        public const int MinBasesToStart = 2;

        private static readonly Dictionary<string, int> s_baseCountCache = new();

        /// <summary>
        /// A null or empty name returns MaxBases without caching; any other name is resolved once
        /// and then served from the cache, even if its map failed to build.
        /// </summary>
        public static int BaseCountOf(string mapName)
        {
            if (string.IsNullOrEmpty(mapName)) return MaxBases;
            if (s_baseCountCache.TryGetValue(mapName, out int cached)) return cached;

            // Spawn points are clamped to 1..4, so six give 4 and zero give 1; a map that fails to
            // build or has no spawn array counts as 4.
            int count = MapCatalog.TryBuild(mapName, out MapData data) && data.SpawnPoints != null
                ? Math.Clamp(data.SpawnPoints.Length, 1, MaxBases)
                : MaxBases;
            s_baseCountCache[mapName] = count;
            return count;
        }

        /// <summary>
        /// Builds an Open host row plus baseCount - 1 rows of otherRows; a baseCount of 1 or less
        /// yields the host row alone.
        /// </summary>
        public static List<LobbySlotDto> CreateDefault(int baseCount, LobbySlotType otherRows)
        {
            var rows = new List<LobbySlotDto> { new() { Type = LobbySlotType.Open } };
            for (var i = 1; i < baseCount; i++)
            {
                // Bots get team i + 1, so baseCount 3 with Bot gives teams 2 and 3 after the host;
                // Open or Closed rows keep team 0.
                rows.Add(new LobbySlotDto
                {
                    Type = otherRows,
                    Team = otherRows == LobbySlotType.Bot ? (byte)(i + 1) : (byte)0,
                });
            }
            return rows;
        }

        // Reihe 0 ist der Host und wird nicht kodiert.
        public static string Encode(IReadOnlyList<LobbySlotDto> rows)
        {
            // Rows host, Bot team 2, Closed, Open encode as "B2,C,O"; any type other than Bot or
            // Closed writes "O".
            return string.Join(",", rows.Skip(1).Select(r => r.Type switch
            {
                LobbySlotType.Bot    => "B" + r.Team,
                LobbySlotType.Closed => "C",
                _                    => "O",
            }));
        }

        /// <summary>
        /// Decode always prepends a fresh Open host row, and none of the rows it returns carries a
        /// player.
        /// </summary>
        public static List<LobbySlotDto> Decode(string raw, int fallbackBaseCount)
        {
            if (string.IsNullOrEmpty(raw))
            {
                // Null or empty input gives fallbackBaseCount (clamped to 1..4) Open rows; a
                // host-only list encodes to an empty string and so comes back this way.
                return CreateDefault(Math.Clamp(fallbackBaseCount, 1, MaxBases), LobbySlotType.Open);
            }

            var rows = new List<LobbySlotDto> { new() { Type = LobbySlotType.Open } };
            foreach (var token in raw.Split(','))
            {
                // Stops once the host row plus three tokens are in, so "B2,C,O,O,B3" keeps only
                // B2, C and O.
                if (rows.Count >= MaxBases) break;
                var t = token.Trim();
                if (t.StartsWith("B", StringComparison.Ordinal))
                {
                    // "B3" gives team 3; "B9", "Bx" and a bare "B" all give 0, because the digits
                    // must parse as a byte no greater than 4.
                    var team = byte.TryParse(t[1..], out var n) && n <= MaxBases ? n : (byte)0;
                    rows.Add(new LobbySlotDto { Type = LobbySlotType.Bot, Team = team });
                }
                else if (t == "C")
                {
                    rows.Add(new LobbySlotDto { Type = LobbySlotType.Closed });
                }
                else
                {
                    // Any other token becomes an Open row, including lowercase "c" or "b2" (the
                    // checks are case-sensitive) and an empty token from ",,".
                    rows.Add(new LobbySlotDto { Type = LobbySlotType.Open });
                }
            }
            return rows;
        }

        public static int OpenCount(IReadOnlyList<LobbySlotDto> rows) =>
            rows.Count(r => r.Type == LobbySlotType.Open);

        /// <summary>
        /// Bots always count; an open row counts only with a seated player, and closed rows never
        /// count.
        /// </summary>
        public static int OccupiedCount(IReadOnlyList<LobbySlotDto> rows) =>
            rows.Count(r => r.Type == LobbySlotType.Bot
                         || (r.Type == LobbySlotType.Open && r.Player is not null));

        public static List<byte> BotTeams(IReadOnlyList<LobbySlotDto> rows) =>
            rows.Where(r => r.Type == LobbySlotType.Bot).Select(r => r.Team).ToList();

        // Der Host auf Reihe 0, die übrigen in Beitrittsfolge auf die offenen Reihen.
        public static void AssignPlayers(IReadOnlyList<LobbySlotDto> rows, PlayerDto host, IEnumerable<PlayerDto> others)
        {
            // Every seat is cleared first, so a player missing from others no longer appears.
            foreach (var r in rows) r.Player = null;
            if (rows.Count == 0) return;

            // The host takes row 0 whatever its type; the others go only onto Open rows from row 1
            // on.
            rows[0].Player = host;
            var slot = 1;
            // Example: rows host, Bot, Open, Open with three others seat the first two on rows 2
            // and 3 and drop the third.
            foreach (var player in others)
            {
                while (slot < rows.Count && rows[slot].Type != LobbySlotType.Open) slot++;
                if (slot >= rows.Count) return; // mehr Spieler als Plätze
                rows[slot++].Player = player;
            }
        }

        // -1, wenn der Spieler nicht in dieser Lobby sitzt.
        public static int RowOf(IReadOnlyList<LobbySlotDto> rows, Guid playerId)
        {
            for (var i = 0; i < rows.Count; i++)
            {
                if (rows[i].Player is not null && rows[i].Player.PlayerId == playerId) return i;
            }
            return -1;
        }

        /// <summary>
        /// Ein noch nicht vergebenes Team; <paramref name="ignoreRow"/> gibt die Reihe frei,
        /// um die es geht -- sonst belegte sie ihr eigenes Team.
        /// </summary>
        public static byte FreeTeam(IReadOnlyList<LobbySlotDto> rows, int preferred, int ignoreRow = -1)
        {
            // Collects the team of every row except ignoreRow; team 0 from empty, closed or
            // teamless rows never counts as taken.
            var taken = new HashSet<int>();
            for (var i = 0; i < rows.Count; i++)
            {
                if (i == ignoreRow) continue;
                var team = TeamOf(rows[i]);
                if (team > 0) taken.Add(team);
            }

            // Teams run from 1 to the row count (at least 1), and preferred is clamped into that
            // range, so 0 becomes 1.
            var maxTeam = Math.Max(1, rows.Count);
            preferred = Math.Clamp(preferred, 1, maxTeam);
            if (!taken.Contains(preferred)) return (byte)preferred;

            // Otherwise the lowest free team: four rows with teams 1 and 3 taken and preferred 3
            // return 2.
            for (var t = 1; t <= maxTeam; t++)
            {
                if (!taken.Contains(t)) return (byte)t;
            }
            return (byte)preferred; // alle belegt
        }

        /// <summary>
        /// A Closed row and an Open row without a player both give 0.
        /// </summary>
        public static byte TeamOf(LobbySlotDto row) => row.Type switch
        {
            LobbySlotType.Bot  => row.Team,
            LobbySlotType.Open => row.Player?.Team ?? 0,
            _                  => 0,
        };
    }

    /// <summary>
    /// Zustand einer Lobby.
    /// </summary>
    public class LobbyStateDto
    {
        public string HostName { get; set; } = string.Empty;
        public Guid HostId { get; set; }

        /// <summary>Aufstellung; Reihe 0 ist der Host.</summary>
        public List<LobbySlotDto> Slots { get; set; } = new();

        /// <summary>
        /// No initializer, so null until assigned, unlike Slots and Settings, which start as new
        /// instances.
        /// </summary>
        public List<PlayerDto> Players { get; set; }

        public LobbySettingsDto Settings { get; set; } = new();

        public Guid LocalPlayerId { get; set; }

        public string MapName { get; set; } = string.Empty;
        public int    MaxPlayers { get; set; }
    }

    public class MapInfoDto
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Anfrage zum Anlegen eines Matches.
    /// </summary>
    public class CreateMatchDto
    {
        public string MapName { get; set; } = string.Empty;

        public int MaxPlayers { get; set; }

        public byte WeaponSet { get; set; }
        public bool FriendlyFire { get; set; } = true;
        public int MatchDurationMinutes { get; set; }

        public int BotCount { get; set; }
    }

    public class SetTeamDto
    {
        public byte Team { get; set; }
    }

    /// <summary>
    /// Startpaket beim Spielstart.
    /// </summary>
    public class StartMatchDto
    {
        /// <summary>
        /// Each member here is nullable or has no initializer, so a new instance carries null in
        /// each until set.
        /// </summary>
        public byte?   WeaponSet           { get; set; }
        public int?    MatchDurationMinutes { get; set; }
        public bool?   FriendlyFire        { get; set; }
        public int?    StartElbevo       { get; set; }
        public List<byte> BotTeams          { get; set; }
        public string  MusicId             { get; set; }

        /// <summary>Die Steam-Ids der Lobby-Mitglieder beim Start.</summary>
        public List<ulong> LobbyMembers { get; set; }
    }

    public class CreateMatchResultDto
    {
        public Guid MatchId { get; set; }
    }

    public class MatchPlayerDto
    {
        public Guid PlayerId { get; set; }
        public ulong? SteamId { get; set; }
        public string PlayerName { get; set; } = string.Empty;
        public byte Team { get; set; }
        public SkinDataDto Skin { get; set; }
    }

    /// <summary>
    /// Zustand eines Matches.
    /// </summary>
    public class MatchStatusDto
    {
        public Guid MatchId { get; set; }
        public string MapName { get; set; } = string.Empty;
        public MatchState State { get; set; }
        public byte WeaponSet { get; set; }
        public int MaxPlayers { get; set; }
        public int MatchDurationMinutes { get; set; }
        public bool FriendlyFire { get; set; }
        public int BotCount { get; set; }
        public List<byte> BotTeams { get; set; } = new();
        public string Ip { get; set; }
        public int? Port { get; set; }
        public string JoinTicket { get; set; }
        public string FailureReason { get; set; }

        public List<MatchPlayerDto> Players { get; set; } = new();
    }

    public class EnqueueDto
    {
        public string Mode { get; set; } = string.Empty;
    }

    public class QueueStatusDto
    {
        /// <summary>
        /// State is a plain string starting at "None"; MatchId stays null until set.
        /// </summary>
        public string State { get; set; } = "None";
        public string Mode { get; set; } = string.Empty;
        public int WaitedSeconds { get; set; }
        public int PlayersSearching { get; set; }
        public Guid? MatchId { get; set; }
    }
}
