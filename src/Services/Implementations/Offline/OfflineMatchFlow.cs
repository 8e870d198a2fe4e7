/*
 * Runs a single-player match setup without any server. HostAsync must come first: it sets
 * _inLobby, fills bot slots and raises a lobby snapshot. Team, slot and settings changes are
 * ignored until then. Each change rebuilds the host's first row and raises a fresh LobbyStateDto.
 * StartAsync writes all gathered values into ILocalMatchSetup and then raises OnHostStarted and
 * OnGameAllocated(null). LeaveAsync clears _inLobby and the rows without raising any event.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Offline
{
    /// IMatchFlow fuer den Offline-Modus: "Host starten" ist HIER bewusst
    /// lokal - es wird KEINE Lobby angelegt und niemand eingeladen.
    /// Erst StartAsync schreibt den LocalMatchSetup.
    public class OfflineMatchFlow : IMatchFlow
    {
        // Feste ID der einzigen lokalen Person; sie steckt immer im ersten
        // Slot von _rows.
        private static readonly Guid LocalPlayerId = new Guid("00000000-0000-0000-0000-000000000001");

        /// <summary>
        /// StartAsync is the only place that writes to this.
        /// </summary>
        private readonly ILocalMatchSetup _setup;
        private readonly Func<string> _displayName;
        private readonly bool _allowStartElbevo;

        /// <summary>
        /// This flag gates every change method and is also the value of IsHost. HostAsync sets it,
        /// and LeaveAsync clears it.
        /// </summary>
        private bool _inLobby;
        private string _mapName = string.Empty;
        /// <summary>
        /// Row 0 belongs to the local player, filled by AssignHost, and SetSlotAsync only edits
        /// rows from 1 onward. RaiseLobbyState reads _rows[0], so it only runs after HostAsync has
        /// filled the list.
        /// </summary>
        private System.Collections.Generic.List<LobbySlotDto> _rows = new System.Collections.Generic.List<LobbySlotDto>();
        private LobbySettingsDto _settings = new LobbySettingsDto();
        /// <summary>
        /// The local player's team starts at 1 and is reset to 1 by every HostAsync.
        /// </summary>
        private byte _hostTeam = 1;

        /// <summary>
        /// displayName may be null; LocalDisplayName then falls back to "Offline".
        /// allowStartElbevo decides whether the lobby's StartElbevo setting is used at all.
        /// </summary>
        public OfflineMatchFlow(ILocalMatchSetup setup, Func<string> displayName = null, bool allowStartElbevo = false)
        {
            _setup = setup;
            _displayName = displayName;
            _allowStartElbevo = allowStartElbevo;
        }

        public bool IsHost => _inLobby;
        public bool IsInLobby => _inLobby;
        public bool IsSteamAvailable => false;
        public bool SupportsOpenSlots => false;
        public bool SupportsUnlimitedDuration => true;
        public bool SupportsStartElbevo => _allowStartElbevo;

        public event Action<LobbyStateDto> OnLobbyStateChanged;
        public event Action OnHostStarted;
        public event Action<GameServerInfo> OnGameAllocated;
        public event Action OnLobbyClosed;
        public event Action<string> OnMatchFailed;
        public event Action<Guid> OnInviteAccepted;

        // Offline kann niemand eingeladen werden - die ID wird nie gebraucht.
        public bool TryTakePendingInvite(out Guid lobbyId)
        {
            lobbyId = default;
            return false;
        }

        /// <summary>
        /// The delegate is called on every access. If the delegate is null, or it returns null or
        /// an empty string, the name is "Offline".
        /// </summary>
        public string LocalDisplayName => _displayName?.Invoke() is { Length: > 0 } n ? n : "Offline";

        public Task HostAsync(string mapName, int baseCount)
        {
            _mapName = mapName;
            // baseCount is clamped into 1..MaxBases. For example, 0 becomes 1. The rows are
            // created with the Bot slot type.
            _rows = LobbySlots.CreateDefault(Math.Clamp(baseCount, 1, LobbySlots.MaxBases), LobbySlotType.Bot);
            // Settings are reset on every host, so settings from an earlier session do not carry
            // over.
            _settings = new LobbySettingsDto();
            _hostTeam = 1;
            _inLobby = true;
            RaiseLobbyState();
            return Task.CompletedTask;
        }

        public Task SetTeamAsync(byte team)
        {
            if (!_inLobby) return Task.CompletedTask;
            _hostTeam = team;
            RaiseLobbyState();
            return Task.CompletedTask;
        }

        public Task SetSlotAsync(int row, LobbySlotType type, byte team)
        {
            // Row 0 is the host row and cannot be edited here. Rows outside the list are ignored
            // silently.
            if (!_inLobby || row < 1 || row >= _rows.Count) return Task.CompletedTask;
            // Offline gibt es keine anderen Menschen: ein Slot ist immer Bot.
            if (type == LobbySlotType.Player) type = LobbySlotType.Bot;

            _rows[row].Type = type;
            // The team is cleared first, so any slot type other than Bot ends up with team 0.
            _rows[row].Team = 0;
            if (type == LobbySlotType.Bot)
            {
                // The host row is rebuilt before the team choice below, which reads _rows.
                AssignHost();
                // A team of 0 means choose one automatically through LobbySlots.FreeTeam. Any
                // other value is used as given.
                _rows[row].Team = team != 0
                    ? team
                    : LobbySlots.FreeTeam(_rows, row + 1, row);
            }
            RaiseLobbyState();
            return Task.CompletedTask;
        }

        public Task SetLobbySettingsAsync(LobbySettingsDto settings)
        {
            if (!_inLobby || settings == null) return Task.CompletedTask;
            _settings = settings.Clone();
            // The flag is forced off on every update, whatever the caller passed in.
            _settings.IsPrivate = false;       // nicht im Netz: niemand kann sie finden
            RaiseLobbyState();
            return Task.CompletedTask;
        }

        public void OpenFriendsOverlay() { /* ohne Steam nichts zu zeigen */ }

        // Hosten ist lokal; beitreten gibt es im Offline-Modus gar nicht.
        public Task JoinAsync(Guid lobbyId) => throw new InvalidOperationException("Offline-Modus: Beitreten ist ohne Steam/GameApi nicht verfuegbar.");

        public Task LeaveAsync()
        {
            // No event is raised. The map name and settings remain until the next HostAsync resets
            // them.
            _inLobby = false;
            _rows = new System.Collections.Generic.List<LobbySlotDto>();
            return Task.CompletedTask;
        }

        public Task StartAsync()
        {
            // The method is not async, so this exception is thrown directly from the call when
            // HostAsync has not run.
            if (!_inLobby) throw new InvalidOperationException("Es laeuft keine Lobby.");
            // The StartElbevo setting is used only when allowed, clamped to
            // MinStartElbevo..MaxStartElbevo. Otherwise OfflineStartElbevo is used. A null MusicId
            // is stored as an empty string.
            _setup.Set(new LocalMatchSetup
            {
                MapName = _mapName,
                WeaponSet = _settings.WeaponSet,
                MatchDurationMinutes = _settings.MatchDurationMinutes,
                FriendlyFire = _settings.FriendlyFire,
                HostTeam = _hostTeam,
                BotTeams = LobbySlots.BotTeams(_rows),
                PlayerName = LocalDisplayName,
                // Custom-Match-Einstellung, sonst der Standardwert
                StartElbevo = _allowStartElbevo
                    ? Math.Clamp(_settings.StartElbevo, LobbySettingsDto.MinStartElbevo, LobbySettingsDto.MaxStartElbevo)
                    : LobbySettingsDto.OfflineStartElbevo,
                MusicId = _settings.MusicId ?? string.Empty
            });
            // OnHostStarted fires before OnGameAllocated, and both fire only after the setup has
            // been written.
            OnHostStarted?.Invoke();
            OnGameAllocated?.Invoke(null);   // null = kein Server, direkt lokal laden
            return Task.CompletedTask;
        }

        public Task<LobbyListDto> GetLobbyListAsync() => Task.FromResult(new LobbyListDto());

        // Der lokale Spieler belegt immer den ersten Slot.
        private PlayerDto BuildHost()
            => new PlayerDto { PlayerId = LocalPlayerId, PlayerName = LocalDisplayName, Team = _hostTeam };

        /// <summary>
        /// No other players are passed, so only the local player can be placed in the rows.
        /// </summary>
        private void AssignHost()
            => LobbySlots.AssignPlayers(_rows, BuildHost(), Enumerable.Empty<PlayerDto>());

        /// <summary>
        /// Each snapshot lists just the host as a player and reports MaxPlayers as 1. It carries a
        /// clone of each row and of the settings.
        /// </summary>
        private void RaiseLobbyState()
        {
            AssignHost();
            var host = _rows[0].Player;
            OnLobbyStateChanged?.Invoke(new LobbyStateDto
            {
                HostId = LocalPlayerId,
                HostName = LocalDisplayName,
                LocalPlayerId = LocalPlayerId,
                Players = new System.Collections.Generic.List<PlayerDto> { host },
                Slots = _rows.Select(r => r.Clone()).ToList(),
                Settings = _settings.Clone(),
                MaxPlayers = 1,
                MapName = _mapName
            });
        }
    }
}
