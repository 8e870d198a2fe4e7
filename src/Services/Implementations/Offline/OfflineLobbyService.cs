/*
 * Fills in the lobby service for play without a network back end. It reports that no lobby is
 * available and that it is in no lobby. Creating or joining a lobby throws, queries return empty
 * values, and every setter, overlay or status call does nothing. Nothing in this class raises the
 * declared events.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.Lobby;

namespace Elbevo.Services.Implementations.Offline
{
    /// ILobbyService ohne Backend: im Offline-Modus gibt es weder eine
    /// Steam-Lobby noch eine GameApi-Lobby. Hosten/Beitreten werfen.
    public class OfflineLobbyService : ILobbyService
    {
        /// <summary>
        /// Together with IsInLobby, this lets callers see that hosting or joining cannot work here
        /// before they try.
        /// </summary>
        public bool IsAvailable => false;
        public bool IsInLobby => false;

        public event Action<ulong> OnLobbyEntered;
        public event Action OnLobbyLeft;
        public event Action OnMembersChanged;
        public event Action OnLobbyDataChanged;
        public event Action<ulong> OnJoinRequested;

        public string LocalDisplayName => "Offline";
        /// <summary>
        /// Zero goes with IsInLobby being false, since there is never a current lobby.
        /// </summary>
        public ulong CurrentLobbyId => 0;
        public bool IsOwner => false;

        /// <summary>
        /// The throw runs while the method body executes, before any Task exists. The exception
        /// therefore comes from the call itself, not from awaiting a faulted task.
        /// </summary>
        public Task<ulong> CreateAsync(LobbyVisibility visibility, int maxMembers)
            => throw new InvalidOperationException("Offline-Modus: Hosten ist ohne Steam nicht verfuegbar.");

        public Task<bool> JoinAsync(ulong lobbyId)
            => throw new InvalidOperationException("Offline-Modus: Beitreten ist ohne Steam nicht verfuegbar.");

        /// <summary>
        /// Leaving and the lobby setters do nothing, because no lobby is ever entered.
        /// </summary>
        public void Leave() { }
        public void SetJoinable(bool joinable) { }
        public void SetMemberLimit(int maxMembers) { }
        public void SetVisibility(LobbyVisibility visibility) { }

        /// <summary>
        /// maxResults is ignored, and the result is a task that has already completed with an empty
        /// list.
        /// </summary>
        public Task<System.Collections.Generic.IReadOnlyList<LobbyInfo>> GetListAsync(int maxResults = 50)
            => Task.FromResult<System.Collections.Generic.IReadOnlyList<LobbyInfo>>(Array.Empty<LobbyInfo>());

        // Ohne Lobby gibt es keine Mitglieder, keine Daten und keine Overlays.
        public ulong LocalSteamId => 0;
        public System.Collections.Generic.IReadOnlyList<LobbyMember> GetMembers() => Array.Empty<LobbyMember>();
        public void SetData(string key, string value) { }
        /// <summary>
        /// Lobby and member data lookups return an empty string for every key rather than null.
        /// </summary>
        public string GetData(string key) => string.Empty;
        public void SetMemberData(string key, string value) { }
        public string GetMemberData(ulong steamId, string key) => string.Empty;
        public void OpenInviteOverlay() { }
        public void OpenFriendsOverlay() { }
        public void PublishLobbyStatus(string mapName, int numPlayers, int maxPlayers) { }
        public void PublishMenuStatus() { }
        public void PublishIngameStatus(string mapName, int membersCount) { }
    }
}
