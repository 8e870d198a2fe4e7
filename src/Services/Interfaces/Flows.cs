/*
 * Contracts for multiplayer: IMatchFlow runs hosted lobbies, IMatchmakingFlow runs queued matches,
 * ILobbyService wraps the Steam lobby and IDiscordService publishes status. Most outcomes are
 * reported through events rather than return values: a lobby through OnLobbyStateChanged,
 * OnGameAllocated, OnLobbyClosed or OnMatchFailed, and matchmaking through OnProgress,
 * OnGameAllocated or OnFailed. Lobby ids are Guids in IMatchFlow but ulongs in ILobbyService.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elbevo.Services.Models.GameApi;
using Elbevo.Services.Models.Lobby;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Lobby-Ablauf: hosten, beitreten, Aufstellung und Regeln, starten, verlassen.
    /// </summary>
    public interface IMatchFlow
    {
        bool IsHost { get; }
        bool IsInLobby { get; }
        bool IsSteamAvailable { get; }
        bool SupportsOpenSlots { get; }
        bool SupportsUnlimitedDuration { get; }
        bool SupportsStartElbevo { get; }
        string LocalDisplayName { get; }
        event Action<LobbyStateDto> OnLobbyStateChanged;
        event Action OnHostStarted;
        event Action<GameServerInfo> OnGameAllocated;
        event Action OnLobbyClosed;
        event Action<string> OnMatchFailed;
        event Action<Guid> OnInviteAccepted;
        /// <summary>
        /// Returns true with the invite's lobby id in lobbyId when an invite is pending.
        /// </summary>
        bool TryTakePendingInvite(out Guid lobbyId);
        void OpenFriendsOverlay();
        Task HostAsync(string mapName, int baseCount);
        Task SetTeamAsync(byte team);
        /// <summary>
        /// Sets the slot in the given lineup row to a slot type and team.
        /// </summary>
        Task SetSlotAsync(int row, LobbySlotType type, byte team);
        Task SetLobbySettingsAsync(LobbySettingsDto settings);
        Task JoinAsync(Guid lobbyId);
        Task LeaveAsync();
        Task StartAsync();
        Task<LobbyListDto> GetLobbyListAsync();
    }

    /// <summary>
    /// Warteschlange (Schnellmatch, Ranked 1v1) bis zum zugeteilten Spielserver.
    /// </summary>
    public interface IMatchmakingFlow
    {
        event Action<MatchmakingProgress> OnProgress;
        event Action<GameServerInfo, string> OnGameAllocated;
        event Action<string> OnFailed;
        bool IsAvailable { get; }
        bool IsSearching { get; }
        /// <summary>
        /// The mode is one of QuickPlay or Ranked1v1.
        /// </summary>
        Task StartAsync(MatchmakingMode mode);
        Task CancelAsync();
    }

    /// <summary>
    /// Plattform-Lobby (Steam) mit Lobby- und Mitgliedsdaten und Rich Presence.
    /// </summary>
    public interface ILobbyService
    {
        bool IsAvailable { get; }
        bool IsInLobby { get; }
        bool IsOwner { get; }
        string LocalDisplayName { get; }
        ulong LocalSteamId { get; }
        event Action OnLobbyLeft;
        event Action OnMembersChanged;
        event Action OnLobbyDataChanged;
        event Action<ulong> OnJoinRequested;
        /// <summary>
        /// Returns the new lobby's id as a ulong, the same type JoinAsync takes.
        /// </summary>
        Task<ulong> CreateAsync(LobbyVisibility visibility, int maxMembers);
        Task<bool> JoinAsync(ulong lobbyId);
        void Leave();
        void SetJoinable(bool joinable);
        void SetMemberLimit(int maxMembers);
        void SetVisibility(LobbyVisibility visibility);
        /// <summary>
        /// Fetches at most maxResults lobbies, 50 if none is given.
        /// </summary>
        Task<IReadOnlyList<LobbyInfo>> GetListAsync(int maxResults = 50);
        IReadOnlyList<LobbyMember> GetMembers();
        /// <summary>
        /// Lobby-wide key-value data; SetData and GetData read and write the same keys.
        /// </summary>
        void SetData(string key, string value);
        string GetData(string key);
        /// <summary>
        /// Takes no Steam id, so it writes only the local member's data, while GetMemberData reads
        /// any member by Steam id.
        /// </summary>
        void SetMemberData(string key, string value);
        string GetMemberData(ulong steamId, string key);
        void OpenFriendsOverlay();
        /// <summary>
        /// The same three status calls as IDiscordService: lobby, menu and in-game.
        /// </summary>
        void PublishLobbyStatus(string mapName, int numPlayers, int maxPlayers);
        void PublishMenuStatus();
        void PublishIngameStatus(string mapName, int numPlayers);
    }

    /// <summary>
    /// Publishes the same lobby, menu and in-game status as ILobbyService.
    /// </summary>
    public interface IDiscordService
    {
        void PublishLobbyStatus(string mapName, int membersCount, int maxPlayers);
        void PublishMenuStatus();
        void PublishIngameStatus(string mapName, int membersCount);
    }
}
