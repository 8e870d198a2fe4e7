/*
 * Drives the lobby's three pages (players, rules, music), the host-only music picker, the guests'
 * change dots, the matchmaking search panel and the replay browser labels. The Query methods look
 * up elements by name and attach click handlers. The Refresh and Show methods either return early
 * when a cached element is null or use it directly, so the Query methods are expected to run
 * first. Music state flows one way: SetLobbyMap loads the map theme to learn its default track,
 * and RebuildLobbyMusicGrid builds cards from _lobbySettings.MusicId. A host click writes the new
 * id back and calls OnLobbySettingsEdited. _lobbyView, _isHost and _lobbySettings are shared by
 * almost every method here.
 */
using System.Collections.Generic;
using Elbevo.Game;
using Elbevo.Services;
using Elbevo.Replays;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Label = UnityEngine.UIElements.Label;

namespace Elbevo.UI.Screens
{
    public partial class ScreenManager : MonoBehaviour
    {
        // No preview is playing any more: reset the card visualizers.
        private void ResetMusicBars()
        {
            // Only cards registered in _musicCardTracks are reset; each card's bar container is
            // found by its class name rather than by element name.
            foreach (Button btn in _musicCardTracks.Keys)
            {
                var bars = btn.Q(null, "music-card__bars");
                if (bars != null)
                {
                    // Bounded by both the bar count and the MusicBarRest length, so a card with
                    // more bars than rest heights leaves the extra bars untouched instead of
                    // indexing past the table.
                    for (int i = 0; i < bars.childCount && i < MusicBarRest.Length; i++)
                    {
                        bars[i].style.height = Length.Percent(MusicBarRest[i]);
                    }
                    // The playing class is cleared only on cards that actually contain a bars
                    // element.
                    SetClass(btn, "music-card--playing", false);
                }
            }
        }

        // ----- Loadout detail bar: shows the focused card's name + rarity -----

        private void ShowMusicDetail(MusicTrack track)
        {
            // The rarity label is used unchecked below, so it is assumed to exist whenever the
            // name label does.
            if (_loadoutDetailName == null)
            {
                return;
            }
            // Unity's bool conversion treats both null and destroyed tracks as false, which clears
            // the bar.
            if (!track)
            {
                _loadoutDetailName.text = string.Empty;
                _loadoutDetailRarity.text = string.Empty;
                return;
            }
            // For example, title "Dawn" with composer "K" shows "Dawn – K", while a blank composer
            // shows just "Dawn".
            _loadoutDetailName.text = string.IsNullOrWhiteSpace(track.Composer)
                ? track.Title
                : (track.Title + " – " + track.Composer);
            _loadoutDetailRarity.text = Localization.Get(RarityKey(track.Rarity));
            // Every SkinRarity value is visited so the class for the previous track's rarity is
            // removed and exactly one rarity-text modifier stays on.
            foreach (SkinRarity rarity in System.Enum.GetValues(typeof(SkinRarity)))
            {
                SetClass(_loadoutDetailRarity, "rarity-text--" + rarity.ToString().ToLowerInvariant(), rarity == track.Rarity);
            }
        }

        /// <summary>
        /// Lobby music cards store a string id in userData, not a MusicTrack, so they always yield
        /// null here; only cards in _musicCards can match.
        /// </summary>
        private MusicTrack FocusedMusicTrack()
        {
            // Any missing link in the chain (root, panel or focus controller) gives null, and the
            // pattern checks below then return null.
            var focused = _root?.panel?.focusController?.focusedElement as VisualElement;
            if (!(focused is Button btn) || !(btn.userData is MusicTrack track) || !_musicCards.Contains(btn))
            {
                return null;
            }
            return track;
        }

        // ----- Lobby music: host-only picker, synced through LobbySettingsDto -----

        private void QueryLobbyMusicElements()
        {
            // Either lookup may yield null; RebuildLobbyMusicGrid and RefreshLobbyMusicHint both
            // check before use.
            _lobbyMusicGrid = _root.Q<VisualElement>("lobbyMusicGrid");
            _lobbyMusicHint = _root.Q<Label>("lobbyMusicHint");
        }

        // Called with the lobby's map: load that map's theme asynchronously to learn its default track.
        private void SetLobbyMap(string mapName)
        {
            // The map name is stored on every call, even when the theme load below is skipped.
            _lobbyMapName = mapName;
            if (mapName == _lobbyDefaultTrackMap)
            {
                return;                                                   // already loading (or loaded) it
            }
            // Recording the map before starting the load lets the completion callback tell whether
            // a newer call has replaced it.
            _lobbyDefaultTrackMap = mapName;
            // Until the load finishes, the summary and grid show only the plain default label with
            // no track title.
            _lobbyDefaultTrack = null;
            // A null request leaves the default track null for this map, and no callback is ever
            // attached.
            var request = MapTheme.LoadAsync(mapName);
            if (request == null)
            {
                return;
            }
            // The callback captures mapName, so comparing it with the current field discards
            // results from a superseded map.
            request.completed += _ =>
            {
                if (_lobbyDefaultTrackMap != mapName)
                {
                    return;                                               // map changed; this load is stale
                }
                var theme = request.asset as MapTheme;
                // A missing asset or one that is not a MapTheme leaves the default track null.
                _lobbyDefaultTrack = theme ? theme.DefaultTrack : null;
                // The summary gains the default track's title. The grid is rebuilt only when the
                // music page is visible; otherwise ShowLobbyView rebuilds it on the next visit.
                RefreshLobbySummary();
                if (_lobbyView == LobbyView.Music)
                {
                    RebuildLobbyMusicGrid();
                }
            };
        }

        // An empty id stands for the lobby map's default track.
        private MusicTrack LobbyTrackFor(string musicId)
        {
            // Whitespace-only ids also count as the default. A Find miss returns whatever Find
            // gives, and callers fall back to the raw id when the track is falsy.
            return string.IsNullOrWhiteSpace(musicId) ? _lobbyDefaultTrack : MusicLibrary.Find(musicId);
        }

        private void RebuildLobbyMusicGrid()
        {
            if (_lobbyMusicGrid == null)
            {
                return;
            }
            // The focused id is read before Clear removes the cards, so the same entry can regain
            // focus after the rebuild.
            string focusedId = FocusedLobbyMusicId();
            _lobbyMusicGrid.Clear();
            _lobbyMusicCards.Clear();

            // A null MusicId is normalized to empty so it compares equal to the default entry's
            // id.
            string currentId = _lobbySettings.MusicId ?? string.Empty;
            var entries = new List<string>();
            // Hosts get the default entry first, followed by every unlocked track. Guests get a
            // single card, so entries never ends up empty.
            if (_isHost)
            {
                entries.Add(string.Empty);                                // the default track first
                foreach (MusicTrack track in MusicLibrary.Unlocked())
                {
                    entries.Add(track.Id);
                }
            }
            else
            {
                entries.Add(currentId);                                   // guests see the host's pick - a dead input, so show just it
            }

            Button focusCard = null;
            foreach (string entryId in entries)
            {
                MusicTrack track = LobbyTrackFor(entryId);
                string title = string.IsNullOrWhiteSpace(entryId)
                    ? Localization.Get("lobby.music.default")
                    : (track ? track.Title : entryId);
                Button card = CreateMusicCard(track, title, LobbyMusicSubtitle(entryId, track));
                // The card keeps its id string, not the track. FocusedLobbyMusicId and the
                // equipped loop in OnLobbyMusicCardClicked read it back as a string.
                card.userData = entryId;
                // A C# foreach variable is fresh on each iteration, so every handler reports its
                // own card's id.
                card.clicked += () => OnLobbyMusicCardClicked(entryId);

                // The check and tick overlays ignore picking so pointer clicks reach the card
                // button underneath.
                var check = new VisualElement { pickingMode = PickingMode.Ignore };
                check.AddToClassList("loadout-item-card__check");
                var tick = new VisualElement { pickingMode = PickingMode.Ignore };
                tick.AddToClassList("loadout-item-card__tick");
                check.Add(tick);
                card.Add(check);

                // Only the card whose id matches the stored selection carries the equipped mark.
                SetClass(card, "loadout-item-card--equipped", entryId == currentId);
                _lobbyMusicGrid.Add(card);
                _lobbyMusicCards.Add(card);
                // The previously focused entry wins; with no lobby card focused, the current
                // selection is used. For example, with focus elsewhere and MusicId "x", card "x"
                // is chosen.
                if (entryId == (focusedId ?? currentId))
                {
                    focusCard = card;
                }
            }

            // The hint and the shared music-card state are refreshed only after all cards exist.
            RefreshLobbyMusicHint();
            RefreshMusicCards();
            if (_lobbyView == LobbyView.Music)
            {
                // If no card matched, for example when the stored id is not among the unlocked
                // tracks, the first card gets focus. Index 0 always exists because entries is
                // never empty.
                FocusDeferred(focusCard ?? _lobbyMusicCards[0]);
            }
        }

        private static string LobbyMusicSubtitle(string musicId, MusicTrack track)
        {
            if (!track)
            {
                return string.Empty;
            }
            // The default card's title is already the localized "default" label, so its subtitle
            // carries the track title; other cards show the composer.
            return MusicRowSubtitle(string.IsNullOrWhiteSpace(musicId) ? track.Title : track.Composer, track);
        }

        // Host: selecting another track stores it and starts its preview.
        // Otherwise (guest, or the already selected card): toggle a preview of the card.
        private void OnLobbyMusicCardClicked(string musicId)
        {
            MusicTrack track = LobbyTrackFor(musicId);
            // Only a host picking a different id changes the setting. Guests, and hosts clicking
            // the already selected card, fall through to the preview toggle.
            if (_isHost && musicId != (_lobbySettings.MusicId ?? string.Empty))
            {
                _lobbySettings.MusicId = musicId;
                // The new id is stored first so the edit handler sees it.
                OnLobbySettingsEdited();
                // Equipped marks are updated in place rather than by rebuilding the grid, so
                // keyboard and pad focus stays on the clicked card.
                foreach (Button b in _lobbyMusicCards)
                {
                    SetClass(b, "loadout-item-card--equipped", (string)b.userData == musicId);
                }
                // A null track, such as the default before its theme has loaded, skips the
                // preview. A preview already playing this track is not restarted.
                if (track && _audioManager != null && _audioManager.PreviewTrack != track)
                {
                    _audioManager.StartPreview(track, null);
                }
                RefreshMusicCards();
                return;
            }
            if (track)
            {
                ToggleMusicPreview(track, false);
            }
        }

        private void RefreshLobbyMusicHint()
        {
            if (_lobbyMusicHint == null)
            {
                return;
            }
            // Hosts always see the same fixed hint; the lookup below matters only for guests.
            if (_isHost)
            {
                _lobbyMusicHint.text = Localization.Get("lobby.music.hint.host");
                return;
            }
            // Guest: explain a pick they can't hear, or mirror the host's choice.
            MusicTrack current = MusicLibrary.Find(_lobbySettings.MusicId);
            // The shop hint appears only when the track is known to the guest's library but not
            // unlocked. An unknown id or an unlocked track shows the ordinary guest hint.
            _lobbyMusicHint.text = current && !MusicLibrary.IsUnlocked(current)
                ? Localization.Get("lobby.music.hint.shop")
                : Localization.Get("lobby.music.hint.guest");
        }

        // Name for the rules page / music summary: the empty fallback resolves to the
        // lobby map's default theme track once its music has loaded.
        private string LobbyMusicName(string musicId)
        {
            // Before the theme loads this yields just the default label; afterwards, for example,
            // "Default – Dawn".
            if (string.IsNullOrWhiteSpace(musicId))
            {
                return _lobbyDefaultTrack
                    ? Localization.Get("lobby.music.default") + " – " + _lobbyDefaultTrack.Title
                    : Localization.Get("lobby.music.default");
            }
            MusicTrack track = MusicLibrary.Find(musicId);
            return track ? track.Title : musicId;          // e.g. a host-only track a guest can't see
        }

        private string FocusedLobbyMusicId()
        {
            // The default card's id is an empty string, which stays distinct from the null
            // returned when focus is on no lobby music card.
            var focused = _root?.panel?.focusController?.focusedElement as Button;
            return (focused != null && _lobbyMusicCards.Contains(focused))
                ? focused.userData as string
                : null;
        }

        private void QueryLobbyTabElements()
        {
            _lobbyTabPlayers = _root.Q<Button>("lobbyTabPlayers");
            _lobbyTabRules = _root.Q<Button>("lobbyTabRules");
            _lobbyTabMusic = _root.Q<Button>("lobbyTabMusic");
            _lobbyTabPrevKey = _root.Q<Label>("lobbyTabPrevKey");
            _lobbyTabNextKey = _root.Q<Label>("lobbyTabNextKey");
            _lobbyPlayersView = _root.Q<VisualElement>("lobbyPlayersView");
            _lobbyRulesView = _root.Q<VisualElement>("lobbyRulesView");
            _lobbyMusicView = _root.Q<VisualElement>("lobbyMusicView");
            _lobbyRulesSummary = _root.Q<Button>("lobbyRulesSummary");
            _lobbyMusicSummary = _root.Q<Button>("lobbyMusicSummary");
            // Only the players tab is checked; the other tab, view and summary elements are used
            // unchecked once it exists.
            if (_lobbyTabPlayers == null)
            {
                return;
            }
            // The summary buttons on the players page jump straight to their full pages.
            _lobbyTabPlayers.clicked += () => ShowLobbyView(LobbyView.Players, true);
            _lobbyTabRules.clicked += () => ShowLobbyView(LobbyView.Rules, true);
            _lobbyTabMusic.clicked += () => ShowLobbyView(LobbyView.Music, true);
            _lobbyRulesSummary.clicked += () => ShowLobbyView(LobbyView.Rules, true);
            _lobbyMusicSummary.clicked += () => ShowLobbyView(LobbyView.Music, true);
        }

        private void ShowLobbyView(LobbyView view, bool focus = true)
        {
            if (_lobbyTabPlayers == null)
            {
                return;
            }
            // The view is stored before the grid rebuild below, so RebuildLobbyMusicGrid sees the
            // music page and focuses a card.
            _lobbyView = view;
            SetClass(_lobbyTabPlayers, "loadout-group--active", view == LobbyView.Players);
            SetClass(_lobbyTabRules, "loadout-group--active", view == LobbyView.Rules);
            SetClass(_lobbyTabMusic, "loadout-group--active", view == LobbyView.Music);
            // Picks the tab button belonging to the page being shown.
            Button visited = view == LobbyView.Music ? _lobbyTabMusic
                : view == LobbyView.Rules ? _lobbyTabRules
                : _lobbyTabPlayers;
            SetClass(visited, "loadout-group--changed", false);           // looking resets its notification dot
            _lobbyPlayersView.style.display = view == LobbyView.Players ? DisplayStyle.Flex : DisplayStyle.None;
            _lobbyRulesView.style.display = view == LobbyView.Rules ? DisplayStyle.Flex : DisplayStyle.None;
            _lobbyMusicView.style.display = view == LobbyView.Music ? DisplayStyle.Flex : DisplayStyle.None;
            UpdateLobbyKeyHints();
            // Entering the music page rebuilds the grid every time, so it reflects the current
            // settings and unlocks, and the rebuild also handles focus.
            if (view != LobbyView.Music)
            {
                StopMusicPreview();                                       // leaving the music page stops the preview
            }
            else
            {
                RebuildLobbyMusicGrid();
            }

            // ResetLobbyTabs passes false so a fresh lobby does not move focus.
            if (!focus)
            {
                return;
            }
            switch (view)
            {
                case LobbyView.Players:
                    // Execute defers the focus call through the lobby element's scheduler.
                    _currentLobby.schedule.Execute(() => FocusDeferred(GetDefaultFocusTarget()));
                    break;
                case LobbyView.Rules:
                    // The host goes to the weapon-set button when it is enabled, otherwise to the
                    // duration button. A guest has no rules controls, so focus stays on the tab.
                    _currentLobby.schedule.Execute(() => FocusDeferred(_isHost
                        ? (_weaponSetPrevButton.enabledSelf ? _weaponSetPrevButton : _matchDurationPrevButton)
                        : _lobbyTabRules));
                    break;
                // The music grid focuses itself when it is rebuilt.
            }
        }

        // A fresh lobby always opens on the player list, with no change dots left over.
        private void ResetLobbyTabs()
        {
            if (_lobbyTabPlayers == null)
            {
                return;
            }
            SetClass(_lobbyTabRules, "loadout-group--changed", false);
            SetClass(_lobbyTabMusic, "loadout-group--changed", false);
            ShowLobbyView(LobbyView.Players, false);
        }

        // Q/E (LB/RB) cycle the settings pages while the lobby is shown and no dialog is open.
        private void UpdateLobbyShortcuts()
        {
            // Shortcuts are ignored when the tabs are missing, the lobby is hidden or a dialog is
            // open.
            if (_lobbyTabPlayers == null || _currentLobby == null
                || _currentLobby.style.display.value == DisplayStyle.None || IsDialogOpen())
            {
                return;
            }
            var pad = UnityEngine.InputSystem.Gamepad.current;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            bool altLeft = (pad != null && pad.leftShoulder.wasPressedThisFrame) || (kb != null && kb.qKey.wasPressedThisFrame);
            bool altRight = (pad != null && pad.rightShoulder.wasPressedThisFrame) || (kb != null && kb.eKey.wasPressedThisFrame);
            // If both directions are pressed in the same frame, left wins.
            int delta = altLeft ? -1 : (altRight ? 1 : 0);
            if (delta == 0)
            {
                return;
            }
            // Adding 3 before the modulo keeps the sum non-negative. For example, index 0 with
            // delta -1 gives (0 - 1 + 3) % 3 = 2, wrapping to the last page.
            ShowLobbyView((LobbyView)(((int)_lobbyView + delta + 3) % 3), true);
        }

        // Key / pad badges next to the lobby tabs.
        private void UpdateLobbyKeyHints()
        {
            // Called from ShowLobbyView, so the badges refresh on every page change.
            ApplyKeyIcon(_lobbyTabPrevKey, InputPrompts.Pick("key_q", "pad_lb"));
            ApplyKeyIcon(_lobbyTabNextKey, InputPrompts.Pick("key_e", "pad_rb"));
        }

        // Notification dots (guests only): mark every page whose settings differ from the
        // previously reported ones, unless it is the page being shown. Visiting a page
        // resets its dot.
        private void NoteLobbySettingsChange(LobbySettingsDto previous, LobbySettingsDto current)
        {
            // Hosts never get dots, and a missing earlier report (previous null) marks nothing.
            if (_isHost || previous == null || current == null || _lobbyTabPlayers == null)
            {
                return;
            }
            // Any of these four rule fields changing marks the rules tab; MusicId is handled
            // separately below.
            if ((previous.WeaponSet != current.WeaponSet || previous.MatchDurationMinutes != current.MatchDurationMinutes
                 || previous.FriendlyFire != current.FriendlyFire || previous.StartElbevo != current.StartElbevo)
                && _lobbyView != LobbyView.Rules)
            {
                SetClass(_lobbyTabRules, "loadout-group--changed", true);
            }
            // Null and empty both mean the default track, so switching between them raises no dot.
            if ((previous.MusicId ?? string.Empty) != (current.MusicId ?? string.Empty) && _lobbyView != LobbyView.Music)
            {
                SetClass(_lobbyTabMusic, "loadout-group--changed", true);
            }
        }

        // The collapsed rules and music summaries.
        private void RefreshLobbySummary()
        {
            if (_lobbyRulesSummary == null)
            {
                return;
            }
            // The rules summary copies the weapon-set and duration value labels, so those labels
            // must already be current for the summary to match.
            var parts = new List<string>
            {
                _weaponSetValueLabel.text,
                _matchDurationValueLabel.text,
                Localization.Get("lobby.friendlyfire") + " " + Localization.Get(_lobbySettings.FriendlyFire ? "ui.on" : "ui.off")
            };
            // The start-elbevo value is only listed when the mode supports it.
            if (_supportsStartElbevo)
            {
                parts.Add(Localization.Get("lobby.startelbevo") + " " + _lobbySettings.StartElbevo);
            }
            // For example, parts "A", "B" and "C" join to "A  ·  B  ·  C".
            _lobbyRulesSummary.text = string.Join("  ·  ", parts);
            // Uses LobbyMusicName, so this line changes once the map's default track finishes
            // loading.
            _lobbyMusicSummary.text = Localization.Get("lobby.music") + ": " + LobbyMusicName(_lobbySettings.MusicId);
        }

        private void RefreshLobbyTabTexts()
        {
            if (_lobbyTabPlayers == null)
            {
                return;
            }
            _lobbyTabPlayers.text = Localization.Get("lobby.tab.players");
            _lobbyTabRules.text = Localization.Get("lobby.settingsheader");
            _lobbyTabMusic.text = Localization.Get("loadout.group.music");
            RefreshLobbySummary();
            RefreshLobbyMusicHint();
        }

        private void QueryMatchmakingElements()
        {
            _matchmakingGroup = _root.Q<VisualElement>("matchmakingGroup");
            _matchmakingGroupHeader = _root.Q<Label>("matchmakingGroupHeader");
            _matchmakingGroupHint = _root.Q<Label>("matchmakingGroupHint");
            _customGroupHeader = _root.Q<Label>("customGroupHeader");
            _customGroupHint = _root.Q<Label>("customGroupHint");
            _localGroup = _root.Q<VisualElement>("localGroup");
            _localGroupHeader = _root.Q<Label>("localGroupHeader");
            _localGroupHint = _root.Q<Label>("localGroupHint");
            _localPlayButton = _root.Q<Button>("localPlayButton");
            _quickPlayButton = _root.Q<Button>("quickPlayButton");
            _rankedButton = _root.Q<Button>("rankedButton");
            _matchmakingSearch = _root.Q<VisualElement>("matchmakingSearch");
            _matchmakingHeader = _root.Q<Label>("matchmakingHeader");
            _matchmakingStatusLabel = _root.Q<Label>("matchmakingStatusLabel");
            _matchmakingTimeLabel = _root.Q<Label>("matchmakingTimeLabel");
            _matchmakingInfoLabel = _root.Q<Label>("matchmakingInfoLabel");
            _cancelMatchmakingButton = _root.Q<Button>("cancelMatchmakingButton");

            // Events are invoked with null-conditional calls, so a click with no listener does
            // nothing.
            _quickPlayButton.clicked += () => onMatchmakingClicked?.Invoke(MatchmakingMode.QuickPlay);
            _rankedButton.clicked += () => onMatchmakingClicked?.Invoke(MatchmakingMode.Ranked1v1);
            _cancelMatchmakingButton.clicked += () => onCancelMatchmakingClicked?.Invoke();
            // The local-play button is optional; the other matchmaking elements are used without
            // checks.
            if (_localPlayButton != null)
            {
                _localPlayButton.clicked += () => OpenCreateLobby(true);
            }
        }

        private void RefreshMatchmakingTexts()
        {
            _matchmakingGroupHeader.text = Localization.Get("play.group.matchmaking");
            _matchmakingGroupHint.text = Localization.Get("play.group.matchmaking.hint");
            _customGroupHeader.text = Localization.Get("play.group.custom");
            _customGroupHint.text = Localization.Get("play.group.custom.hint");
            // The local header stands in for the whole local group, so its hint and button are
            // assumed present with it.
            if (_localGroupHeader != null)
            {
                _localGroupHeader.text = Localization.Get("play.group.local");
                _localGroupHint.text = Localization.Get("play.group.local.hint");
                _localPlayButton.text = Localization.Get("play.hostgame");
            }
            _quickPlayButton.text = Localization.Get("play.quickplay");
            _rankedButton.text = Localization.Get("play.ranked");
            _cancelMatchmakingButton.text = Localization.Get("ui.cancel");
        }

        // The play menu's entry button: Quick Play while matchmaking is shown, otherwise Host.
        private Button PlayEntryButton =>
            _matchmakingGroup != null && _matchmakingGroup.style.display.value != DisplayStyle.None
                ? _quickPlayButton
                : _hostButton;

        public void SetMatchmakingAvailable(bool value)
        {
            // The group is used unchecked, so QueryMatchmakingElements must have found it.
            _matchmakingGroup.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void SetLocalPlayAvailable(bool value)
        {
            if (_localGroup != null)
            {
                _localGroup.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        public void ShowMatchmakingSearch(MatchmakingMode mode)
        {
            // The mode is kept so later progress updates and HideMatchmakingSearch pick the
            // matching texts and focus target.
            _searchMode = mode;
            bool quickPlay = mode == MatchmakingMode.QuickPlay;
            _matchmakingHeader.text = Localization.Get(quickPlay ? "play.quickplay" : "play.ranked");
            _matchmakingStatusLabel.text = Localization.Get("matchmaking.searching");
            // The timer label starts at zero until the first progress update arrives.
            _matchmakingTimeLabel.text = "0:00";
            _matchmakingInfoLabel.text = Localization.Get(quickPlay ? "matchmaking.info.quickplay" : "matchmaking.info.ranked");
            _cancelMatchmakingButton.style.display = DisplayStyle.Flex;
            _matchmakingSearch.style.display = DisplayStyle.Flex;
            UpdateMainMenuInteractivity();
            // Focus moves to cancel so a pad or keyboard user can back out at once.
            FocusDeferred(_cancelMatchmakingButton);
        }

        public void UpdateMatchmakingSearch(MatchmakingProgress progress)
        {
            // Progress arriving after the panel is hidden is ignored.
            if (_matchmakingSearch.style.display.value == DisplayStyle.None)
            {
                return;
            }
            // Integer division and remainder split the seconds; for example, 125 seconds shows
            // "2:05".
            _matchmakingTimeLabel.text = string.Format("{0}:{1:00}", progress.WaitedSeconds / 60, progress.WaitedSeconds % 60);
            if (progress.Found)
            {
                _matchmakingStatusLabel.text = Localization.Get("matchmaking.found");
                _matchmakingInfoLabel.text = Localization.Get("matchmaking.preparing");
                _cancelMatchmakingButton.style.display = DisplayStyle.None;   // too late to back out
                return;
            }
            string info = Localization.Get(_searchMode == MatchmakingMode.QuickPlay ? "matchmaking.info.quickplay" : "matchmaking.info.ranked");
            // The player count is formatted into the localized template, followed by the mode's
            // info text on a new line.
            _matchmakingInfoLabel.text = string.Format(Localization.Get("matchmaking.players"), progress.PlayersSearching) + "\n" + info;
        }

        public void HideMatchmakingSearch()
        {
            if (_matchmakingSearch.style.display.value == DisplayStyle.None)
            {
                return;
            }
            _matchmakingSearch.style.display = DisplayStyle.None;
            UpdateMainMenuInteractivity();
            // Focus returns to the button that started the search, chosen from the stored mode.
            FocusDeferred(_searchMode == MatchmakingMode.QuickPlay ? _quickPlayButton : _rankedButton);
        }

        // ----- Stats → replays browser -----

        private void QueryReplayElements()
        {
            _replaysPanel = _root.Q<VisualElement>("replaysPanel");
            _navReplaysButton = _root.Q<Button>("navReplaysButton");
            _replayHint = _root.Q<Label>("replayHint");
            _replayList = _root.Q<VisualElement>("replayList");
            _replayFolderButton = _root.Q<Button>("replayFolderButton");
            // OpenFolder is attached directly as a method group, with no wrapper.
            _replayFolderButton.clicked += ReplayLibrary.OpenFolder;
        }

        private void RefreshReplayTexts()
        {
            _navReplaysButton.text = Localization.Get("nav.replays");
            _replayFolderButton.text = Localization.Get("stats.replays.openfolder");
        }
    }
}
