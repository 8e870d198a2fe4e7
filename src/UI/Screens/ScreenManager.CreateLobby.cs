/*
 * Drives the main menu's lobby screens: the Create Lobby panel where a map is picked, the
 * current-lobby panel with its shared match settings, the lobby list and the settings panel. Each
 * Show method toggles a panel's display, requests a camera station, refreshes interactivity and
 * then moves focus to a sensible button. Lobby settings live in one shared _lobbySettings object
 * that only the host may change; each host edit redraws the view and raises onLobbySettingsChanged
 * with a clone. Awake must run first, because it queries every element by name and wires the
 * buttons that the other methods rely on.
 */
using Discord.Sdk;
using Elbevo.Core.ECS.Types;
using Elbevo.Services;
using Elbevo.Services.Models.GameApi;
using Elbevo.UI.MenuCamera;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    public partial class ScreenManager: MonoBehaviour
    {
        /// <summary>
        /// Switches the current-lobby panel between its four modes; the station is requested before
        /// the switch, so the camera moves even for the HostStarted case, which leaves the host
        /// flag and tabs untouched.
        /// </summary>
        public void ShowCurrentLobby(CurrentLobbyConfig value)
        {
            // The camera leads: cut to the play station, or the lobby station while in a lobby.
            RequestStation(value == CurrentLobbyConfig.None
                            ? MenuStation.Play
                            : MenuStation.Lobby);
            switch (value)
            {
                // Leaving a lobby drops host rights and clears the tab state, pending arrow focus,
                // the lineup and the characters, so a later lobby starts from a blank view.
                case CurrentLobbyConfig.None:
                    _currentLobby.style.display = DisplayStyle.None;
                    _isHost = false;
                    ResetLobbyTabs();
                    _pendingArrowFocus = null;
                    // The Unity object check skips the clear when no lineup is assigned or it has
                    // been destroyed.
                    if (lobbyLineup)
                    {
                        lobbyLineup.Clear();
                    }
                    ClearLobbyCharacters();
                    break;
                case CurrentLobbyConfig.Host:
                    _isHost = true;
                    // Settings and rows are rebuilt before the start condition is applied, so the
                    // start button reflects the freshly built roster.
                    ShowLobbyView(LobbyView.Players, focus: false);
                    _currentLobby.style.display = DisplayStyle.Flex;
                    _startGameButton.style.display = StyleKeyword.Initial;
                    _leaveCurrentLobbyButton.style.display = StyleKeyword.Initial;
                    RefreshLobbySettingsView();
                    RebuildCurrentLobbyRows();
                    ApplyStartCondition();
                    // GetDefaultFocusTarget runs inside the scheduled lambda, so the target is
                    // chosen only after the rows above have been rebuilt, not at the moment this
                    // line runs.
                    _currentLobby.schedule.Execute(() => FocusDeferred(GetDefaultFocusTarget()));
                    break;
                case CurrentLobbyConfig.Join:
                    _isHost = false;
                    ShowLobbyView(LobbyView.Players, focus: false);
                    RefreshLobbySettingsView();
                    RebuildCurrentLobbyRows();
                    _currentLobby.style.display = DisplayStyle.Flex;
                    // Guests never see the start button; the leave button stays as their only
                    // action and takes focus.
                    _startGameButton.style.display = DisplayStyle.None;
                    _leaveCurrentLobbyButton.style.display = StyleKeyword.Initial;
                    FocusDeferred(_leaveCurrentLobbyButton);
                    break;
                // Once the host has started the match, both buttons are hidden while the panel
                // stays visible.
                case CurrentLobbyConfig.HostStarted:
                    _currentLobby.style.display = DisplayStyle.Flex;
                    _startGameButton.style.display = DisplayStyle.None;
                    _leaveCurrentLobbyButton.style.display = DisplayStyle.None;
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(value), value, null);
            }

            UpdateMainMenuInteractivity();

            // Only the no-lobby case asks for focus to be ensured here, because the other cases
            // already placed focus on a lobby button above.
            if (value == CurrentLobbyConfig.None)
            {
                EnsureFocus();
            }
        }

        public void ShowLobbies(bool value)
        {
            _lobbies.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            UpdateMainMenuInteractivity();
            // Focus goes to the refresh button while the list is open and back to the button that
            // opened it when it closes.
            FocusDeferred(value ? _refreshLobbiesButton : _lobbyListButton);
        }

        public void ShowSettingsPanel(bool value)
        {
            // The camera turns to the settings station while the panel is open.
            RequestStation(value ? MenuStation.Options : MenuStation.Play);
            _settingsPanel.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            UpdateMainMenuInteractivity();

            if (value)
            {
                // The settings panel is reset each time it opens, so it starts from its default
                // state before the default focus target is picked.
                _settings.Reset();
                FocusDeferred(_settings.DefaultFocusTarget);
            }
            else
            {
                FocusDeferred(_settingsButton);
            }
        }

        /// <summary>
        /// Called from Awake after the elements are queried, because every button used here must
        /// already be assigned; the toggles are optional and use null-conditional registration.
        /// </summary>
        private void SetupCreateLobby()
        {
            _mapPrevButton.clicked += () => StepMap(-1);
            _mapNextButton.clicked += () => StepMap(+1);
            _cancelCreateLobbyButton.clicked += () => ShowCreateLobby(false);
            _confirmCreateLobbyButton.clicked += OnConfirmCreateLobbyClicked;
            _weaponSetPrevButton.clicked += () => StepWeaponSet(-1);
            _weaponSetNextButton.clicked += () => StepWeaponSet(+1);
            _matchDurationPrevButton.clicked += () => StepMatchDuration(-1);
            _matchDurationNextButton.clicked += () => StepMatchDuration(+1);
            // Each toggle writes straight into _lobbySettings and then goes through
            // OnLobbySettingsEdited, which ignores guests.
            _friendlyFireToggle?.RegisterValueChangedCallback(evt =>
                {
                    _lobbySettings.FriendlyFire = evt.newValue;
                    OnLobbySettingsEdited();
                });
            _privateLobbyToggle?.RegisterValueChangedCallback(evt =>
                {
                    _lobbySettings.IsPrivate = evt.newValue;
                    OnLobbySettingsEdited();
                });

            RefreshCreateLobbyLabels();
            RefreshLobbySettingsView();
        }

        /// <summary>
        /// Display is set before RefreshCreateLobbyLabels because that method returns early unless
        /// the panel is already shown as Flex.
        /// </summary>
        public void ShowCreateLobby(bool value)
        {
            _createLobby.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            if (value)
            {
                RefreshCreateLobbyLabels();
            }
            UpdateMainMenuInteractivity();
            // On close, focus returns to the local play button when the panel was opened in local
            // mode and that button exists, and otherwise to the host button.
            FocusDeferred(value
                              ? _mapNextButton
                              : _createLobbyLocal && _localPlayButton != null
                                  ? _localPlayButton
                                  : _hostButton);
        }

        /// <summary>
        /// Wraps in both directions; the extra + Length keeps C#'s negative remainder in range,
        /// e.g. index 0, direction -1, 3 maps gives (-1 % 3 + 3) % 3 = 2, the last map. An empty
        /// _maps array makes the modulo throw.
        /// </summary>
        private void StepMap(int direction)
        {
            _mapIndex = ((_mapIndex + direction) % _maps.Length + _maps.Length) % _maps.Length;
            RefreshCreateLobbyLabels();
        }

        private void RefreshCreateLobbyLabels()
        {
            var current = _maps[_mapIndex];
            // The map name label is updated even while the panel is hidden, so it is correct when
            // the panel opens.
            _mapValueLabel.text = current.displayName;

            // Only fetch while the panel is actually open
            if (_createLobby == null || _createLobby.style.display != DisplayStyle.Flex)
            {
                return;
            }

            if (_mapPreviewImage != null)
            {
                // When no preview is found, the background image is cleared with StyleKeyword.None
                // rather than left showing the previous map.
                var preview = MapPreviewProvider.Get(current.mapName);
                _mapPreviewImage.style.backgroundImage =
                    preview
                        ? new StyleBackground(preview)
                        : new StyleBackground(StyleKeyword.None);
            }

            if (_mapBasesLabel != null)
            {
                // The localized template's {0} placeholder is replaced with the map's base count.
                _mapBasesLabel.text = Localization.Get("lobby.bases")
                                                  .Replace("{0}",
                                                      LobbySlots.BaseCountOf(current.mapName)
                                                                .ToString());
            }

            if (_mapDescriptionLabel != null)
            {
                _mapDescriptionLabel.text = MapPreviewProvider.DescriptionOf(current.mapName);
            }
        }

        /// <summary>
        /// The map name is read from the current index, and the base count is derived from that
        /// same name, so the payload always pairs a map with its own base count.
        /// </summary>
        private void OnConfirmCreateLobbyClicked()
        {
            var mapName = _maps[_mapIndex].mapName;
            ShowCreateLobby(false);

            var data = new CreateLobbyDataDto
            {
                MapName = mapName,
                BaseCount = LobbySlots.BaseCountOf(mapName),
            };

            // _createLobbyLocal is set by OpenCreateLobby, so the same confirm button raises
            // either the local-host or the online-host event.
            if (_createLobbyLocal)
            {
                onLocalHostClicked?.Invoke(data);
            }
            else
            {
                onHostClicked?.Invoke(data);
            }
        }

        private void OpenCreateLobby(bool local)
        {
            _createLobbyLocal = local;
            ShowCreateLobby(true);
        }

        /// <summary>
        /// Guests cannot cycle the weapon set; the host steps from the current set's position and
        /// wraps, e.g. with 3 sets, index 2 and direction +1 gives index 0.
        /// </summary>
        private void StepWeaponSet(int direction)
        {
            if (!_isHost)
                return;
            var sets = WeaponSets.All;
            var index = WeaponSetIndexOf(_lobbySettings.WeaponSet);
            index = ((index + direction) % sets.Length + sets.Length) % sets.Length;
            // The set's Id is narrowed to a byte to fit the settings field.
            _lobbySettings.WeaponSet = (byte)sets[index].Id;
            OnLobbySettingsEdited();
        }

        private void StepMatchDuration(int direction)
        {
            if (!_isHost)
                return;
            var options = MatchDurationOptions;
            // A duration missing from the active option list, for example after the list switches
            // between local and online options, is treated as index 0 before stepping; with 4
            // options, -1 then lands on index 3 and +1 on index 1.
            var index = System.Array.IndexOf(options, _lobbySettings.MatchDurationMinutes);
            if (index < 0)
            {
                index = 0;
            }

            index = ((index + direction) % options.Length + options.Length) % options.Length;
            _lobbySettings.MatchDurationMinutes = options[index];
            OnLobbySettingsEdited();
        }

        /// <summary>
        /// An unknown weapon-set id maps to index 0, so lookups and the label fall back to the
        /// first set instead of failing.
        /// </summary>
        private static int WeaponSetIndexOf(byte weaponSet)
        {
            var index = System.Array.FindIndex(WeaponSets.All,
                                               s => (int)s.Id == weaponSet);
            return index < 0 ? 0 : index;
        }

        /// <summary>
        /// Redraws the view first, then hands listeners the result of Clone rather than the live
        /// _lobbySettings object.
        /// </summary>
        private void OnLobbySettingsEdited()
        {
            if (!_isHost)
                return;
            RefreshLobbySettingsView();
            onLobbySettingsChanged?.Invoke(_lobbySettings.Clone());
        }

        // Guests see the settings read-only; only the host edits them.
        // The private row is shown only where open slots are supported.
        private void RefreshLobbySettingsView()
        {
            // Without the weapon-set label, the whole refresh is skipped; past this check the
            // other settings labels and arrow buttons are used without null checks.
            if (_weaponSetValueLabel == null)
                return;
            var sets = WeaponSets.All;
            _weaponSetValueLabel.text = sets[WeaponSetIndexOf(_lobbySettings.WeaponSet)].DisplayName;
            _matchDurationValueLabel.text =
                _lobbySettings.MatchDurationMinutes == LobbySettingsDto.UnlimitedDuration
                    ? Localization.Get("lobby.duration.unlimited")
                    : Localization.Get("lobby.duration.minutes")
                                  .Replace("{0}", _lobbySettings.MatchDurationMinutes.ToString());
            // SetValueWithoutNotify keeps these writes from firing the toggle callbacks, which
            // would otherwise raise the settings-changed event again on every redraw.
            _friendlyFireToggle?.SetValueWithoutNotify(_lobbySettings.FriendlyFire);
            _privateLobbyToggle?.SetValueWithoutNotify(_lobbySettings.IsPrivate);
            var editable = _isHost;
            _lobbySettingsBlock?.EnableInClassList("lobby-settings--readonly", !editable);
            // The weapon-set arrows are disabled when there is a single set, because cycling would
            // only wrap to the same entry.
            var cyclable = sets.Length > 1;
            _weaponSetPrevButton.SetEnabled(editable && cyclable);
            _weaponSetNextButton.SetEnabled(editable && cyclable);
            _matchDurationPrevButton.SetEnabled(editable);
            _matchDurationNextButton.SetEnabled(editable);
            _friendlyFireToggle?.SetEnabled(editable);
            _privateLobbyToggle?.SetEnabled(editable);
            if (_privateLobbyRow != null)
            {
                _privateLobbyRow.style.display =
                    _supportsOpenSlots ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // The start view and the lobby summary are refreshed last, from the updated settings.
            RefreshStartElbevoView(editable);
            RefreshLobbySummary();
        }

        /// <summary>
        /// Each capability setter stores its flag and redraws at once, so the private row and the
        /// duration labels follow the change.
        /// </summary>
        public void SetSupportsOpenSlots(bool value)
        {
            _supportsOpenSlots = value;
            RefreshLobbySettingsView();
        }

        public void SetSupportsUnlimitedDuration(bool value)
        {
            _supportsUnlimitedDuration = value;
            RefreshLobbySettingsView();
        }

        private void OnFriendsButtonClicked()
        {
            onOpenFriendsClicked?.Invoke();
        }

        /// <summary>
        /// Local play supports an unlimited duration and uses its own option list; otherwise the
        /// online list applies.
        /// </summary>
        private int[] MatchDurationOptions => _supportsUnlimitedDuration
                                                  ? LocalMatchDurationOptions
                                                  : OnlineMatchDurationOptions;

        private void Awake()
        {
            // Initial items
            _root = GetComponent<UIDocument>().rootVisualElement;
            _splash = _root.Q<VisualElement>("splash");
            _splashPrompt = _root.Q<Label>("splashPrompt");
            _mainMenu = _root.Q<VisualElement>("mainMenu");
            _currentLobby = _root.Q<VisualElement>("currentLobby");
            _currentLobbyHeader = _root.Q<Label>("currentLobbyHeader");
            _lobbies = _root.Q<VisualElement>("lobbies");
            _lobbiesHeader = _root.Q<Label>("lobbiesHeader");
            _settingsPanel = _root.Q<VisualElement>("settingsPanel");
            _settingsPanelHeader = _root.Q<Label>("settingsPanelHeader");
            _playPanel = _root.Q<VisualElement>("playPanel");
            _loadoutPanel = _root.Q<VisualElement>("loadoutPanel");
            _shopPanel = _root.Q<VisualElement>("shopPanel");
            // Commerce items
            _menuProfile = _root.Q<VisualElement>("menuProfile");
            _signedInAsLabel = _root.Q<Label>("signedInAsLabel");
            _profileNameLabel = _root.Q<Label>("profileNameLabel");
            _currencyLabel = _root.Q<Label>("currencyLabel");
            var versionLabel = _root.Q<Label>("versionLabel");
            if (versionLabel != null)
            {
                // The version label is optional and shows the application version prefixed with
                // "v".
                versionLabel.text = "v" + Application.version;
            }
            _shopGrid = _root.Q<VisualElement>("shopGrid");
            _shopPanelHeader = _root.Q<Label>("shopPanelHeader");
            _shopHintLabel = _root.Q<Label>("shopHintLabel");
            _buyCoinsButton = _root.Q<Button>("buyCoinsButton");
            _navPlayButton = _root.Q<Button>("navPlayButton");
            _navLoadoutButton = _root.Q<Button>("navLoadoutButton");
            _navShopButton = _root.Q<Button>("navShopButton");
            QueryLoadoutElements();
            QueryStatsElements();
            QueryReplayElements();
            QueryHelpElements();
            QueryMatchmakingElements();
            QueryStartElbevoElements();
            QueryLobbyMusicElements();
            QueryLobbyTabElements();
            _closeLobbiesButton = _root.Q<Button>("closeLobbiesButton");
            _refreshLobbiesButton = _root.Q<Button>("refreshLobbiesButton");
            // The friends button can be absent.
            _friendsButton = _root.Q<Button>("friendsButton");
            _privateLobbyToggle = _root.Q<Toggle>("privateLobbyToggle");
            _privateLobbyRowLabel = _root.Q<Label>("privateLobbyRowLabel");
            _privateLobbyRow = _root.Q<VisualElement>("privateLobbyRow");
            _friendlyFireToggle = _root.Q<Toggle>("friendlyFireToggle");
            _friendlyFireRowLabel = _root.Q<Label>("friendlyFireRowLabel");
            _currentLobbyMapLabel = _root.Q<Label>("currentLobbyMapLabel");
            _lobbyColumnPlayer = _root.Q<Label>("lobbyColumnPlayer");
            _lobbyColumnSlot = _root.Q<Label>("lobbyColumnSlot");
            _lobbyColumnTeam = _root.Q<Label>("lobbyColumnTeam");
            _lobbyRowsNoteLabel = _root.Q<Label>("lobbyRowsNoteLabel");
            _lobbySettingsBlock = _root.Q<VisualElement>("lobbySettingsBlock");
            _lobbySettingsHeader = _root.Q<Label>("lobbySettingsHeader");
            _leaveCurrentLobbyButton =
                _root.Q<Button>("leaveCurrentLobbyButton");
            _startGameButton = _root.Q<Button>("startGameButton");
            _createLobby = _root.Q<VisualElement>("createLobby");
            _createLobbyHeader = _root.Q<Label>("createLobbyHeader");
            _mapPrevButton = _root.Q<Button>("mapPrevButton");
            _mapNextButton = _root.Q<Button>("mapNextButton");
            _mapValueLabel = _root.Q<Label>("mapValueLabel");
            _mapPreviewImage = _root.Q<VisualElement>("mapPreviewImage");
            _mapBasesLabel = _root.Q<Label>("mapBasesLabel");
            _mapDescriptionLabel = _root.Q<Label>("mapDescriptionLabel");
            _cancelCreateLobbyButton = _root.Q<Button>("cancelCreateLobbyButton");
            _confirmCreateLobbyButton =
                _root.Q<Button>("confirmCreateLobbyButton");
            _weaponSetRowLabel = _root.Q<Label>("weaponSetRowLabel");
            _weaponSetPrevButton = _root.Q<Button>("weaponSetPrevButton");
            _weaponSetNextButton = _root.Q<Button>("weaponSetNextButton");
            _weaponSetValueLabel = _root.Q<Label>("weaponSetValueLabel");
            _matchDurationRowLabel = _root.Q<Label>("matchDurationRowLabel");
            _matchDurationPrevButton =
                _root.Q<Button>("matchDurationPrevButton");
            _matchDurationNextButton =
                _root.Q<Button>("matchDurationNextButton");
            _matchDurationValueLabel = _root.Q<Label>("matchDurationValueLabel");
            _lobbiesScrollView = _root.Q<ScrollView>("lobbiesScrollView");
            _currentLobbyScrollView = _root.Q<ScrollView>("currentLobbyScrollView");
            _currentLobbyCharacters = _root.Q<VisualElement>("currentLobbyCharacters");
            _lobbyListButton = _root.Q<Button>("lobbyListButton");
            _hostButton = _root.Q<Button>("hostButton");
            _settingsButton = _root.Q<Button>("settingsButton");
            _closeSettingsButton = _root.Q<Button>("closeSettingsButton");
            _exitButton = _root.Q<Button>("exitButton");
            // Social links
            _discordButton = _root.Q<Button>("discordButton");
            _instagramButton = _root.Q<Button>("instagramButton");

            // Connect items
            _hostButton.clicked += OnHostButtonClicked;
            _lobbyListButton.clicked += OnLobbyListButtonClicked;
            _closeLobbiesButton.clicked += OnCloseLobbiesButtonClicked;
            _refreshLobbiesButton.clicked += OnLobbyListButtonClicked;
            if (_friendsButton != null)
            {
                _friendsButton.clicked += OnFriendsButtonClicked;
            }
            _leaveCurrentLobbyButton.clicked +=
                OnLeaveCurrentLobbyClicked;
            _startGameButton.clicked += OnStartGameButtonClicked;
            _exitButton.clicked += OnExitButtonClicked;
            // The settings panel opens and closes through ShowSettingsPanel, so the camera station
            // and focus change together with the panel.
            _settingsButton.clicked += () => ShowSettingsPanel(true);
            _closeSettingsButton.clicked += () => ShowSettingsPanel(false);
            // Open the links via the platform.
            _discordButton.clicked += () => Application.OpenURL("https://discord.gg/EXAMPLE");
            _instagramButton.clicked += () => Application.OpenURL("https://www.instagram.com/example-studio");
            // Nav tabs
            _navPlayButton.clicked += () => RequestTab(MenuTab.Play);
            _navLoadoutButton.clicked += () => RequestTab(MenuTab.Loadout);
            _navShopButton.clicked += () => RequestTab(MenuTab.Shop);
            _navStatsButton.clicked += () => RequestTab(MenuTab.Stats);
            _navReplaysButton.clicked += () => RequestTab(MenuTab.Replays);
            _buyCoinsButton.clicked += OnBuyCoinsButtonClicked;
            SetupCreateLobby();
            SetupLoadout();
            // The settings panel is built with the audio manager and bound to the same root; its
            // tab changes move the camera to the credits station for the credits tab and to the
            // options station for the rest.
            _settings = new SettingsPanel(_audioManager);
            _settings.Bind(_root);
            _settings.TabChanged += tab => RequestStation(
                                       tab == SettingsTab.Credits
                                           ? MenuStation.Credits
                                           : MenuStation.Options);

            // Navigation moves are handled by the menu, caught on the way down.
            _root.RegisterCallback<NavigationMoveEvent>(OnNavigationMove, TrickleDown.TrickleDown);
            // Row navigation for the Create Lobby and Current Lobby panels
            RowNavigation.Attach(_root.Q("createLobbyPanel"), null);
            RowNavigation.Attach(_root.Q("currentLobbyPanel"), null);
            _confirmationBox.Closed += OnConfirmationClosed;
            // Rebuild the menu's labels when the language changes.
            RefreshLocalizedText();
            Elbevo.Services.Localization.OnLanguageChanged += RefreshLocalizedText;
        }
    }
}
