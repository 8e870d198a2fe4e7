// Stand-in for the game's HTTP backend (no source counterpart; contract in the API clients under
// src/Services/Implementations/Local and Steam/PlatformAuthClient): Steam-ticket sign-in, player data and skins,
// shop and coin purchases, stats, lobby matches and matchmaking. Memory only; every reply is computed from the
// requests. A started match gets a GameServer in this process; its result goes into the stats. The one file it
// writes is how a coin order reaches the Steam stand-in's overlay (as the real backend asks Steam to show it).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Maps;
using PlayerScore = Elbevo.Core.Networking.Types.Lobby.PlayerScore;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Services.Models.GameApi;
using Elbevo.Services.Models.Lobby;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elbevo.Server
{
    public sealed class Backend : IDisposable
    {
        private const int StartCoins = 5000;
        private const int CoinPackage = 500;
        private const int StartRating = 1000;
        private const int ProvisionalGames = 10;
        private const double QuickPlayBotFillSeconds = 3;
        private const string DefaultSkin = "Hellmet";

        private static readonly ShopItem[] Shop =
        {
            new ShopItem(new Guid("11111111-1111-1111-1111-111111111111"), ShopItemKind.Skin, "Prototype", 500),
            new ShopItem(new Guid("22222222-2222-2222-2222-222222222222"), ShopItemKind.Music, "Nachtschicht", 5000),
        };

        private sealed record ShopItem(Guid Id, int Kind, string Name, int Price);

        private sealed class Player
        {
            public Guid Id;
            public ulong SteamId;
            public string Name;
            public int Balance = StartCoins;
            public readonly HashSet<string> Skins = new HashSet<string> { DefaultSkin };
            public readonly HashSet<string> Music = new HashSet<string> { "Elbufer" };
            public SkinDataDto Skin = SkinDataDto.Uniform(DefaultSkin);
            public DateTime MemberSince = DateTime.UtcNow;
            public readonly List<MatchSummaryDto> Matches = new List<MatchSummaryDto>();
            public int Rating = StartRating, Peak = StartRating, RankedGames, RankedWins, RankedLosses;
        }

        private sealed class Member
        {
            public Player Player;
            public byte Team;
            public string Ticket;
        }

        private sealed class Match
        {
            public Guid Id = Guid.NewGuid();
            public string Queue;
            public string MapName;
            public int MaxPlayers, Minutes, BotCount, StartElbevo = LobbySettingsDto.DefaultStartElbevo;
            public byte WeaponSet;
            public bool FriendlyFire = true;
            public string MusicId = string.Empty;
            public List<byte> BotTeams = new List<byte>();
            public MatchState State;
            public string FailureReason;
            public int? Port;
            public GameServer Server;
            public readonly List<Member> Members = new List<Member>();
        }

        private sealed class QueueEntry
        {
            public Player Player;
            public string Mode;
            public DateTime Since = DateTime.UtcNow;
            public Guid? MatchId;
        }

        private sealed class HttpError : Exception
        {
            public readonly int Status;
            public HttpError(int status, string message) : base(message) => Status = status;
        }

        private readonly object _lock = new object();
        private readonly string _address;
        private readonly int _gamePort;
        private readonly int _matchSeconds;
        private readonly Dictionary<ulong, Player> _players = new Dictionary<ulong, Player>();
        private readonly Dictionary<string, Player> _tokens = new Dictionary<string, Player>();
        private readonly Dictionary<long, (Player Buyer, bool Done)> _orders = new Dictionary<long, (Player, bool)>();
        private readonly Dictionary<Guid, Match> _matches = new Dictionary<Guid, Match>();
        private readonly Dictionary<Player, QueueEntry> _queue = new Dictionary<Player, QueueEntry>();
        private long _nextOrder = 1000;

        public Backend(string address, int gamePort, int matchSeconds)
        {
            _address = address;
            _gamePort = gamePort;
            _matchSeconds = matchSeconds;
        }

        public void Dispose()
        {
            lock (_lock)
                foreach (var match in _matches.Values) match.Server?.Dispose();
        }

        /// <summary>Answers one request: status and a body (a string is sent as plain text, anything else as JSON).</summary>
        public (int Status, object Body) Handle(string method, string path, NameValueCollection query, string authorization, string body)
        {
            var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            var ids = segments.Where(s => Guid.TryParse(s, out _)).Select(Guid.Parse).ToList();
            var route = method + " " + string.Join("/", segments.Select(s => Guid.TryParse(s, out _) ? "{id}" : s));
            lock (_lock)
            {
                try
                {
                    if (route == "POST auth/steam") return (200, SignIn(body));
                    var me = authorization != null && authorization.StartsWith("Bearer ") &&
                             _tokens.TryGetValue(authorization.Substring(7), out var p)
                        ? p
                        : throw new HttpError(401, "Nicht angemeldet.");
                    return (200, route switch
                    {
                        "GET player/init" => InitData(me),
                        "POST player/skin" => SetSkin(me, Read<SkinDataDto>(body)),
                        "GET shop" => Offer(me),
                        "POST shop/purchase" => Purchase(me, Read<PurchaseDto>(body).ShopItemId),
                        "POST purchases/init" => InitOrder(me),
                        "POST purchases/confirm" => ConfirmOrder(me, Read<ConfirmPurchaseDto>(body)),
                        "GET stats/me" => Profile(me),
                        "GET stats/players/{id}/matches" => RecentMatches(ids[0], int.TryParse(query["limit"], out var n) ? n : 20),
                        "POST matches" => CreateMatch(me, Read<CreateMatchDto>(body)),
                        "POST matches/{id}/join" => JoinMatch(me, Find(ids[0])),
                        "DELETE matches/{id}/players/me" => LeaveMatch(me, Find(ids[0])),
                        "POST matches/{id}/team" => SetTeam(me, Find(ids[0]), Read<SetTeamDto>(body).Team),
                        "POST matches/{id}/start" => StartMatch(me, Find(ids[0]), Read<StartMatchDto>(body)),
                        "GET matches/{id}" => Status(me, Find(ids[0])),
                        "POST matchmaking/queue" => Enqueue(me, Read<EnqueueDto>(body).Mode),
                        "GET matchmaking/queue" => QueueStatus(me),
                        "DELETE matchmaking/queue" => Dequeue(me),
                        _ => throw new HttpError(404, "Unbekannter Aufruf: " + method + " " + path),
                    });
                }
                catch (Exception e)
                {
                    var status = e is HttpError error ? error.Status : 500;
                    return (status, route == "POST auth/steam" ? e.Message : new { message = e.Message });
                }
            }
        }

        private static T Read<T>(string body) where T : new()
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(body) ?? new T();
            }
            catch (JsonException e)
            {
                throw new HttpError(400, "Ungueltige Anfrage: " + e.Message);
            }
        }

        // ---- sign-in and player ----

        /// <summary>The Steam stand-in's ticket is the hex of UTF-8 "steamId:persona".</summary>
        private object SignIn(string body)
        {
            string text;
            try
            {
                var hex = JObject.Parse(body).GetValue("ticket", StringComparison.OrdinalIgnoreCase)?.ToString();
                text = Encoding.UTF8.GetString(Convert.FromHexString(hex ?? string.Empty));
            }
            catch (Exception e) when (e is FormatException || e is JsonException)
            {
                throw new HttpError(401, "Das Steam-Ticket ist ungueltig.");
            }
            // The Steam ID and the name are read straight from the ticket text, and nothing is
            // checked with Steam. A ticket from Steam's GetAuthSessionTicket is opaque bytes, and
            // a server learns the Steam ID only by verifying it through Steam's Web API.
            var colon = text.IndexOf(':');
            if (colon <= 0 || !ulong.TryParse(text.Substring(0, colon), out var steamId))
                throw new HttpError(401, "Das Steam-Ticket ist ungueltig.");

            if (!_players.TryGetValue(steamId, out var player))
                _players[steamId] = player = new Player { Id = SteamIdGuid.ToGuid(steamId), SteamId = steamId };
            player.Name = text.Substring(colon + 1);
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = player;
            return new { accessToken = token, expiresIn = 3600, playerId = player.Id, playerName = player.Name };
        }

        private static InitPlayerData InitData(Player me) => new InitPlayerData
        {
            PlayerName = me.Name,
            WonGames = me.Matches.Count(m => m.Outcome == "Win"),
            Balance = me.Balance,
            AvailableSkins = me.Skins.ToList(),
            CurrentSkin = me.Skin,
            AvailableMaps = MapCatalog.Names.Select(name => new MapInfoDto
            {
                Name = name,
                DisplayName = MapCatalog.TryBuild(name, out var map) && !string.IsNullOrWhiteSpace(map.DisplayName) ? map.DisplayName : name,
            }).ToList(),
            AvailableMusic = me.Music.ToList(),
        };

        private static SkinDataDto SetSkin(Player me, SkinDataDto requested)
        {
            string Allowed(string skin) => !string.IsNullOrWhiteSpace(skin) && me.Skins.Contains(skin) ? skin : DefaultSkin;
            me.Skin = new SkinDataDto
            {
                Helmet = Allowed(requested.Helmet), Face = Allowed(requested.Face), Body = Allowed(requested.Body),
                Legs = Allowed(requested.Legs), Platform = Allowed(requested.Platform), House = Allowed(requested.House),
            };
            return me.Skin;
        }

        // ---- shop and coins ----

        private static bool Owns(Player me, ShopItem item) => (item.Kind == ShopItemKind.Music ? me.Music : me.Skins).Contains(item.Name);

        private static ShopOfferDto Offer(Player me) => new ShopOfferDto
        {
            Balance = me.Balance,
            Items = Shop.Select(i => new ShopEntryDto { Id = i.Id, Kind = i.Kind, SkinName = i.Name, Price = i.Price, Owned = Owns(me, i) }).ToList(),
        };

        private static PurchaseResultDto Purchase(Player me, Guid itemId)
        {
            var item = Shop.FirstOrDefault(i => i.Id == itemId) ?? throw new HttpError(404, "Dieses Angebot gibt es nicht mehr.");
            if (!Owns(me, item))
            {
                if (me.Balance < item.Price) throw new HttpError(409, "Dafuer reicht dein Guthaben nicht.");
                me.Balance -= item.Price;
                (item.Kind == ShopItemKind.Music ? me.Music : me.Skins).Add(item.Name);
            }
            return new PurchaseResultDto { SkinName = item.Name, Kind = item.Kind, Balance = me.Balance };
        }

        private InitPurchaseResultDto InitOrder(Player me)
        {
            var id = _nextOrder++;
            _orders[id] = (me, false);
            // As the real backend asks Steam to show the order, the order goes to the Steam stand-in's overlay of
            // that user (microtxn-<steamId>.txt beside its lobbies.json).
            var dir = Environment.GetEnvironmentVariable("ELBEVO_STEAM_DIR");
            if (string.IsNullOrWhiteSpace(dir)) dir = Path.Combine(Path.GetTempPath(), "elbevo-steam");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, $"microtxn-{me.SteamId}.txt"), id + Environment.NewLine);
            return new InitPurchaseResultDto { OrderId = id };
        }

        /// <summary>Credits the coins only for an order the platform authorized; an order is settled once.</summary>
        private CurrencyPurchaseResultDto ConfirmOrder(Player me, ConfirmPurchaseDto confirm)
        {
            if (!_orders.TryGetValue(confirm.OrderId, out var order) || order.Buyer != me)
                throw new HttpError(404, "Diese Bestellung gibt es nicht.");
            if (order.Done) throw new HttpError(409, "Diese Bestellung ist schon abgeschlossen.");
            _orders[confirm.OrderId] = (me, true);
            if (confirm.Authorized) me.Balance += CoinPackage;
            return new CurrencyPurchaseResultDto { Balance = me.Balance };
        }

        // ---- stats ----

        private PlayerProfileDto Profile(Player me)
        {
            var m = me.Matches;
            int games = m.Count, wins = m.Count(x => x.Outcome == "Win"), kills = m.Sum(x => x.Kills), deaths = m.Sum(x => x.Deaths);
            var profile = new PlayerProfileDto
            {
                PlayerId = me.Id,
                DisplayName = me.Name,
                MemberSince = me.MemberSince,
                LastMatchAt = m.Count > 0 ? m.Max(x => x.EndedAt) : (DateTime?)null,
                Overall = new StatsSummaryDto
                {
                    Games = games, Wins = wins, Losses = m.Count(x => x.Outcome == "Loss"), Draws = m.Count(x => x.Outcome == "Draw"),
                    Kills = kills, Deaths = deaths, LeftEarly = m.Count(x => x.LeftEarly), SecondsPlayed = m.Sum(x => (long)x.DurationSeconds),
                    WinRate = games > 0 ? (double)wins / games : 0, KillDeathRatio = deaths > 0 ? (double)kills / deaths : kills,
                },
            };
            if (me.RankedGames > 0)
            {
                var provisional = me.RankedGames < ProvisionalGames;
                profile.Ratings.Add(new RatingDto
                {
                    Rating = me.Rating, Peak = me.Peak, Games = me.RankedGames, Wins = me.RankedWins, Losses = me.RankedLosses,
                    IsProvisional = provisional,
                    Rank = provisional ? (int?)null : 1 + _players.Values.Count(p => p.RankedGames >= ProvisionalGames && p.Rating > me.Rating),
                    Pool = provisional ? "provisional" : me.Rating < 1100 ? "bronze" : me.Rating < 1300 ? "silver" : "gold",
                });
            }
            return profile;
        }

        private List<MatchSummaryDto> RecentMatches(Guid playerId, int limit)
        {
            var player = _players.Values.FirstOrDefault(p => p.Id == playerId) ?? throw new HttpError(404, "Diesen Spieler gibt es nicht.");
            return player.Matches.OrderByDescending(m => m.EndedAt).Take(limit).ToList();
        }

        /// <summary>Called by a GameServer (its own thread) at the end of its match; null when nobody came.</summary>
        private void Record(Match match, GameServer.Result result)
        {
            lock (_lock)
            {
                match.Server = null;
                if (result == null) return;
                var bases = new Dictionary<Member, PlayerScore>();
                foreach (var member in match.Members)
                    bases[member] = result.Scores.FirstOrDefault(s => s._baseId == match.Members.IndexOf(member) + 1);
                var winnerTeam = result.WinnerId == 0 ? 0 : TeamOfBase(match, result.WinnerId);
                var teamSizes = Enumerable.Range(1, match.Members.Count + match.BotTeams.Count).GroupBy(b => TeamOfBase(match, (byte)b)).Select(g => g.Count());

                var summaries = new Dictionary<Member, MatchSummaryDto>();
                foreach (var member in match.Members)
                {
                    var left = result.LeftTickets.Contains(member.Ticket);
                    var outcome = left ? "Loss" : winnerTeam == 0 ? "Draw" : TeamOf(match, member) == winnerTeam ? "Win" : "Loss";
                    summaries[member] = new MatchSummaryDto
                    {
                        MatchId = match.Id, EndedAt = DateTime.UtcNow, DurationSeconds = result.Ticks / GameServer.TickRate,
                        MapName = match.MapName, Queue = match.Queue, Format = string.Join("v", teamSizes),
                        EndReason = result.Reason.ToString(), Outcome = outcome, Placement = null,
                        Kills = bases[member]._kills, Deaths = bases[member]._deaths, LeftEarly = left, RatingChange = null,
                    };
                }
                if (match.Queue == nameof(MatchmakingMode.Ranked1v1) && match.Members.Count == 2) Rate(summaries);
                foreach (var pair in summaries) pair.Key.Player.Matches.Add(pair.Value);
            }
        }

        /// <summary>Elo (K 32) for a 1v1.</summary>
        private static void Rate(Dictionary<Member, MatchSummaryDto> summaries)
        {
            var (a, b) = (summaries.Keys.First(), summaries.Keys.Last());
            var scoreA = summaries[a].Outcome == "Win" ? 1.0 : summaries[a].Outcome == "Draw" ? 0.5 : 0.0;
            var expectedA = 1 / (1 + Math.Pow(10, (b.Player.Rating - a.Player.Rating) / 400.0));
            var change = (int)Math.Round(32 * (scoreA - expectedA));
            foreach (var (member, delta) in new[] { (a, change), (b, -change) })
            {
                var p = member.Player;
                p.Rating += delta;
                p.Peak = Math.Max(p.Peak, p.Rating);
                p.RankedGames++;
                if (summaries[member].Outcome == "Win") p.RankedWins++;
                if (summaries[member].Outcome == "Loss") p.RankedLosses++;
                summaries[member].RatingChange = delta;
            }
        }

        // ---- lobby matches ----

        private Match Find(Guid id) => _matches.TryGetValue(id, out var match) ? match : throw new HttpError(404, "Diese Partie gibt es nicht.");

        private static Member MemberOf(Match match, Player me) => match.Members.FirstOrDefault(m => m.Player == me);

        private static byte FreeTeam(Match match)
        {
            byte team = 1;
            while (match.Members.Any(m => m.Team == team)) team++;
            return team;
        }

        private CreateMatchResultDto CreateMatch(Player me, CreateMatchDto create)
        {
            var match = new Match
            {
                Queue = "Lobby", MapName = create.MapName, MaxPlayers = create.MaxPlayers, WeaponSet = create.WeaponSet,
                FriendlyFire = create.FriendlyFire, Minutes = create.MatchDurationMinutes, BotCount = create.BotCount,
            };
            match.Members.Add(new Member { Player = me, Team = 1 });
            _matches[match.Id] = match;
            return new CreateMatchResultDto { MatchId = match.Id };
        }

        private static object JoinMatch(Player me, Match match)
        {
            if (MemberOf(match, me) != null) return new { };
            if (match.State != MatchState.Waiting) throw new HttpError(409, "Die Partie hat schon begonnen.");
            if (match.Members.Count + match.BotCount >= match.MaxPlayers) throw new HttpError(409, "Die Partie ist voll.");
            match.Members.Add(new Member { Player = me, Team = FreeTeam(match) });
            return new { };
        }

        /// <summary>Before the start a player leaves the list; afterwards the game server counts the departure.</summary>
        private object LeaveMatch(Player me, Match match)
        {
            if (match.State != MatchState.Waiting) return new { };
            match.Members.RemoveAll(m => m.Player == me);
            if (match.Members.Count == 0) _matches.Remove(match.Id);
            return new { };
        }

        private static object SetTeam(Player me, Match match, byte team)
        {
            var member = MemberOf(match, me) ?? throw new HttpError(403, "Du spielst in dieser Partie nicht mit.");
            member.Team = team;
            return new { };
        }

        private object StartMatch(Player me, Match match, StartMatchDto start)
        {
            if (MemberOf(match, me) == null) throw new HttpError(403, "Du spielst in dieser Partie nicht mit.");
            if (match.State != MatchState.Waiting) throw new HttpError(409, "Die Partie hat schon begonnen.");
            match.WeaponSet = start.WeaponSet ?? match.WeaponSet;
            match.Minutes = start.MatchDurationMinutes ?? match.Minutes;
            match.FriendlyFire = start.FriendlyFire ?? match.FriendlyFire;
            match.StartElbevo = start.StartElbevo ?? match.StartElbevo;
            match.MusicId = start.MusicId ?? string.Empty;
            if (start.BotTeams != null) match.BotTeams = start.BotTeams;
            match.BotCount = match.BotTeams.Count;
            // Only who is still in the Steam lobby plays.
            if (start.LobbyMembers != null) match.Members.RemoveAll(m => !start.LobbyMembers.Contains(m.Player.SteamId));
            Allocate(match);
            return new { };
        }

        private MatchStatusDto Status(Player me, Match match) => new MatchStatusDto
        {
            MatchId = match.Id, MapName = match.MapName, State = match.State, WeaponSet = match.WeaponSet,
            MaxPlayers = match.MaxPlayers, MatchDurationMinutes = match.Minutes, FriendlyFire = match.FriendlyFire,
            BotCount = match.BotCount, BotTeams = match.BotTeams,
            Ip = match.State == MatchState.Ready ? _address : null, Port = match.Port,
            JoinTicket = MemberOf(match, me)?.Ticket, FailureReason = match.FailureReason,
            Players = match.Members.Select(m => new MatchPlayerDto
            {
                PlayerId = m.Player.Id, SteamId = m.Player.SteamId, PlayerName = m.Player.Name, Team = m.Team, Skin = m.Player.Skin,
            }).ToList(),
        };

        // ---- game server allocation ----

        /// <summary>Bases: the members in order, then the bots; team 0 becomes the base's own number.</summary>
        private static byte TeamOfBase(Match match, byte baseId)
        {
            var i = baseId - 1;
            var team = i < match.Members.Count ? match.Members[i].Team : match.BotTeams[i - match.Members.Count];
            return team != 0 ? team : baseId;
        }

        private static byte TeamOf(Match match, Member member) => TeamOfBase(match, (byte)(match.Members.IndexOf(member) + 1));

        private void Allocate(Match match)
        {
            match.State = MatchState.Allocating;
            var slots = new List<GameServer.Slot>();
            for (var i = 0; i < match.Members.Count + match.BotTeams.Count; i++)
            {
                var id = (byte)(i + 1);
                var member = i < match.Members.Count ? match.Members[i] : null;
                if (member != null) member.Ticket = Guid.NewGuid().ToString("N");
                var skin = member?.Player.Skin;
                slots.Add(new GameServer.Slot
                {
                    Ticket = member?.Ticket,
                    Data = new PlayerData
                    {
                        Id = id, Name = member?.Player.Name ?? $"Bot {i + 1 - match.Members.Count}", Team = TeamOfBase(match, id),
                        IsBot = member == null, IsReady = member == null,
                        HelmetName = skin?.Helmet, FaceName = skin?.Face, BodyName = skin?.Body,
                        LegsName = skin?.Legs, PlatformName = skin?.Platform, HouseName = skin?.House,
                    },
                });
            }

            // Minutes as the lobby sets them: 0 the default 5, negative no limit.
            var maxTicks = _matchSeconds > 0 ? _matchSeconds * GameServer.TickRate
                : match.Minutes < 0 ? 0 : (match.Minutes == 0 ? 5 : match.Minutes) * 60 * GameServer.TickRate;
            try
            {
                match.Server = new GameServer(_address, _gamePort, match.MapName, (WeaponSetId)match.WeaponSet, maxTicks,
                    match.FriendlyFire, (byte)match.StartElbevo, match.MusicId, slots, result => Record(match, result));
                match.Port = match.Server.Port;
                match.State = MatchState.Ready;
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
            {
                match.State = MatchState.Failed;
                match.FailureReason = "Es konnte kein Spielserver zugeteilt werden: " + e.Message;
            }
        }

        // ---- matchmaking ----

        private QueueStatusDto Enqueue(Player me, string mode)
        {
            if (!Enum.TryParse<MatchmakingMode>(mode, out _)) throw new HttpError(400, "Unbekannter Modus: " + mode);
            _queue[me] = new QueueEntry { Player = me, Mode = mode };
            return QueueStatus(me);
        }

        private object Dequeue(Player me)
        {
            _queue.Remove(me);
            return new { };
        }

        private QueueStatusDto QueueStatus(Player me)
        {
            RunMatchmaking();
            if (!_queue.TryGetValue(me, out var entry)) return new QueueStatusDto { State = "None" };
            return new QueueStatusDto
            {
                State = entry.MatchId.HasValue ? "Matched" : "Searching",
                Mode = entry.Mode,
                WaitedSeconds = (int)(DateTime.UtcNow - entry.Since).TotalSeconds,
                PlayersSearching = _queue.Values.Count(e => e.Mode == entry.Mode && !e.MatchId.HasValue),
                MatchId = entry.MatchId,
            };
        }

        /// <summary>Ranked1v1 pairs two players. QuickPlay takes everyone searching up to the map's bases as soon as
        /// two search or the first has waited a few seconds; bots fill the other bases.</summary>
        private void RunMatchmaking()
        {
            var mapName = MapCatalog.Names.First();
            foreach (var mode in new[] { nameof(MatchmakingMode.QuickPlay), nameof(MatchmakingMode.Ranked1v1) })
            {
                while (true)
                {
                    var waiting = _queue.Values.Where(e => e.Mode == mode && !e.MatchId.HasValue).OrderBy(e => e.Since).ToList();
                    var ranked = mode == nameof(MatchmakingMode.Ranked1v1);
                    var bases = ranked ? 2 : LobbySlots.BaseCountOf(mapName);
                    var due = ranked ? waiting.Count >= 2
                        : waiting.Count >= 2 || (waiting.Count == 1 && (DateTime.UtcNow - waiting[0].Since).TotalSeconds >= QuickPlayBotFillSeconds);
                    if (!due) break;

                    var players = waiting.Take(bases).ToList();
                    var match = new Match { Queue = mode, MapName = mapName, MaxPlayers = bases };
                    foreach (var entry in players) match.Members.Add(new Member { Player = entry.Player, Team = FreeTeam(match) });
                    for (var i = players.Count; i < bases; i++) match.BotTeams.Add((byte)(i + 1));
                    match.BotCount = match.BotTeams.Count;
                    _matches[match.Id] = match;
                    foreach (var entry in players) entry.MatchId = match.Id;
                    Allocate(match);
                }
            }
        }
    }
}
