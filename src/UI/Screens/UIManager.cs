/*
 * Drives the main menu: it links the UI events raised by the ScreenManager to the game's services,
 * and pushes their results back into the screens. Awake picks the active match flow and subscribes
 * every handler, and OnDestroy removes the same set. Start then runs the start-up path: splash
 * screen, then input, then EULA consent, then service connection, then player data, then main
 * menu. Lobby commands go through whichever match flow is active in _matchFlow, and the lobby list
 * and invites always use the online flow. All routes into a match, a replay or the tutorial end in
 * EnterGame, which swaps the menu scene for the game scene.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elbevo.Game;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Services;
using Elbevo.Services.Exceptions;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.Services.Models.Platform;
using Elbevo.Services.Implementations.Offline;
using Elbevo.UI.MenuCamera;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace Elbevo.UI.Screens
{
    public class UIManager : MonoBehaviour
    {
        /// <summary>
        /// Source of all menu UI events and target of every screen update; Awake and OnDestroy
        /// dereference it without a check, so it must be assigned.
        /// </summary>
        [SerializeField] private ScreenManager screenManager;
        /// <summary>
        /// Menu character preview; it may be left unassigned, and every use checks it first.
        /// </summary>
        [FormerlySerializedAs("mainBuddyController")] [SerializeField] private HellmetController mainHellmetController;

        [Tooltip("Bauplattform und Basis-Haus des Spielers auf der Loadout-Insel (gebaut von MenuStageBuilder). Optional -- ohne bleibt nur der Hellmet.")]
        [SerializeField] private MenuBaseDiorama baseDiorama;

        [Tooltip("Farbvorschau im Loadout: Teamfarben in Slot-Reihenfolge, wie MatchData.colors in der GameScene.")]
        [SerializeField] private Color[] previewTeamColors;

        [Tooltip("Teampaletten zur Farbvorschau, gleiche Reihenfolge wie previewTeamColors (wie MatchData.palettes).")]
        [SerializeField] private Texture2D[] previewTeamPalettes;

        /// <summary>
        /// Injected services are used from Awake onward, so injection has to be complete before
        /// Awake runs.
        /// </summary>
        [Inject] private IGameApiClient _gameApiClient;
        [Inject] private IMatchFlow _onlineFlow;
        [Inject] private ILocalMatchSetup _localMatchSetup;
        /// <summary>
        /// Second flow for local play; it stays null when the injected online flow is already an
        /// offline flow.
        /// </summary>
        private IMatchFlow _localFlow;
        /// <summary>
        /// Flow that host, join, team, slot, settings, start and leave commands currently go to;
        /// only ActivateFlow sets it.
        /// </summary>
        private IMatchFlow _matchFlow;
        [Inject] private IDiscordService _discordService;
        [Inject] private ILobbyService _lobbyService;
        [Inject] private IInputHandler _inputHandler;
        [Inject] private IConnectionInfoProvider _currentGameServer;
        [Inject] private IConfirmationBox _confirmationBox;
        [Inject] private IPlatformApiClient _platformApiClient;
        [Inject] private IShopApiClient _shopApiClient;
        [Inject] private IStatsApiClient _statsApiClient;
        [Inject] private IMatchmakingFlow _matchmakingFlow;
        [Inject] private ICurrencyPurchaseFlow _currencyPurchaseFlow;
        [Inject] private ILoadingScreen _loadingScreen;

        /// <summary>
        /// Latest lobby state, kept only so OnGameAllocated can pass its map name to the loading
        /// screen; it is null until the first lobby update arrives.
        /// </summary>
        private InitPlayerData _playerData;
        private LobbyStateDto _lastLobbyState; // Last pushed lobby state (map for the loading screen)
        /// <summary>
        /// PlayerPrefs flag (1 = already offered) that keeps the tutorial offer to a single
        /// showing.
        /// </summary>
        private const string TutorialOfferedKey = "tutorial.offered";

        private async void Awake()
        {
            #region Mapping

            // A separate local flow only makes sense when the online flow is a real online flow.
            // The display-name lambda reads the online flow each time it is called, so a later
            // name change is still seen.
            _localFlow = _onlineFlow is OfflineMatchFlow ? null : 
                new OfflineMatchFlow(_localMatchSetup, () => _onlineFlow.LocalDisplayName, allowStartElbevo: true);
            // _matchFlow has to be set before any UI event can reach a handler that dereferences
            // it, so the online flow is the default.
            ActivateFlow(_onlineFlow);
            // The local play option is hidden when no separate local flow exists.
            screenManager.SetLocalPlayAvailable(_localFlow != null);

            #region ScreenManager to UIManager

            screenManager.onHostClicked.AddListener(OnHostClicked);
            screenManager.onLocalHostClicked.AddListener(OnLocalHostClicked);
            screenManager.onLobbiesClicked.AddListener(OnShowOpenGamesClicked);
            screenManager.onOpenFriendsClicked.AddListener(OnOpenFriendsClicked);
            screenManager.onCloseLobbies.AddListener(OnCloseLobbiesClicked);
            screenManager.onJoinClicked.AddListener(OnJoinClicked);
            screenManager.onTeamChanged.AddListener(OnTeamChanged);
            screenManager.onSlotChanged.AddListener(OnSlotChanged);
            screenManager.onLobbySettingsChanged.AddListener(OnLobbySettingsChanged);
            screenManager.onLeaveCurrentLobbyClicked.AddListener(OnLeaveCurrentLobbyClicked);
            screenManager.onStartGameClicked.AddListener(OnStartGameClicked);
            screenManager.onExitClicked.AddListener(OnExitButtonClicked);
            screenManager.onSkinChanged.AddListener(OnSkinChanged);
            screenManager.onLoadoutPreviewChanged.AddListener(OnLoadoutPreviewChanged);
            screenManager.onLoadoutColorPreview.AddListener(OnLoadoutColorPreview);
            screenManager.onShopRequested.AddListener(OnShopRequested);
            screenManager.onStatsRequested.AddListener(OnStatsRequested);
            screenManager.onReplayWatchRequested.AddListener(WatchReplay);
            screenManager.onTutorialRequested.AddListener(StartTutorial);
            // The tutorial entry is enabled whether or not the player has finished it;
            // OfferTutorialOnce only limits the automatic offer.
            screenManager.TutorialAvailable = true;
            screenManager.onMatchmakingClicked.AddListener(OnMatchmakingClicked);
            screenManager.onCancelMatchmakingClicked.AddListener(OnCancelMatchmakingClicked);

            #endregion

            #region Game events

            _gameApiClient.OnConnectedToServices += OnConnectedToServices;
            _inputHandler.OnInputConnected += OnInputConnected;
            _gameApiClient.OnPlayerDataLoaded += OnPlayerDataLoaded;

            #endregion

            #region Lobby events

            // Lobby events are subscribed on every flow, so the same handlers react whichever flow
            // is currently active.
            RegisterLobbyEvents();

            #endregion

            _matchmakingFlow.OnProgress += OnMatchmakingProgress;
            _matchmakingFlow.OnGameAllocated += OnMatchmakingAllocated;
            _matchmakingFlow.OnFailed += OnMatchmakingFailed;
            // The screen learns up front whether to offer matchmaking at all.
            screenManager.SetMatchmakingAvailable(_matchmakingFlow.IsAvailable);

            screenManager.onPurchaseClicked.AddListener(OnPurchaseClicked);
            screenManager.onBuyCoinsClicked.AddListener(OnBuyCoinsClicked);
            #endregion

            #region Main Character

            // Unity's implicit bool check catches both an unassigned and a destroyed controller.
            if (!mainHellmetController)
            {
                Debug.LogWarning("[UIManager] mainHellmetController ist nicht zugewiesen -- die Charaktervorschau im Hauptmenue bleibt unveraendert.");
            }
            else
            {
                // Keine Shader-Globals in der Session-Szene pollen (Feedback zur Charaktervorschau).
                mainHellmetController.OcclusionOutlineEnabled = false;
            }
            // The preview colour choices come from the same array that OnLoadoutColorPreview
            // indexes into.
            screenManager.SetLoadoutPreviewColors(previewTeamColors);

            #endregion
            // Awake is async void, so it returns at this await; Start can run before the profile
            // arrives, and all subscriptions above are already live by then.
            await LoadPlayerData();
        }

        private async Task LoadPlayerData()
        {
            // If the profile request fails, the screen gets null instead of stale or partial data,
            // and the failure goes only to the log.
            try
            {
                var profile = await _platformApiClient.GetProfile();
                screenManager.SetProfile(profile);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UIManager] Profil konnte nicht geladen werden: {ex.Message}");
                screenManager.SetProfile(null);
            }
        }

        private async void OnJoinClicked(Guid lobbyId)
        {
            // A join always uses the online flow, even if a local lobby was hosted before, because
            // lobby ids come from the online lobby list or an invite.
            try
            {
                ActivateFlow(_onlineFlow);
                screenManager.ShowProgressIndicator("joining lobby...");
                await _matchFlow.JoinAsync(lobbyId);
                screenManager.ShowLobbies(false);
                // This is reached only after JoinAsync succeeds; on failure the lobby list stays
                // open and the join screen is never shown.
                screenManager.ShowCurrentLobby(CurrentLobbyConfig.Join);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UIManager] Beitritt fehlgeschlagen: {ex}");
                // Drops a camera route that the invite path may have reserved, so the menu camera
                // does not stay aimed at a lobby that was never joined.
                screenManager.ClearCameraRoute();
                _confirmationBox.Show("Join Failed",
                    ex is ApiException ? ex.Message : "Could not join the lobby. Please try again.",
                    ConfirmationSeverity.Error);
                // Reloads the list, because the lobby that failed may have closed or filled up in
                // the meantime.
                RefreshLobbyList();
            }
            finally
            {
                // Runs on both success and failure, so the progress indicator never stays on
                // screen.
                screenManager.HideProgressIndicator();
            }
        }

        private async void OnStartGameClicked()
        {
            try
            {
                // Starting goes through whichever flow is active, online or local.
                screenManager.ShowProgressIndicator("starting game...");
                await _matchFlow.StartAsync();
            }
            catch (Exception ex)
            {
                // Service errors and invalid-state errors carry text meant for the player and are
                // shown as is; any other exception gets a generic message.
                Debug.LogWarning($"[UIManager] Start fehlgeschlagen: {ex}");
                //sonst bleibt der Client stumm -- keine Nachricht kommt, solange niemand startet
                _confirmationBox.Show("Start Failed",
                    ex is ApiException or InvalidOperationException
                        ? ex.Message
                        : "Could not start the game. Please try again.",
                    ConfirmationSeverity.Error);
            }
            finally
            {
                screenManager.HideProgressIndicator();
            }
        }

        private async void OnLeaveCurrentLobbyClicked()
        {
            try
            {
                screenManager.ShowProgressIndicator("leaving lobby...");
                await _matchFlow.LeaveAsync();
            }
            catch (Exception)
            {
                // The error box is the only visible result of a failure; the cleanup below still
                // runs.
                _confirmationBox.Show("Error", "Could not properly leave the lobby.",ConfirmationSeverity.Error);
            }
            finally
            {
                // The lobby view is reset whether or not leaving succeeded, so the UI always goes
                // back to the no-lobby state.
                screenManager.HideProgressIndicator();
                screenManager.ShowCurrentLobby(CurrentLobbyConfig.None);
                screenManager.UpdateCurrentLobby(null);
            }
        }

        private async void Start()
        {
            // Announces the menu state to the lobby and presence services each time the menu scene
            // starts.
            _lobbyService.PublishMenuStatus();
            _discordService.PublishMenuStatus();
            // If a player input already exists, the splash is skipped; otherwise the splash waits
            // for OnInputConnected.
            if (_inputHandler.PlayerInput)
            {
                screenManager.ShowSplash(false);
                // If the services are already initialized, only the player data is fetched again;
                // otherwise the full connection path runs.
                if (_gameApiClient.IsInitialized)
                {
                    screenManager.ShowMainMenu(true);
                    await _gameApiClient.GetInitPlayerData();
                }
                else
                {
                    ConnectToServices();
                }
            }
            else
            {
                screenManager.ShowSplash(true);
            }
        }

        /// <summary>
        /// Mirrors every subscription made in Awake, so no service event can reach this object
        /// after it is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            #region Mapping

            #region ScreenManager to UIManager

            screenManager.onHostClicked.RemoveListener(OnHostClicked);
            screenManager.onLocalHostClicked.RemoveListener(OnLocalHostClicked);
            screenManager.onLobbiesClicked.RemoveListener(OnShowOpenGamesClicked);
            screenManager.onOpenFriendsClicked.RemoveListener(OnOpenFriendsClicked);
            screenManager.onCloseLobbies.RemoveListener(OnCloseLobbiesClicked);
            screenManager.onJoinClicked.RemoveListener(OnJoinClicked);
            screenManager.onTeamChanged.RemoveListener(OnTeamChanged);
            screenManager.onSlotChanged.RemoveListener(OnSlotChanged);
            screenManager.onLobbySettingsChanged.RemoveListener(OnLobbySettingsChanged);
            screenManager.onLeaveCurrentLobbyClicked.RemoveListener(OnLeaveCurrentLobbyClicked);
            screenManager.onStartGameClicked.RemoveListener(OnStartGameClicked);
            screenManager.onExitClicked.RemoveListener(OnExitButtonClicked);
            screenManager.onSkinChanged.RemoveListener(OnSkinChanged);
            screenManager.onLoadoutPreviewChanged.RemoveListener(OnLoadoutPreviewChanged);
            screenManager.onLoadoutColorPreview.RemoveListener(OnLoadoutColorPreview);
            screenManager.onShopRequested.RemoveListener(OnShopRequested);
            screenManager.onStatsRequested.RemoveListener(OnStatsRequested);
            screenManager.onReplayWatchRequested.RemoveListener(WatchReplay);
            screenManager.onTutorialRequested.RemoveListener(StartTutorial);
            screenManager.onMatchmakingClicked.RemoveListener(OnMatchmakingClicked);
            screenManager.onCancelMatchmakingClicked.RemoveListener(OnCancelMatchmakingClicked);
            // The matchmaking and purchase subscriptions are removed here together with the screen
            // listeners, although Awake adds them in a separate block.
            _matchmakingFlow.OnProgress -= OnMatchmakingProgress;
            _matchmakingFlow.OnGameAllocated -= OnMatchmakingAllocated;
            _matchmakingFlow.OnFailed -= OnMatchmakingFailed;
            screenManager.onPurchaseClicked.RemoveListener(OnPurchaseClicked);
            screenManager.onBuyCoinsClicked.RemoveListener(OnBuyCoinsClicked);
            #endregion

            #region Game events

            _inputHandler.OnInputConnected -= OnInputConnected;
            _gameApiClient.OnConnectedToServices -= OnConnectedToServices;
            _gameApiClient.OnPlayerDataLoaded -= OnPlayerDataLoaded;

            #endregion

            #region Lobby events
            
            // Uses the same Flows set as RegisterLobbyEvents, so both flows are unsubscribed.
            DeregisterLobbyEvents();
            #endregion

            #endregion
        }

        private void OnExitButtonClicked()
        {
            Application.Quit();
        }

        private void OnHostClicked(CreateLobbyDataDto data)
        {
            Host(_onlineFlow, data);
        }

        private void OnLocalHostClicked(CreateLobbyDataDto data)
        {
            // Without a separate local flow the local host request is silently ignored.
            if (_localFlow != null)
                Host(_localFlow, data);
        }

        private void ActivateFlow(IMatchFlow flow)
        {
            // Every later lobby command uses this flow, and the screen's feature toggles are
            // updated to match its capabilities.
            _matchFlow = flow;
            screenManager.SetSupportsOpenSlots(flow.SupportsOpenSlots);
            screenManager.SetSupportsUnlimitedDuration(flow.SupportsUnlimitedDuration);
            screenManager.SetSupportsStartElbevo(flow.SupportsStartElbevo);
        }

        /// <summary>
        /// Shared hosting path for online and local play; only the flow passed in differs.
        /// </summary>
        private async void Host(IMatchFlow flow, CreateLobbyDataDto data)
        {
            try
            {
                ActivateFlow(flow);
                screenManager.ShowProgressIndicator("creating lobby...");
                // Only the map name and base count from the create request are passed to the flow.
                await _matchFlow.HostAsync(data.MapName, data.BaseCount);
                // The host lobby view appears only after the lobby exists; on failure the player
                // stays on the current screen.
                screenManager.ShowCurrentLobby(CurrentLobbyConfig.Host);
            }
            catch (Exception e)
            {
                // The exception is only logged; the player always sees the same generic message,
                // whatever the cause.
                Debug.Log(e);
                _confirmationBox.Show("Host Failed", "Could not create a lobby. Please try again.",
                    ConfirmationSeverity.Error);
            }
            finally
            {
                screenManager.HideProgressIndicator();
            }
        }

        private async void OnTeamChanged(byte team)
        {
            try
            {
                // There is no local rollback; the lobby view changes only when the flow pushes a
                // new lobby state.
                await _matchFlow.SetTeamAsync(team);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UIManager] Teamwechsel fehlgeschlagen: {ex}");
                _confirmationBox.Show("Team Failed",
                    ex is ApiException ? ex.Message : "Could not change your team. Please try again.",
                    ConfirmationSeverity.Error);
            }
        }

        private async void OnSlotChanged(int row, LobbySlotType type, byte team)
        {
            try
            {
                // Row, slot type and team are passed through as the UI sent them; checking them is
                // left to the flow.
                await _matchFlow.SetSlotAsync(row, type, team);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UIManager] Zeile {row} auf {type}/Team {team} fehlgeschlagen: {ex}");
                _confirmationBox.Show("Slot Failed",
                    ex is InvalidOperationException ? ex.Message : "Could not change this slot. Please try again.",
                    ConfirmationSeverity.Error);
            }
        }

        private async void OnLobbySettingsChanged(LobbySettingsDto settings)
        {
            try
            {
                // On failure the rules shown keep whatever the UI set until the next lobby state
                // arrives.
                await _matchFlow.SetLobbySettingsAsync(settings);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UIManager] Lobby-Regeln nicht gesetzt: {ex}");
                _confirmationBox.Show("Settings Failed", "Could not change the match rules. Please try again.",
                    ConfirmationSeverity.Error);
            }
        }

        private void OnShowOpenGamesClicked()
        {
            screenManager.ShowLobbies(true);
            // Clears the old entries first, so a stale list is not shown while the new one loads.
            screenManager.SetLobbyList(null);
            RefreshLobbyList();
        }

        private async void RefreshLobbyList()
        {
            try
            {
                screenManager.ShowProgressIndicator("loading lobbies...");
                // The list is always read from the online flow, whichever flow is active.
                LobbyListDto list = await _onlineFlow.GetLobbyListAsync();
                screenManager.SetLobbyList(list);
            }
            catch (Exception e)
            {
                Debug.Log(e);
                // On failure the lobby panel is closed as well, instead of staying open and empty.
                screenManager.ShowLobbies(false);
                _confirmationBox.Show("Error", "Could not load the lobby list.",ConfirmationSeverity.Error);
            }
            finally
            {
                screenManager.HideProgressIndicator();
            }
        }

        private void OnCloseLobbiesClicked()
        {
            screenManager.ShowLobbies(false);
        }

        private void OnOpenFriendsClicked()
        {
            // Friend invites need the platform overlay; without it an info box explains this and
            // nothing else happens.
            if (!_onlineFlow.IsSteamAvailable)
            {
                _confirmationBox.Show("Steam Overlay",
                    "The Steam overlay is not available. Start the game through Steam to invite friends.",
                    ConfirmationSeverity.Info);
                return;
            }

            _onlineFlow.OpenFriendsOverlay();
        }

        private void OnInputConnected()
        {
            // Stops accepting further input connections while start-up continues; the failure
            // paths turn this back on.
            _inputHandler.SetAcceptInput(false);
            screenManager.ShowSplash(false);

            // The EULA comes first; the connection (and thereby the service sign-in) only starts after consent.
            if (EulaAcceptance.HasAccepted)
            {
                ConnectToServices();
            }
            else
            {
                ShowEulaThenConnect();
            }
        }

        private void ShowEulaThenConnect()
        {
            // Localized heading filled with the running app version and a fixed text, followed by
            // the full EULA body.
            string body = string.Format(Localization.Get("eula.version"), Application.version, "2026-09-14")
                          + "\n\n" + EulaText.Get();
            // Only the accept button has a callback; the decline callback is null, so declining
            // leaves the player on a screen with no connection.
            _confirmationBox.Show("EULA", body, ConfirmationSeverity.Info, () =>
            {
                EulaAcceptance.MarkAccepted();
                ConnectToServices();
            }, null, Localization.Get("eula.accept"));
        }

        /// <summary>
        /// The loading screen stays visible after a successful Init; OnPlayerDataLoaded hides it
        /// once the player data has arrived.
        /// </summary>
        private async void ConnectToServices()
        {
            screenManager.ShowLoadingScreen(true);
            try
            {
                await _gameApiClient.Init();
                screenManager.SetProgressMessage("Loading initial data...");
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                screenManager.ShowLoadingScreen(false);
                // Resets the input state, so the splash can take an input connection again and
                // restart the whole path from OnInputConnected.
                _inputHandler.ReleasePlayer();
                _inputHandler.SetAcceptInput(true);
                _confirmationBox.Show("Connection Failed", "Could not connect to the game services. Please try again.",
                    ConfirmationSeverity.Error, () =>
                    {
                        // The splash returns only when the error box is dismissed.
                        screenManager.ShowSplash(true);
                    });
            }
        }

        private void OnPlayerDataLoaded(InitPlayerData playerData)
        {
            // Online ist der eigene Steam-Name die Quelle der Wahrheit; Spielernamen in Stats
            // und Rangliste kommen von dort, nicht aus dem Loadout-Namensfeld.
            string steamName = _onlineFlow.LocalDisplayName;
            // For example, a blank online name such as "" or "  " falls back to the stored player
            // name.
            screenManager.SetPlayerName(string.IsNullOrWhiteSpace(steamName) ? playerData.PlayerName : steamName);
            screenManager.SetLoadoutData(playerData.AvailableSkins, playerData.CurrentSkin);
            // Owned music goes into the shared music library, not into the screen.
            MusicLibrary.SetOwned(playerData.AvailableMusic);
            screenManager.SetMapList(playerData.AvailableMaps);
            screenManager.SetCurrency(playerData.Balance);
            screenManager.ShowLoadingScreen(false);

            // Launched through an invite: reserve the lobby camera route before the main menu
            // is shown, then join the invited lobby.
            bool invited = _onlineFlow.TryTakePendingInvite(out Guid inviteLobby);
            if (invited)
            {
                // Must come before ShowMainMenu, so the menu camera heads for the lobby instead of
                // the main station.
                screenManager.ReserveCameraRoute(MenuStation.Lobby);
            }
            screenManager.ShowMainMenu(true);
            if (invited)
            {
                // An invited launch never shows the tutorial offer; it goes straight into the join
                // path.
                OnJoinClicked(inviteLobby);
            }
            else
            {
                OfferTutorialOnce();
            }
        }

        /// <summary>Startet das Tutorial aus dem Hauptmenue; Beenden bringt zurueck ins Hauptmenue.</summary>
        private void StartTutorial()
        {
            // The tutorial request is set before the scene change, and EnterGame is called with no
            // server and the map name "Tutorial".
            Tutorial.TutorialLaunch.Request();
            EnterGame(null, "Tutorial");
        }

        /// <summary>Beim ersten echten Start (kein Tutorial abgeschlossen, nie angeboten) einmalig anbieten.</summary>
        private void OfferTutorialOnce()
        {
            // Skips the offer when the tutorial is completed (tutorial.completed = 1) or was
            // already offered.
            if (PlayerPrefs.GetInt("tutorial.completed", 0) == 1
                || PlayerPrefs.GetInt(TutorialOfferedKey, 0) == 1)
            {
                return;
            }

            // The flag is saved before the box opens, so closing the game without answering still
            // counts as offered.
            PlayerPrefs.SetInt(TutorialOfferedKey, 1);
            PlayerPrefs.Save();
            // "Yes" starts the tutorial; "no" is an empty callback, so declining only closes the
            // box.
            _confirmationBox.Show(Localization.Get("tutorial.offer.title"), Localization.Get("tutorial.offer.text"),
                ConfirmationSeverity.Info, StartTutorial, () => { },
                Localization.Get("tutorial.offer.yes"), Localization.Get("tutorial.offer.no"));
        }

        private async void OnInviteAccepted(Guid lobbyId)
        {
            // An invite takes priority over a matchmaking search, so a running search is cancelled
            // and its UI hidden first.
            if (_matchmakingFlow.IsSearching)
            {
                await _matchmakingFlow.CancelAsync();
                screenManager.HideMatchmakingSearch();
            }
            // Lobby membership is checked on the active flow; outside a lobby the invite joins
            // directly without asking.
            if (!_matchFlow.IsInLobby)
            {
                OnJoinClicked(lobbyId);
                return;
            }

            // Only the confirm button leaves the current lobby; without confirmation the player
            // stays where they are.
            _confirmationBox.Show("Invitation",
                "You are already in a lobby. Leave it and follow the invitation?",
                ConfirmationSeverity.Info,
                () => SwitchToInvitedLobby(lobbyId));
        }

        private async void SwitchToInvitedLobby(Guid lobbyId)
        {
            try
            {
                // Leaves through the active flow, which can be the local one, before the online
                // join.
                await _matchFlow.LeaveAsync();
            }
            catch (Exception ex)
            {
                // Trotzdem beitreten versuchen -- OnJoinClicked meldet ein reales Scheitern.
                Debug.LogWarning($"[UIManager] Verlassen vor dem Wechsel fehlgeschlagen: {ex.Message}");
            }
            // Runs even after a failed leave; if the state no longer allows it, the join itself
            // shows the error.
            OnJoinClicked(lobbyId);
        }

        private void OnLoadoutPreviewChanged(SkinDataDto skinData)
        {
            // Preview only: nothing is saved here; saving happens in OnSkinChanged.
            if (!mainHellmetController || skinData == null) return;
            mainHellmetController.ApplySkin(skinData.Helmet, skinData.Face, skinData.Body, skinData.Legs);
            // The diorama is optional, so the platform and house preview are applied only when it
            // is assigned.
            if (baseDiorama)
                baseDiorama.Show(skinData.Platform, skinData.House);
        }

        private void OnLoadoutColorPreview(int index)
        {
            // Out-of-range or negative indexes are ignored, and so is a missing colour array.
            if (previewTeamColors == null || index < 0 || index >= previewTeamColors.Length) return;
            Color c = previewTeamColors[index];
            // The palette array may be shorter than the colour array; for example, with 4 colours
            // and 2 palettes, index 3 uses colour 3 with a null palette.
            Texture2D palette = previewTeamPalettes != null && index < previewTeamPalettes.Length ? previewTeamPalettes[index] : null;
            if (mainHellmetController)
                mainHellmetController.SetColor(c, palette);
            if (baseDiorama)
                baseDiorama.SetTeam(palette, c);
        }

        private async void OnSkinChanged(SkinDataDto skinData)
        {
            // Ein Fehler blockiert das Auswaehlen nicht -- der Rest des Menues funktioniert trotzdem.
            try
            {
                // The server call saves the chosen loadout; the preview has already been applied
                // separately.
                await _gameApiClient.SetSkin(skinData);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UIManager] Loadout konnte nicht gespeichert werden: {ex.Message}");
            }
        }

        private async void OnShopRequested()
        {
            try
            {
                // Each shop request fetches the whole offer again; Purchase relies on this to show
                // items as owned.
                ShopOfferDto offer = await _shopApiClient.GetOffer();
                screenManager.SetShopOffer(offer);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UIManager] Shop konnte nicht geladen werden: {ex.Message}");
                screenManager.ShowShopMessage("Could not load the shop. Please try again.");
            }
        }

        private async void OnMatchmakingClicked(MatchmakingMode mode)
        {
            // The search UI appears before the service call, so the player gets feedback at once;
            // on failure OnMatchmakingFailed hides it again.
            screenManager.ShowMatchmakingSearch(mode);
            try
            {
                await _matchmakingFlow.StartAsync(mode);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UIManager] Einreihen fehlgeschlagen: {ex.Message}");
                // Failures go through the same path as service-reported failures, so the error UI
                // stays the same in both cases.
                OnMatchmakingFailed(ex is ApiException ? ex.Message : "Die Verbindung zu den Spieldiensten ist abgerissen.");
            }
        }

        private async void OnCancelMatchmakingClicked()
        {
            // The UI is hidden before the cancel request finishes, so the player is not kept
            // waiting on it.
            screenManager.HideMatchmakingSearch();
            await _matchmakingFlow.CancelAsync();
        }

        private void OnMatchmakingProgress(MatchmakingProgress progress)
        {
            screenManager.UpdateMatchmakingSearch(progress);
        }

        private void OnMatchmakingAllocated(GameServerInfo serverInfo, string mapName)
        {
            // The search panel is hidden before the scene change starts.
            screenManager.HideMatchmakingSearch();
            // A matchmade game gets its map name from the matchmaking result, not from a lobby
            // state.
            EnterGame(serverInfo, mapName);
        }

        private void OnMatchmakingFailed(string reason)
        {
            screenManager.HideMatchmakingSearch();
            _confirmationBox.Show(Localization.Get("matchmaking.failed"), reason, ConfirmationSeverity.Error);
        }

        private async void OnStatsRequested()
        {
            try
            {
                PlayerProfileDto profile = await _statsApiClient.GetMyProfile();
                // An empty player id skips the match history request and shows an empty list
                // instead.
                var matches = profile.PlayerId == Guid.Empty
                    ? new List<MatchSummaryDto>()
                    : await _statsApiClient.GetRecentMatches(profile.PlayerId, ScreenManager.StatsMatchCount);
                screenManager.SetStats(profile, matches);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UIManager] Statistik konnte nicht geladen werden: {ex.Message}");
                screenManager.ShowStatsMessage(Localization.Get("stats.error"));
            }
        }

        private void OnPurchaseClicked(ShopEntryDto entry)
        {
            // Missing or already-owned entries do not open the purchase dialog.
            if (entry == null || entry.Owned) return;
            // Musik hat keinen SkinDefinitions-Eintrag: der Katalogtitel ist der einzige Anzeigename.
            string name = entry.IsMusic
                ? MusicLibrary.Find(entry.SkinName)?.Title ?? entry.SkinName
                : entry.SkinName;
            // "Buy" starts the purchase; "Cancel" returns focus to the shop grid, so browsing can
            // go on.
            _confirmationBox.Show("Confirm purchase",
                $"Buy {name} for {entry.Price} coins?", ConfirmationSeverity.Info,
                () => Purchase(entry), screenManager.FocusShopGrid, "Buy", "Cancel"); // Abbruch: gekauft werden kann weiter
        }

        private async void Purchase(ShopEntryDto entry)
        {
            try
            {
                screenManager.ShowProgressIndicator("buying...");
                PurchaseResultDto result = await _shopApiClient.Purchase(entry.Id);
                // The balance comes from the server response instead of being calculated locally.
                screenManager.SetCurrency(result.Balance);
                // The item kind in the result decides where the new item is recorded: the music
                // library or the screen's skin list.
                if (result.Kind == ShopItemKind.Music)
                {
                    MusicLibrary.AddOwned(result.SkinName);
                }
                else
                {
                    screenManager.AddAvailableSkin(result.SkinName);
                }
                // Reloading the offer redraws the grid, so the bought entry now shows as owned.
                OnShopRequested(); // Grid frisch aufbauen (Gekauft-Anzeige)
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UIManager] Kauf fehlgeschlagen: {ex.Message}");
                _confirmationBox.Show("Purchase Failed",
                    ex is ApiException ? ex.Message : "Could not complete the purchase. Please try again.",
                    ConfirmationSeverity.Error, screenManager.FocusShopGrid, null); // Fehlersheet: OK schliesst
            }
            finally
            {
                screenManager.HideProgressIndicator();
            }
        }

        private async void OnBuyCoinsClicked()
        {
            // The button stays disabled until the request ends, so a double click cannot start two
            // purchases.
            screenManager.SetBuyCoinsEnabled(false); // Doppelklick-Schutz
            try
            {
                // Buys the test currency product; the new balance comes from the result.
                CurrencyPurchaseResultDto result = await _currencyPurchaseFlow.BuyTestProductAsync();
                screenManager.SetCurrency(result.Balance);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UIManager] Waehrungskauf fehlgeschlagen: {ex.Message}");
                _confirmationBox.Show("Purchase Failed",
                    ex is ApiException ? ex.Message : "Could not complete the purchase. Please try again.",
                    ConfirmationSeverity.Error, screenManager.FocusShopGrid, null);
            }
            finally
            {
                screenManager.SetBuyCoinsEnabled(true);
            }
        }

        /// <summary>
        /// Called by the API client once Init has connected; loading the player data here leads on
        /// to OnPlayerDataLoaded.
        /// </summary>
        private async void OnConnectedToServices()
        {
            Debug.Log("Initial data loaded");
            try
            {
                await _gameApiClient.GetInitPlayerData();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                // Same recovery as a failed connection: hide loading, free the input, and go back
                // to the splash once the box is dismissed.
                screenManager.ShowLoadingScreen(false);
                _inputHandler.ReleasePlayer();
                _inputHandler.SetAcceptInput(true);
                _confirmationBox.Show("Loading failed", "Could not load player data. Please try again.",
                    ConfirmationSeverity.Error, () =>
                    {
                        screenManager.ShowSplash(true);
                    });
            }
        }

        private void CompletedLoading(AsyncOperation asyncOperation)
        {
            // Turns the "Player" action map back on for gameplay once the game scene has loaded; a
            // missing map is skipped, not treated as an error.
            _inputHandler.PlayerInput.actions.FindActionMap("Player", false)?.Enable();
            asyncOperation.allowSceneActivation = true;
        }

        #region Match flows

        /// <summary>
        /// One flow, or two when a separate local flow exists; _localFlow is set only in Awake, so
        /// registering and deregistering both see the same set.
        /// </summary>
        private System.Collections.Generic.IEnumerable<IMatchFlow> Flows =>
            _localFlow == null ? new[] { _onlineFlow } : new[] { _onlineFlow, _localFlow };

        /// <summary>
        /// Subscribes both flows, so events from the inactive flow also reach these handlers.
        /// </summary>
        private void RegisterLobbyEvents()
        {
            foreach (IMatchFlow flow in Flows)
            {
                flow.OnLobbyStateChanged += OnLobbyStateChanged;
                flow.OnHostStarted += OnHostStarted;
                flow.OnGameAllocated += OnGameAllocated;
                flow.OnLobbyClosed += OnLobbyClosed;
                flow.OnMatchFailed += OnMatchFailed;
                flow.OnInviteAccepted += OnInviteAccepted;
            }
        }

        private void OnLobbyStateChanged(LobbyStateDto lobbyState)
        {
            // Cached before the screen update, so a game allocated afterwards uses this lobby's
            // map.
            _lastLobbyState = lobbyState;
            screenManager.UpdateCurrentLobby(lobbyState);
        }

        private void OnHostStarted()
        {
            screenManager.ShowCurrentLobby(CurrentLobbyConfig.HostStarted);
        }

        private void OnMatchFailed(string reason)
        {
            // Puts the lobby view back for the player's role (host or joiner), so the match can be
            // started again or waited for.
            screenManager.ShowCurrentLobby(_matchFlow.IsHost ? CurrentLobbyConfig.HostStarted : CurrentLobbyConfig.Join);
            _confirmationBox.Show("Start Failed", reason, ConfirmationSeverity.Error);
        }

        private void WatchReplay(string path)
        {
            // Any failure to read the replay, or a replay with no chunks, ends in the same error
            // box.
            Replays.ReplayReader replay;
            try
            {
                replay = new Replays.ReplayReader(path);
                if (replay.Chunks.Count == 0)
                {
                    // A replay with no chunks is treated like a broken file.
                    throw new System.IO.InvalidDataException("Keine Frames");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Replay] {path} nicht abspielbar: {ex.Message}");
                _confirmationBox.Show("Replay", Localization.Get("stats.replays.error"),
                    ConfirmationSeverity.Error);
                return;
            }
            // Replays sind patch-spezifisch: nicht blockieren, aber im Log markieren.
            if (replay.AppVersion != Application.version)
            {
                Debug.LogWarning($"[Replay] Aufgenommen mit {replay.AppVersion}, laeuft auf {Application.version}");
            }

            // The replay is requested before EnterGame, with no game server and the map name
            // stored in the replay.
            Replays.ReplayLaunch.Request(replay);
            EnterGame(null, replay.Init.MapName);
        }

        private void OnGameAllocated(GameServerInfo serverInfo)
        {
            // The map name can be null if no lobby state has arrived yet.
            EnterGame(serverInfo, _lastLobbyState?.MapName);
        }

        /// <summary>Alle Wege ins Spiel gehen hierher.</summary>
        private void EnterGame(GameServerInfo serverInfo, string mapName)
        {
            // Tutorial and replay paths pass null, so the stored game server info is left as it
            // was.
            if (serverInfo != null)
            {
                _currentGameServer.SetGameServerInfo(serverInfo);
                Debug.Log(serverInfo.Ip + ":" + serverInfo.Port);
            }

            _loadingScreen.Show();
            _loadingScreen.SetMap(mapName);
            // The status starts at 5% progress; the game scene then carries on from there.
            _loadingScreen.SetStatus(Localization.Get("loading.status.connecting"), 0.05f);
            // The game scene is loaded additively before the menu scene is unloaded;
            // CompletedLoading runs when loading completes.
            SceneManager.LoadSceneAsync("GameScene", LoadSceneMode.Additive)
                .completed += CompletedLoading;
            SceneManager.UnloadSceneAsync("MainMenu");
        }

        private void OnLobbyClosed()
        {
            // Resets the lobby view and clears its data before telling the player the lobby was
            // closed.
            screenManager.ShowCurrentLobby(CurrentLobbyConfig.None);
            screenManager.UpdateCurrentLobby(null);
            screenManager.ShowLobbyClosed();
        }

        /// <summary>
        /// Removes exactly the handlers added in RegisterLobbyEvents, from the same flows.
        /// </summary>
        private void DeregisterLobbyEvents()
        {
            foreach (IMatchFlow flow in Flows)
            {
                flow.OnLobbyStateChanged -= OnLobbyStateChanged;
                flow.OnHostStarted -= OnHostStarted;
                flow.OnGameAllocated -= OnGameAllocated;
                flow.OnLobbyClosed -= OnLobbyClosed;
                flow.OnMatchFailed -= OnMatchFailed;
                flow.OnInviteAccepted -= OnInviteAccepted;
            }
        }

        #endregion
    }
}
