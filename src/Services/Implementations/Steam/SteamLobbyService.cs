/*
 * Wraps Steam matchmaking behind the lobby interface. Create, join and list each start a Steam
 * call, keep a TaskCompletionSource in a field and return its task; the matching CallResult
 * handler completes that task and clears the field. Starting a second request of the same kind
 * faults the earlier task first. A successful create or join sets _currentLobby, which the
 * lobby-scoped operations test before acting, publishes the connect presence and raises
 * OnLobbyEntered. Chat and data callbacks are filtered to the current lobby and re-raised as
 * events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.Lobby;
using Steamworks;
using UnityEngine;

namespace Elbevo.Services.Implementations.Steam
{
    /// <summary>
    /// Steam-Lobby-Service: erstellt, betritt und listet Lobbies, verwaltet
    /// Lobby- und Mitgliedsdaten und pflegt die Rich Presence.
    /// </summary>
    public class SteamLobbyService : ILobbyService, IDisposable
    {
        /// <summary>
        /// Each CallResult is bound to one Steam call at a time through Set. The Callbacks receive
        /// every broadcast of their type, hence the lobby-id checks in their handlers.
        /// </summary>
        private readonly CallResult<LobbyCreated_t> _lobbyCreated;
        private readonly CallResult<LobbyEnter_t> _lobbyEntered;
        private readonly CallResult<LobbyMatchList_t> _lobbyList;
        private readonly Callback<LobbyChatUpdate_t> _chatUpdate;
        private readonly Callback<LobbyDataUpdate_t> _dataUpdate;
        private readonly Callback<GameLobbyJoinRequested_t> _joinRequested;

        /// <summary>
        /// One outstanding request per kind. A field is set to null once its task is completed, so
        /// a repeated result finds nothing to complete.
        /// </summary>
        private TaskCompletionSource<ulong> _pendingCreate;
        private TaskCompletionSource<bool> _pendingJoin;
        private TaskCompletionSource<IReadOnlyList<LobbyInfo>> _pendingList;

        /// <summary>
        /// Nil means not in a lobby; IsInLobby tests it with IsValid, and the lobby-scoped setters
        /// and getters return early on that.
        /// </summary>
        private CSteamID _currentLobby = CSteamID.Nil;

        public SteamLobbyService()
        {
            // Without an initialized Steam no handlers are created and the fields stay null; the
            // public request methods check IsAvailable before using them.
            if (!SteamManager.Initialized)
            {
                Debug.LogWarning(
                    "[SteamLobby] Steam ist nicht initialisiert -- Lobbies stehen nicht zur Verfuegung." +
                    " Laeuft der Steam-Client, und steht in steam_appid.txt die richtige AppID?");
                return;
            }

            _lobbyCreated = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
            _lobbyEntered = CallResult<LobbyEnter_t>.Create(OnLobbyEnterResult);
            _lobbyList = CallResult<LobbyMatchList_t>.Create(OnLobbyListResult);
            _chatUpdate = Callback<LobbyChatUpdate_t>.Create(OnChatUpdate);
            _dataUpdate = Callback<LobbyDataUpdate_t>.Create(OnDataUpdate);
            _joinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequestedFromSteam);
        }

        public bool IsAvailable => SteamManager.Initialized;
        public bool IsInLobby => _currentLobby.IsValid();
        public string LocalDisplayName => IsAvailable ? SteamFriends.GetPersonaName() : string.Empty;
        public ulong CurrentLobbyId => _currentLobby.m_SteamID;
        /// <summary>
        /// Asks Steam for the owner on every read, so the result follows ownership changes without
        /// local state.
        /// </summary>
        public bool IsOwner => IsInLobby && SteamMatchmaking.GetLobbyOwner(_currentLobby) == SteamUser.GetSteamID();

        public event Action<ulong> OnLobbyEntered;
        public event Action OnLobbyLeft;
        public event Action OnMembersChanged;
        public event Action OnLobbyDataChanged;
        public event Action<ulong> OnJoinRequested;

        public Task<ulong> CreateAsync(LobbyVisibility visibility, int maxMembers)
        {
            // Returns a faulted task, so an awaiting caller gets an InvalidOperationException.
            if (!IsAvailable) return Task.FromException<ulong>(new InvalidOperationException("Steam ist nicht verfuegbar."));

            // Any create still waiting is faulted with this message before the field is replaced,
            // so its awaiter is not left hanging.
            FailPending(ref _pendingCreate, "Es wurde eine zweite Lobby-Erstellung gestartet.");
            // RunContinuationsAsynchronously keeps awaiting code from running inside the Steam
            // callback that calls TrySetResult.
            _pendingCreate = new TaskCompletionSource<ulong>(TaskCreationOptions.RunContinuationsAsynchronously);

            var call = SteamMatchmaking.CreateLobby(ToSteamType(visibility), maxMembers);
            // Binding the call handle routes its LobbyCreated_t result to OnLobbyCreated.
            _lobbyCreated.Set(call);

            return _pendingCreate.Task;
        }

        public Task<bool> JoinAsync(ulong lobbyId)
        {
            // Unavailability is reported as false here rather than as an exception, unlike
            // CreateAsync.
            if (!IsAvailable) return Task.FromResult(false);

            FailPending(ref _pendingJoin, "Es wurde ein zweiter Beitritt gestartet.");
            _pendingJoin = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            var call = SteamMatchmaking.JoinLobby(new CSteamID(lobbyId));
            _lobbyEntered.Set(call);

            return _pendingJoin.Task;
        }

        public void Leave()
        {
            if (!IsInLobby) return;

            // Steam is told first, then the local id is cleared so IsInLobby turns false before
            // listeners hear OnLobbyLeft.
            SteamMatchmaking.LeaveLobby(_currentLobby);
            _currentLobby = CSteamID.Nil;

            // ClearRichPresence drops every key, including connect, map and player counts; the
            // menu status then sets only steam_display and gamestatus again.
            SteamFriends.ClearRichPresence();
            PublishMenuStatus();

            OnLobbyLeft?.Invoke();
        }

        public void SetJoinable(bool joinable)
        {
            if (!IsInLobby) return;
            SteamMatchmaking.SetLobbyJoinable(_currentLobby, joinable);
        }

        public void SetMemberLimit(int maxMembers)
        {
            if (!IsInLobby) return;
            SteamMatchmaking.SetLobbyMemberLimit(_currentLobby, maxMembers);
        }

        public void SetVisibility(LobbyVisibility visibility)
        {
            if (!IsInLobby) return;
            SteamMatchmaking.SetLobbyType(_currentLobby, ToSteamType(visibility));
        }

        /// <summary>
        /// Filters are added right before each RequestLobbyList, because they apply to that request
        /// only. "game" = "elbevo" matches the tag written in OnLobbyCreated.
        /// </summary>
        public Task<IReadOnlyList<LobbyInfo>> GetListAsync(int maxResults = 50)
        {
            // Returns an empty list rather than a faulted task.
            if (!IsAvailable) return Task.FromResult<IReadOnlyList<LobbyInfo>>(Array.Empty<LobbyInfo>());

            FailPending(ref _pendingList, "Es wurde eine zweite Lobby-Abfrage gestartet.");
            _pendingList = new TaskCompletionSource<IReadOnlyList<LobbyInfo>>(TaskCreationOptions.RunContinuationsAsynchronously);

            SteamMatchmaking.AddRequestLobbyListStringFilter("game", "elbevo", ELobbyComparison.k_ELobbyComparisonEqual);
            // Caps how many lobbies Steam returns for this request, 50 by default.
            SteamMatchmaking.AddRequestLobbyListResultCountFilter(maxResults);

            var call = SteamMatchmaking.RequestLobbyList();
            _lobbyList.Set(call);

            return _pendingList.Task;
        }

        public ulong LocalSteamId => IsAvailable ? SteamUser.GetSteamID().m_SteamID : 0;

        public IReadOnlyList<LobbyMember> GetMembers()
        {
            if (!IsInLobby) return Array.Empty<LobbyMember>();

            var owner = SteamMatchmaking.GetLobbyOwner(_currentLobby);
            var count = SteamMatchmaking.GetNumLobbyMembers(_currentLobby);
            // Indices run from 0 to count - 1; the owner is fetched once before the loop and
            // compared with each member.
            var members = new List<LobbyMember>(count);

            for (var i = 0; i < count; i++)
            {
                var member = SteamMatchmaking.GetLobbyMemberByIndex(_currentLobby, i);
                members.Add(new LobbyMember(
                    member.m_SteamID,
                    SteamFriends.GetFriendPersonaName(member),
                    member == owner));
            }

            return members;
        }

        public void SetData(string key, string value)
        {
            if (!IsInLobby) return;
            SteamMatchmaking.SetLobbyData(_currentLobby, key, value);
        }

        /// <summary>
        /// Outside a lobby this returns an empty string.
        /// </summary>
        public string GetData(string key) =>
            IsInLobby ? SteamMatchmaking.GetLobbyData(_currentLobby, key) : string.Empty;

        public void SetMemberData(string key, string value)
        {
            if (!IsInLobby) return;
            // Writes data for the local user only; other members read it through GetMemberData
            // with that user's id.
            SteamMatchmaking.SetLobbyMemberData(_currentLobby, key, value);
        }

        public string GetMemberData(ulong steamId, string key) =>
            IsInLobby
                ? SteamMatchmaking.GetLobbyMemberData(_currentLobby, new CSteamID(steamId), key)
                : string.Empty;

        public void OpenInviteOverlay()
        {
            if (IsInLobby) SteamFriends.ActivateGameOverlayInviteDialog(_currentLobby);
        }

        public void OpenFriendsOverlay()
        {
            if (IsAvailable) SteamFriends.ActivateGameOverlay("Friends");
        }

        /// <summary>
        /// Written after each successful create or join; a lobby id of 42 gives the value
        /// "+connect_lobby 42".
        /// </summary>
        private void PublishRichPresence()
        {
            // "+connect_lobby" ist die Launch-Option, mit der Steam das Spiel zur Lobby startet.
            SteamFriends.SetRichPresence("connect", $"+connect_lobby {_currentLobby.m_SteamID}");
        }

        public void PublishLobbyStatus(string mapName, int numPlayers, int maxPlayers)
        {
            if (!IsAvailable) return;
            // steam_display names a localization token; the other keys provide the values it can
            // substitute.
            SteamFriends.SetRichPresence("steam_display", "#StatusFormat");
            SteamFriends.SetRichPresence("gamestatus", "InLobby");
            SteamFriends.SetRichPresence("map", mapName);
            SteamFriends.SetRichPresence("numplayers", numPlayers.ToString());
            SteamFriends.SetRichPresence("maxplayers", maxPlayers.ToString());
        }

        public void PublishMenuStatus()
        {
            if (!IsAvailable) return;
            SteamFriends.SetRichPresence("steam_display", "#StatusFormat");
            SteamFriends.SetRichPresence("gamestatus", "AtMainMenu");
        }

        public void PublishIngameStatus(string mapName, int numPlayers)
        {
            // Unlike the lobby status, maxplayers is not written here, so a value left from
            // PublishLobbyStatus stays set.
            if (!IsAvailable) return;
            SteamFriends.SetRichPresence("steam_display", "#StatusFormat");
            SteamFriends.SetRichPresence("gamestatus", "InGame");
            SteamFriends.SetRichPresence("map", mapName);
            SteamFriends.SetRichPresence("numplayers", numPlayers.ToString());
        }

        public void Dispose()
        {
            // Leaving first clears presence and notifies listeners; the ?. calls allow for a
            // constructor that skipped creating the handlers.
            Leave();

            _lobbyCreated?.Dispose();
            _lobbyEntered?.Dispose();
            _lobbyList?.Dispose();
            _chatUpdate?.Dispose();
            _dataUpdate?.Dispose();
            _joinRequested?.Dispose();
        }

        private void OnLobbyCreated(LobbyCreated_t result, bool ioFailure)
        {
            // On failure the pending task is faulted and logged, and _currentLobby is left
            // unchanged.
            if (ioFailure || result.m_eResult != EResult.k_EResultOK)
            {
                CompletePendingWithError(ref _pendingCreate,
                    $"Lobby konnte nicht erstellt werden: {(ioFailure ? "Verbindungsfehler" : result.m_eResult.ToString())}");
                return;
            }

            _currentLobby = new CSteamID(result.m_ulSteamIDLobby);

            // The "game" tag is what GetListAsync's equality filter matches; "owner" feeds
            // LobbyInfo.OwnerName in lists.
            SteamMatchmaking.SetLobbyData(_currentLobby, "game", "elbevo");
            SteamMatchmaking.SetLobbyData(_currentLobby, "owner", SteamFriends.GetPersonaName());
            PublishRichPresence();

            _pendingCreate?.TrySetResult(_currentLobby.m_SteamID);
            _pendingCreate = null;

            // Fires after the task is completed; since continuations run asynchronously, listeners
            // here already see _currentLobby set.
            OnLobbyEntered?.Invoke(_currentLobby.m_SteamID);
        }

        private void OnLobbyEnterResult(LobbyEnter_t result, bool ioFailure)
        {
            // Any response other than Success, or an IO failure, completes the task with false
            // instead of faulting it.
            var entered = !ioFailure
                && result.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;

            if (entered)
            {
                _currentLobby = new CSteamID(result.m_ulSteamIDLobby);
                PublishRichPresence();
            }

            _pendingJoin?.TrySetResult(entered);
            _pendingJoin = null;

            if (entered) OnLobbyEntered?.Invoke(_currentLobby.m_SteamID);
        }

        private void OnLobbyListResult(LobbyMatchList_t result, bool ioFailure)
        {
            if (ioFailure)
            {
                CompletePendingWithError(ref _pendingList, "Lobby-Liste konnte nicht abgerufen werden.");
                return;
            }

            // Capacity uses Steam's match count even though lobbies marked started are skipped, so
            // the list may end up shorter.
            var list = new List<LobbyInfo>((int) result.m_nLobbiesMatching);
            for (var i = 0; i < result.m_nLobbiesMatching; i++)
            {
                var id = SteamMatchmaking.GetLobbyByIndex(i);

                // Begonnene Partien darf man nicht ansehen können
                if (SteamMatchmaking.GetLobbyData(id, "started") == "1")
                {
                    continue;
                }

                // MaxMembers is parsed from the "maxplayers" lobby key; "8" gives 8, while a
                // missing or non-numeric value gives 0.
                list.Add(new LobbyInfo
                {
                    Id = id.m_SteamID,
                    OwnerName = SteamMatchmaking.GetLobbyData(id, "owner"),
                    MapName = SteamMatchmaking.GetLobbyData(id, "map"),
                    MemberCount = SteamMatchmaking.GetNumLobbyMembers(id),
                    MaxMembers = ParseOrZero(SteamMatchmaking.GetLobbyData(id, "maxplayers"))
                });
            }

            _pendingList?.TrySetResult(list);
            _pendingList = null;
        }

        private void OnChatUpdate(LobbyChatUpdate_t update)
        {
            // Callbacks can arrive for other lobbies; only updates for the current one are
            // forwarded, and outside a lobby the Nil id is compared.
            if (update.m_ulSteamIDLobby != _currentLobby.m_SteamID) return;
            OnMembersChanged?.Invoke();
        }

        private void OnDataUpdate(LobbyDataUpdate_t update)
        {
            if (update.m_ulSteamIDLobby != _currentLobby.m_SteamID) return;
            OnLobbyDataChanged?.Invoke();
        }

        private void OnJoinRequestedFromSteam(GameLobbyJoinRequested_t request)
        {
            // Passes the lobby id on without joining; a listener has to call JoinAsync itself.
            OnJoinRequested?.Invoke(request.m_steamIDLobby.m_SteamID);
        }

        private static ELobbyType ToSteamType(LobbyVisibility visibility)
        {
            switch (visibility)
            {
                case LobbyVisibility.Private: return ELobbyType.k_ELobbyTypePrivate;
                case LobbyVisibility.FriendsOnly: return ELobbyType.k_ELobbyTypeFriendsOnly;
                // Any other value, including Public, maps to a public Steam lobby.
                default: return ELobbyType.k_ELobbyTypePublic;
            }
        }

        private static int ParseOrZero(string value) => int.TryParse(value, out var parsed) ? parsed : 0;

        /// <summary>
        /// Clears the field before faulting the old task; does nothing when no request is waiting.
        /// </summary>
        private static void FailPending<T>(ref TaskCompletionSource<T> pending, string reason)
        {
            if (pending == null) return;
            var old = pending;
            pending = null;
            old.TrySetException(new InvalidOperationException(reason));
        }

        /// <summary>
        /// Used by the Steam failure handlers. It logs even when nothing is waiting, then clears
        /// and faults any pending task.
        /// </summary>
        private static void CompletePendingWithError<T>(ref TaskCompletionSource<T> pending, string message)
        {
            Debug.LogWarning($"[SteamLobby] {message}");
            var old = pending;
            pending = null;
            old?.TrySetException(new InvalidOperationException(message));
        }
    }
}
