using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.Services.Models.Lobby;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    /// <summary>
    /// Die gemeinsame Partie-Logik (<see cref="IMatchFlow"/>). Kennt keine Oberflaeche: alle Daten kommen
    /// aus <see cref="ILobbyService"/> und <see cref="IMatchApiClient"/>. Der Host schreibt dafuer
    /// Lobby-Daten, die Mitglieder lesen sie.
    /// </summary>
    public class MatchFlowService : IMatchFlow, IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan PollTimeout = TimeSpan.FromMinutes(2);

        /// <summary>Wie lange auf noch nicht eingetragene Mitglieder gewartet wird.</summary>
        private static readonly TimeSpan StartRegistrationRetryDelay = TimeSpan.FromMilliseconds(300);

        private const int StartRegistrationAttempts = 10;

        /// <summary>
        /// Die pro Mitglied (SteamId) gepufferten Skins.
        /// </summary>
        private readonly Dictionary<ulong, SkinDataDto> _skinsBySteamId = new Dictionary<ulong, SkinDataDto>();

        /// <summary>
        /// Wie lange (und wie oft) gewartet wird, bis der Server die Skins aller Mitspieler liefert.
        /// </summary>
        private static readonly TimeSpan SkinRefreshRetryDelay = TimeSpan.FromSeconds(1);

        private const int SkinRefreshAttempts = 5;

        private readonly ILobbyService _lobby;
        private readonly IMatchApiClient _matchApi;
        private readonly IDiscordService _discord;
        private Guid _matchId;
        private CancellationTokenSource _pollCancellation;
        private bool _pollingStarted;
        private bool _pendingInviteTaken;

        // Jede Skinabfrage bekommt eine Laufnummer; kommt eine neue hinzu, sieht sich die alte als
        // veraltet und bricht ab, statt die neuere Liste zu ueberschreiben.
        private int _skinRefreshGeneration;

        /// <summary>
        /// Ob der lokale Nutzer die Lobby absichtlich verlaesst. Dann meldet <see cref="HandleLobbyLeft"/>
        /// kein Schliessen der Lobby.
        /// </summary>
        private bool _leavingDeliberately;

        /// <summary>
        /// Welches Lobby-Mitglied der Gastgeber ist -- nur DESSEN Abgang schliesst unsere Lobby.
        /// </summary>
        private ulong _lobbyHostSteamId;

        public MatchFlowService(ILobbyService lobby, IMatchApiClient matchApi, IDiscordService discord)
        {
            _lobby = lobby;
            _matchApi = matchApi;
            _discord = discord;

            _lobby.OnMembersChanged += HandleMembersChanged;
            _lobby.OnLobbyDataChanged += HandleLobbyDataChanged;
            _lobby.OnLobbyLeft += HandleLobbyLeft;
            _lobby.OnJoinRequested += HandleJoinRequested;
        }

        public bool IsHost => _lobby.IsOwner;
        public bool IsInLobby => _lobby.IsInLobby;
        public bool IsSteamAvailable => _lobby.IsAvailable;

        public bool SupportsOpenSlots => true;

        public bool SupportsUnlimitedDuration => false;

        /// <summary>
        /// Das Hellmet-Startguthaben und die Musik werden beim Start an den Gameserver uebergeben.
        /// </summary>
        public bool SupportsStartElbevo => true;

        public string LocalDisplayName => _lobby.LocalDisplayName;

        public event Action<LobbyStateDto> OnLobbyStateChanged;
        public event Action OnHostStarted;
        public event Action<GameServerInfo> OnGameAllocated;
        public event Action OnLobbyClosed;
        public event Action<string> OnMatchFailed;
        public event Action<Guid> OnInviteAccepted;

        /// <summary>
        /// Liest den Beitritts-Parameter, mit dem Steam das Spiel zu einer Einladung startet
        /// (<c>+connect_lobby &lt;SteamID64&gt;</c>). Nur der erste Aufruf kann eine Einladung melden.
        /// </summary>
        public bool TryTakePendingInvite(out Guid lobbyId)
        {
            lobbyId = Guid.Empty;
            if (_pendingInviteTaken)
                return false;
            // The flag is set before parsing, so a missing or malformed argument also uses up the
            // single chance.
            _pendingInviteTaken = true;

            string[] args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so args[i + 1] always exists.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "+connect_lobby")
                    continue;

                // Only the first "+connect_lobby" counts; an unparsable value or zero ends the
                // search without a match.
                if (!ulong.TryParse(args[i + 1], out ulong steamId) || steamId == 0)
                    return false;
                lobbyId = SteamIdGuid.ToGuid(steamId);
                return true;
            }
            return false;
        }

        public void OpenFriendsOverlay() => _lobby.OpenFriendsOverlay();

        public async Task HostAsync(string mapName, int baseCount)
        {
            // The base count is kept within 1..4 before it reaches the match API and the slot
            // table.
            baseCount = Math.Clamp(baseCount, 1, LobbySlots.MaxBases);
            LobbySettingsDto settings = new LobbySettingsDto();
            List<LobbySlotDto> rows = LobbySlots.CreateDefault(baseCount, LobbySlotType.Open);

            // The match is created before the lobby, so its id can be written into the lobby data
            // right away.
            _matchId = await _matchApi.CreateMatch(mapName, baseCount, settings.WeaponSet, settings.MatchDurationMinutes, settings.FriendlyFire, 0);

            await _lobby.CreateAsync(ToVisibility(settings.IsPrivate), LobbySlots.OpenCount(rows));

            _lobby.SetData("map", mapName);
            _lobby.SetData("match", _matchId.ToString());
            WriteSlots(rows);
            WriteSettings(settings);
            _lobby.SetMemberData("team", "1");

            _lobbyHostSteamId = _lobby.LocalSteamId;
            RaiseLobbyState(); // kein weiteres MemberEntered von Steam
        }

        private static LobbyVisibility ToVisibility(bool isPrivate) =>
            isPrivate ? LobbyVisibility.FriendsOnly : LobbyVisibility.Public;

        // ---------------------------------------------------------- Slot-Tabelle

        public Task SetSlotAsync(int row, LobbySlotType type, byte team)
        {
            if (!_lobby.IsOwner)
                return Task.CompletedTask;

            List<LobbySlotDto> rows = ReadSlots();
            // Row 0 holds the host. Rows outside the table are ignored, not reported.
            if (row < 1 || row >= rows.Count)
                return Task.CompletedTask; // der Gastgeber ist nicht umstellbar

            List<LobbySlotDto> next = rows.Select(r => r.Clone()).ToList();
            next[row].Type = type;
            // Every row type except Bot is stored without a team.
            next[row].Team = 0;
            if (type == LobbySlotType.Bot)
            {
                // Bots bekommen das gewaehlte oder ein freies Team.
                next[row].Team = team != 0 ? team : LobbySlots.FreeTeam(WithPlayers(next), row + 1, row);
            }

            // Es muessen mindestens so viele offene Plaetze bleiben, wie Mitglieder in der Lobby sind.
            if (LobbySlots.OpenCount(next) < _lobby.GetMembers().Count)
                throw new InvalidOperationException(Localization.Get("lobby.error.slotoccupied"));

            WriteSlots(next);
            RaiseLobbyState();
            return Task.CompletedTask;
        }

        public Task SetLobbySettingsAsync(LobbySettingsDto settings)
        {
            if (!_lobby.IsOwner || settings == null)
                return Task.CompletedTask;

            LobbySettingsDto current = ReadSettings();
            // The current settings are read before the write so the visibility change can be
            // detected.
            WriteSettings(settings);

            // Die Sichtbarkeit oeffnet die Lobby (Lobby-Verzeichnis) oder schliesst sie.
            if (current.IsPrivate != settings.IsPrivate)
                _lobby.SetVisibility(ToVisibility(settings.IsPrivate));

            RaiseLobbyState();
            return Task.CompletedTask;
        }

        // ----------------------------------------------------- Hilfsmethoden

        private void WriteSlots(IReadOnlyList<LobbySlotDto> rows)
        {
            int open = LobbySlots.OpenCount(rows);
            _lobby.SetData("slots", LobbySlots.Encode(rows));

            // The advertised maximum and the member limit both follow the open count. For example,
            // 4 rows with one Bot give 3.
            _lobby.SetData("maxplayers", open.ToString());
            _lobby.SetMemberLimit(open);
        }

        private List<LobbySlotDto> ReadSlots()
        {
            string map = _lobby.GetData("map");
            int baseCount = LobbySlots.BaseCountOf(map);
            return LobbySlots.Decode(_lobby.GetData("slots"), baseCount);
        }

        private void WriteSettings(LobbySettingsDto settings)
        {
            _lobby.SetData("weaponset", settings.WeaponSet.ToString());
            _lobby.SetData("duration", settings.MatchDurationMinutes.ToString());
            _lobby.SetData("ff", settings.FriendlyFire ? "1" : "0");
            _lobby.SetData("private", settings.IsPrivate ? "1" : "0");
            _lobby.SetData("startelbevo", settings.StartElbevo.ToString());
            _lobby.SetData("music", settings.MusicId ?? string.Empty);
        }

        private LobbySettingsDto ReadSettings()
        {
            // Missing or unparsable values fall back to the defaults. IsPrivate is true only for
            // exactly "1".
            LobbySettingsDto defaults = new LobbySettingsDto();
            string ff = _lobby.GetData("ff");
            return new LobbySettingsDto
            {
                WeaponSet = byte.TryParse(_lobby.GetData("weaponset"), out byte ws) ? ws : defaults.WeaponSet,
                MatchDurationMinutes = int.TryParse(_lobby.GetData("duration"), out int dur) ? dur : defaults.MatchDurationMinutes,
                FriendlyFire = string.IsNullOrEmpty(ff) ? defaults.FriendlyFire : ff == "1",
                IsPrivate = _lobby.GetData("private") == "1",
                StartElbevo = int.TryParse(_lobby.GetData("startelbevo"), out int startElbevo)
                    ? Math.Clamp(startElbevo, LobbySettingsDto.MinStartElbevo, LobbySettingsDto.MaxStartElbevo)
                    : defaults.StartElbevo,
                MusicId = _lobby.GetData("music") ?? string.Empty,
            };
        }

        /// <summary>
        /// Belegt die Plaetze mit den wirklichen Mitgliedern -- <b>zum Anzeigen</b>, nicht zum Speichern.
        /// </summary>
        private List<LobbySlotDto> WithPlayers(List<LobbySlotDto> rows)
        {
            var (host, others) = BuildPlayers();
            LobbySlots.AssignPlayers(rows, host, others);
            return rows;
        }

        public async Task JoinAsync(Guid lobbyId)
        {
            bool joined = await _lobby.JoinAsync(SteamIdGuid.FromGuid(lobbyId));
            if (!joined)
                throw new InvalidOperationException("Der Lobby konnte nicht beigetreten werden.");

            // The match id comes from the "match" value the host wrote in HostAsync.
            if (!Guid.TryParse(_lobby.GetData("match"), out _matchId))
            {
                LeaveLobbyDeliberately(); // die Lobby nicht offenlassen
                throw new InvalidOperationException("Diese Lobby gehoert zu keiner gueltigen Partie.");
            }

            // Gelingt die Anmeldung bei der Partie nicht, die Lobby wieder verlassen.
            try
            {
                await _matchApi.JoinMatch(_matchId);
            }
            catch
            {
                // The id is cleared before leaving so no skin refresh or start uses the failed
                // match.
                _matchId = Guid.Empty;
                LeaveLobbyDeliberately();
                throw;
            }

            // The owner's SteamId is recorded so CloseIfHostLeft can tell the host's departure
            // from other members'.
            _lobbyHostSteamId = _lobby.GetMembers().FirstOrDefault(m => m.IsOwner).SteamId;
            RaiseLobbyState(); // kein MemberEntered fuer den eigenen Beitritt
            await ClaimDefaultTeamAsync();
            RefreshSkins(); // die Skins der schon anwesenden Mitspieler holen
        }

        public async Task LeaveAsync()
        {
            StopPolling();

            // The lobby is left and local state cleared before the API call, so a failing
            // LeaveMatch still leaves the client out of the lobby.
            Guid matchId = _matchId;
            _matchId = Guid.Empty;
            _lobbyHostSteamId = 0;
            ResetSkins();
            LeaveLobbyDeliberately();
            _discord.PublishMenuStatus();

            if (matchId != Guid.Empty)
                await _matchApi.LeaveMatch(matchId);
        }

        /// <summary>
        /// Waehlt fuer den eigenen Platz ein freies Startteam. Fehler werden nur protokolliert.
        /// </summary>
        private async Task ClaimDefaultTeamAsync()
        {
            // Players are placed into the slots first, so the own row can be found by player id.
            List<LobbySlotDto> rows = WithPlayers(ReadSlots());
            int row = LobbySlots.RowOf(rows, SteamIdGuid.ToGuid(_lobby.LocalSteamId));
            if (row < 0)
                return; // noch kein belegter Platz

            // The free team search uses row + 1 and the row itself, as SetSlotAsync does for bots.
            byte team = LobbySlots.FreeTeam(rows, row + 1, row);
            try
            {
                await SetTeamAsync(team);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[MatchFlow] Startteam {team} nicht gesetzt: {e.Message}");
            }
        }

        public async Task StartAsync()
        {
            if (_matchId == Guid.Empty)
                throw new InvalidOperationException("Es laeuft keine Partie.");

            // Waehrend des Starts keine neuen Mitglieder zulassen.
            _lobby.SetJoinable(false);

            try
            {
                await WaitUntilAllMembersRegisteredAsync();

                LobbySettingsDto settings = ReadSettings(); // genau das, was der Gastgeber eingestellt hat

                await _matchApi.StartMatch(_matchId, new StartMatchDto
                {
                    WeaponSet            = settings.WeaponSet,
                    MatchDurationMinutes = settings.MatchDurationMinutes,
                    FriendlyFire         = settings.FriendlyFire,
                    StartElbevo        = settings.StartElbevo,
                    BotTeams             = LobbySlots.BotTeams(ReadSlots()),
                    MusicId              = settings.MusicId,
                    LobbyMembers = LobbyMemberIds(),
                });
            }
            catch
            {
                // Start gescheitert: die Lobby wieder oeffnen.
                _lobby.SetJoinable(true);
                throw;
            }

            // "started" is written only after StartMatch succeeded. Guests react to this value in
            // HandleLobbyDataChanged and begin polling themselves.
            _lobby.SetData("started", "1");
            OnHostStarted?.Invoke();
            BeginPolling();
        }

        /// <summary>
        /// Wartet, bis der Gameserver jeden Lobby-Besucher an dieser Partie gesehen hat, und gibt
        /// nach einigen Versuchen mit einem Fehler auf.
        /// </summary>
        private async Task WaitUntilAllMembersRegisteredAsync()
        {
            for (int attempt = 0; ; attempt++)
            {
                MatchStatusDto status = await _matchApi.GetStatus(_matchId);
                List<LobbyMember> missing = MembersMissingFrom(status);
                if (missing.Count == 0)
                    return;

                // There are at most StartRegistrationAttempts status calls. With 10 attempts and
                // 300 ms pauses, that is 9 pauses, about 2.7 s, before the error lists the missing
                // names.
                if (attempt + 1 >= StartRegistrationAttempts)
                    throw new InvalidOperationException(
                        Localization.Get("lobby.error.notregistered").Replace("{0}", string.Join(", ", missing.Select(m => m.DisplayName))));
                await Task.Delay(StartRegistrationRetryDelay);
            }
        }

        /// <summary>
        /// Die SteamIds der Lobby-Mitglieder; ohne Mitglieder <c>null</c>.
        /// </summary>
        private List<ulong> LobbyMemberIds()
        {
            IReadOnlyList<LobbyMember> members = _lobby.GetMembers();
            // Callers receive null, not an empty list, when the lobby has no members.
            return members.Count > 0 ? members.Select(m => m.SteamId).ToList() : null;
        }

        /// <summary>
        /// Die Lobby-Mitglieder, die der Gameserver noch nicht an dieser Partie kennt -- anhand der
        /// SteamIds. Fehlt dem Server eine SteamId, zaehlt nur die Anzahl.
        /// </summary>
        private List<LobbyMember> MembersMissingFrom(MatchStatusDto status)
        {
            IReadOnlyList<LobbyMember> members = _lobby.GetMembers();
            List<MatchPlayerDto> registered = status?.Players ?? new List<MatchPlayerDto>();

            // If even one registered player has no SteamId, names cannot be matched. The check
            // falls back to counts: either every member is reported missing, or none are.
            if (registered.Any(p => !p.SteamId.HasValue))
                return registered.Count < members.Count ? members.ToList() : new List<LobbyMember>();

            HashSet<ulong> ids = new HashSet<ulong>(registered.Select(p => p.SteamId.Value));
            return members.Where(m => !ids.Contains(m.SteamId)).ToList();
        }

        public async Task<LobbyListDto> GetLobbyListAsync()
        {
            // At most 50 lobbies are requested. Entries are keyed by lobby id, so a duplicate id
            // keeps the last one.
            IReadOnlyList<LobbyInfo> lobbies = await _lobby.GetListAsync(50);
            Dictionary<Guid, LobbyDto> map = new Dictionary<Guid, LobbyDto>();
            foreach (LobbyInfo lobby in lobbies)
            {
                map[SteamIdGuid.ToGuid(lobby.Id)] = new LobbyDto
                {
                    HostId = Guid.Empty,
                    HostName = lobby.OwnerName,
                    NumPlayers = lobby.MemberCount,
                    MaxPlayers = lobby.MaxMembers,
                    MapName = lobby.MapName,
                };
            }
            return new LobbyListDto { Lobbies = map };
        }

        public void Dispose()
        {
            StopPolling();
            _lobby.OnMembersChanged -= HandleMembersChanged;
            _lobby.OnLobbyDataChanged -= HandleLobbyDataChanged;
            _lobby.OnLobbyLeft -= HandleLobbyLeft;
            _lobby.OnJoinRequested -= HandleJoinRequested;
        }

        // ------------------------------------------------------------- Ereignisse

        private void HandleMembersChanged()
        {
            if (CloseIfHostLeft())
                return;
            RaiseLobbyState();
            RefreshSkins();
        }

        /// <summary>
        /// Schliesst unsere Lobby, wenn der Gastgeber sie verlassen hat, bevor die Partie gestartet ist.
        /// </summary>
        private bool CloseIfHostLeft()
        {
            // Zero means no known host. The host never closes its own lobby through this check.
            if (_lobbyHostSteamId == 0 || !_lobby.IsInLobby || _lobbyHostSteamId == _lobby.LocalSteamId)
                return false;

            // Nach dem Start ist der Abgang des Gastgebers kein Grund zum Schliessen.
            if (_pollingStarted || _lobby.GetData("started") == "1")
                return false;

            bool hostIsBack = _lobby.GetMembers().Any(m => m.SteamId == _lobbyHostSteamId);
            if (hostIsBack)
                return false;

            UnityEngine.Debug.Log("[MatchFlow] Der Gastgeber hat die Lobby verlassen -- sie wird geschlossen.");

            // The id is copied before clearing, so the unregister call can run after local state
            // is already reset.
            Guid matchId = _matchId;
            _matchId = Guid.Empty;
            _lobbyHostSteamId = 0;
            StopPolling();
            ResetSkins(); // ohne Lobby kein Abruf mehr laufen lassen
            LeaveLobbyDeliberately(); // die Lobby nicht offenlassen
            _discord.PublishMenuStatus();

            // Von der Partie abmelden; Fehler werden nur protokolliert.
            if (matchId != Guid.Empty)
                _ = LeaveMatchQuietlyAsync(matchId);
            // The event is raised here because LeaveLobbyDeliberately suppresses it in
            // HandleLobbyLeft.
            OnLobbyClosed?.Invoke();
            return true;
        }

        private async Task LeaveMatchQuietlyAsync(Guid matchId)
        {
            try
            {
                await _matchApi.LeaveMatch(matchId);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log($"[MatchFlow] Austragen nach Gastgeber-Abgang: {e.Message}");
            }
        }

        private void HandleJoinRequested(ulong lobbyId) =>
            OnInviteAccepted?.Invoke(SteamIdGuid.ToGuid(lobbyId));

        /// <summary>
        /// Verteilt Lobby-Datenaenderungen und erkennt den Start der Partie durch den Gastgeber.
        /// </summary>
        private void HandleLobbyDataChanged()
        {
            if (CloseIfHostLeft())
                return;
            RaiseLobbyState();

            // Nur der erste 'started'-Wert startet die Abfrage.
            if (_pollingStarted || _lobby.GetData("started") != "1")
                return;

            OnHostStarted?.Invoke();
            BeginPolling();
        }

        /// <summary>
        /// Wird vom Lobby-Dienst gemeldet, sobald unsere Lobby nicht mehr besteht. Das Schliessen wird
        /// nur gemeldet, wenn wir sie nicht selbst verlassen haben.
        /// </summary>
        private void HandleLobbyLeft()
        {
            StopPolling();
            _matchId = Guid.Empty;
            _lobbyHostSteamId = 0;
            ResetSkins();

            if (_leavingDeliberately)
                return;
            OnLobbyClosed?.Invoke();
        }

        /// <summary>
        /// Verlaesst die Lobby, ohne dass <see cref="HandleLobbyLeft"/> dies als Schliessen meldet.
        /// </summary>
        private void LeaveLobbyDeliberately()
        {
            // The flag is true only while Leave runs. Only an OnLobbyLeft raised synchronously
            // inside Leave is treated as deliberate; a later one is reported as closing.
            _leavingDeliberately = true;

            try
            {
                _lobby.Leave();
            }
            finally
            {
                // The flag is reset even if Leave throws, so later real closures are still
                // reported.
                _leavingDeliberately = false;
            }
        }

        private static byte ParseTeam(string raw, int memberIndex)
        {
            if (byte.TryParse(raw, out byte team) && team >= 1)
                return team;
            // A missing, unparsable or zero team falls back to the member's position plus one. For
            // example, the third member (index 2) gets team 3.
            return (byte)(memberIndex + 1);
        }

        public async Task SetTeamAsync(byte team)
        {
            // Jeder schreibt nur seine eigenen Lobby-Daten -- der Gastgeber braucht kein Sonderrecht.
            _lobby.SetMemberData("team", team.ToString());

            // The team is always stored in member data; the match API is called only while a match
            // is bound.
            if (_matchId != Guid.Empty)
                await _matchApi.SetTeam(_matchId, team);

            RaiseLobbyState();
        }

        // ------------------------------------------------------------- Lobby-Skins

        /// <summary>
        /// Fragt den Gameserver nach den Skins der Lobby-Mitglieder und puffert sie je SteamId --
        /// nur, wenn eine Partie an diese Lobby gebunden ist.
        /// </summary>
        private void RefreshSkins()
        {
            if (_matchId == Guid.Empty || !_lobby.IsInLobby)
                return;

            // Each call takes a new number, so any refresh still running sees a mismatch after its
            // next await and drops its result. ResetSkins also bumps the number, which stops every
            // refresh in flight.
            int generation = ++_skinRefreshGeneration;
            RefreshSkinsAsync(generation, attempt: 0);
        }

        /// <summary>
        /// Holt die Skins; fehlen noch welche, wird es nach einer Pause erneut versucht.
        /// </summary>
        private async Task RefreshSkinsAsync(int generation, int attempt)
        {
            MatchStatusDto status = null;
            try
            {
                status = await _matchApi.GetStatus(_matchId);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[MatchFlow] Skins der Mitspieler nicht abrufbar: {e.Message}");
            }

            // The lobby may have been left or a newer refresh started while GetStatus was pending.
            // Writing here would then overwrite newer skins or fill the buffer after leaving.
            if (generation != _skinRefreshGeneration || !_lobby.IsInLobby)
                return;

            if (status?.Players != null)
            {
                // The buffer is cleared only when a status with players arrived. A failed fetch
                // keeps the skins already shown.
                _skinsBySteamId.Clear();
                foreach (MatchPlayerDto player in status.Players)
                {
                    if (player.SteamId.HasValue && player.Skin != null)
                        _skinsBySteamId[player.SteamId.Value] = player.Skin;
                }
                RaiseLobbyState();
            }

            // The run stops once every current member has a skin, or after SkinRefreshAttempts
            // calls. With 5 attempts and 1 s pauses, that is at most 5 calls and about 4 s of
            // waiting.
            bool complete = status != null &&
                            _lobby.GetMembers().All(m => _skinsBySteamId.ContainsKey(m.SteamId));
            if (complete || attempt + 1 >= SkinRefreshAttempts)
                return;

            await Task.Delay(SkinRefreshRetryDelay);
            if (generation == _skinRefreshGeneration && _lobby.IsInLobby)
                await RefreshSkinsAsync(generation, attempt + 1);
        }

        private void ResetSkins()
        {
            _skinsBySteamId.Clear();
            _skinRefreshGeneration++;
        }

        private (PlayerDto host, List<PlayerDto> others) BuildPlayers()
        {
            PlayerDto host = null;
            List<PlayerDto> others = new List<PlayerDto>();
            IReadOnlyList<LobbyMember> members = _lobby.GetMembers();
            for (int i = 0; i < members.Count; i++)
            {
                LobbyMember member = members[i];
                PlayerDto player = new PlayerDto
                {
                    PlayerId = SteamIdGuid.ToGuid(member.SteamId),
                    PlayerName = member.DisplayName,
                    Team = ParseTeam(_lobby.GetMemberData(member.SteamId, "team"), i),
                    Skin = _skinsBySteamId.TryGetValue(member.SteamId, out SkinDataDto skin) ? skin : null,
                };

                // The first owner goes into the first tuple slot, which AssignPlayers treats as
                // the host. Every other member, including the local one when not owner, goes into
                // the list.
                if (member.IsOwner && host == null)
                    host = player;
                else
                    others.Add(player);
            }
            return (host, others);
        }

        private void RaiseLobbyState()
        {
            if (!_lobby.IsInLobby)
                return;

            IReadOnlyList<LobbyMember> members = _lobby.GetMembers();
            LobbyMember owner = members.FirstOrDefault(m => m.IsOwner);
            string map = _lobby.GetData("map");

            var (host, others) = BuildPlayers();
            List<LobbySlotDto> slots = ReadSlots();
            LobbySlots.AssignPlayers(slots, host, others);
            int open = LobbySlots.OpenCount(slots);

            List<PlayerDto> roster = new List<PlayerDto>();
            // The roster lists the owner first, then the others in lobby order.
            if (host != null) roster.Add(host);
            roster.AddRange(others);

            var dto = new LobbyStateDto
            {
                HostId = SteamIdGuid.ToGuid(owner.SteamId),
                HostName = owner.DisplayName ?? string.Empty,
                LocalPlayerId = SteamIdGuid.ToGuid(_lobby.LocalSteamId),
                Slots = slots,
                Settings = ReadSettings(),
                MapName = map,
                MaxPlayers = open,
                Players = roster,
            };
            OnLobbyStateChanged?.Invoke(dto);
            // Presence is updated on every state change, so invite and status texts follow member
            // and slot counts.
            _lobby.PublishLobbyStatus(map, members.Count, open); // Steam: Rich Presence fuer Einladungen
            _discord.PublishLobbyStatus(map, members.Count, open);
        }

        /// <summary>
        /// Die Zuteilung des Gameservers wird gepollt, bis sie bereit ist, scheitert oder zu lange dauert.
        /// </summary>
        private void BeginPolling()
        {
            // The host can reach here twice, from StartAsync and from the data change its own
            // "started" write causes. The flag keeps it to one poll loop.
            if (_pollingStarted)
                return;

            _pollingStarted = true;
            _pollCancellation = new CancellationTokenSource();
            // The match id is passed by value, so clearing _matchId later does not change which
            // match this loop polls.
            PollUntilReady(_matchId, _pollCancellation.Token);
        }

        private void StopPolling()
        {
            _pollingStarted = false;
            // Cancelling ends the pending Task.Delay with OperationCanceledException, which the
            // loop treats as a deliberate stop.
            _pollCancellation?.Cancel();
            _pollCancellation?.Dispose();
            _pollCancellation = null;
        }

        private async Task PollUntilReady(Guid matchId, CancellationToken cancellationToken)
        {
            // The deadline is checked before each status call, so the last call can begin just
            // under 2 minutes after the start.
            DateTime deadline = DateTime.UtcNow + PollTimeout;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        Fail("Die Zuteilung hat zu lange gedauert.");
                        return;
                    }

                    MatchStatusDto status = await _matchApi.GetStatus(matchId);
                    // A stop while the request was out ends the loop here, like one during the delay.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Exceptions from GetStatus, including a null status here, end up in the
                    // general catch and fail the start.
                    if (status.State == MatchState.Failed)
                    {
                        Fail(status.FailureReason ?? "Es konnte kein Spielserver zugeteilt werden.");
                        return;
                    }

                    if (status.State == MatchState.Ready && !string.IsNullOrEmpty(status.Ip))
                    {
                        // The flag stays set while "started" does, so a later lobby data change
                        // neither polls nor allocates again; leaving the lobby clears it.
                        OnGameAllocated?.Invoke(new GameServerInfo
                        {
                            Ip = status.Ip,
                            Port = status.Port ?? 0,
                            JoinTicket = status.JoinTicket ?? string.Empty,
                        });
                        int total = _lobby.GetMembers().Count;
                        string map = _lobby.GetData("map");
                        _lobby.PublishIngameStatus(map, total);
                        _discord.PublishIngameStatus(map, total);
                        return;
                    }

                    await Task.Delay(PollInterval, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // absichtlich gestoppt
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MatchFlow] Statusabfrage fehlgeschlagen: {e}");
                Fail("Die Verbindung zu den Spieldiensten ist abgerissen.");
            }
        }

        private void Fail(string reason)
        {
            _pollingStarted = false;
            // Only the host may write lobby data. Guests just raise OnMatchFailed and keep the
            // lobby as it is.
            if (_lobby.IsInLobby && IsHost)
            {
                // Den 'started'-Marker zuruecknehmen, sonst wuerden die Mitglieder eine nie
                // stattfindende Partie anzeigen und sich an der Abfrage beteiligen.
                _lobby.SetData("started", string.Empty);
                _lobby.SetJoinable(true); // der Start ist abgebrochen -- Beitritt wieder moeglich
            }
            OnMatchFailed?.Invoke(reason);
        }
    }
}
