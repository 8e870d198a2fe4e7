/*
 * Builds the stats, replay and shop-preview parts of the menu UI, plus a lobby setting stepper and
 * thin wrappers for the splash, loading, main menu, camera stations and progress indicator. Stats
 * load in two steps: OpenStats clears the panel, shows a loading hint and raises onStatsRequested,
 * and the answer arrives later through SetStats or ShowStatsMessage. Both then call ShowStatsView,
 * which reads the shared _statsLoaded flag and _statsView to pick which sections are visible. The
 * Query methods must run before the refresh and show methods, because those use the queried fields
 * without null checks. The shortcut methods read wasPressedThisFrame, so they only see presses
 * made in the frame they are called.
 */
using System.Collections;
using System.Linq;
using Elbevo.Game;
using Elbevo.UI;
using Elbevo.UI.Screens;
using Elbevo.Services;
using Elbevo.Game.Gameplay.Hellmet;
using Elbevo.Services.Interfaces;
using Elbevo.UI.Preview;
using Elbevo.Services.Models;
using Elbevo.Services.Models.GameApi;
using Reflex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    public partial class ScreenManager : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the local replay list from scratch each time it opens, so reopening never
        /// stacks duplicate rows. Each row's watch button raises onReplayWatchRequested with that
        /// replay's path.
        /// </summary>
        private void OpenReplays()
        {
            _replayList.Clear();
            var replays = Elbevo.Replays.ReplayLibrary.List();
            _replayHint.text = Elbevo.Services.Localization.Get(replays.Count == 0 ? "stats.replays.empty" : "stats.replays.hint");
            foreach (var replay in replays)
            {
                var row = new VisualElement();
                row.AddToClassList("stats-match");

                var outcomeKey = ReplayOutcomeKey(replay);
                var outcome = new Label(Elbevo.Services.Localization.Get("stats.outcome." + outcomeKey));
                outcome.AddToClassList("stats-match__outcome");
                // An aborted replay gets the "void" modifier class, so it shares styling with
                // server matches whose outcome is Void.
                outcome.AddToClassList("stats-match__outcome--" + (outcomeKey == "aborted" ? "void" : outcomeKey));

                var map = new Label(MapDisplayName(replay.mapName) + "  " + ReplayFormatLabel(replay));
                map.AddToClassList("stats-match__map");

                // Converts recorded ticks to seconds using StillSlots. The label below shows
                // minutes and zero-padded seconds, so with whole seconds 125 becomes "2:05".
                var seconds = replay.durationTicks / StillSlots;
                var duration = new Label(string.Format("{0}:{1:00}", seconds / 60, seconds % 60));
                duration.AddToClassList("stats-match__duration");

                var ago = new Label(FormatAgo(replay.RecordedUtc));
                ago.AddToClassList("stats-match__ago");

                // Copies the path into a local so each button's lambda keeps the value for its own
                // row.
                var path = replay.replayPath;
                var watch = new UnityEngine.UIElements.Button(() => onReplayWatchRequested?.Invoke(path));
                watch.text = Elbevo.Services.Localization.Get("stats.replays.watch");
                watch.AddToClassList("button-ghost");
                watch.AddToClassList("stats-match__watch");

                row.Add(outcome);
                row.Add(map);
                row.Add(duration);
                row.Add(ago);
                row.Add(watch);
                _replayList.Add(row);
            }
        }

        /// <summary>
        /// Maps a replay summary to a localization and style key. Incomplete recordings come first,
        /// and a winnerId of 0 means a draw. Player ids are 1-based, so both ids are shifted down
        /// to index the teams array. The local player wins on an exact id match or when both slots
        /// hold the same team byte. Example: teams [0,1,0,1], local id 3, winner id 1 gives slot 2
        /// and winner 0, and teams[2]==teams[0], so "win".
        /// </summary>
        private static string ReplayOutcomeKey(Elbevo.Replays.ReplaySummary replay)
        {
            if (!replay.complete)
            {
                return "aborted";
            }
            if (replay.winnerId == 0)
            {
                return "draw";
            }
            var teams = replay.teams ?? System.Array.Empty<byte>();
            var slot = replay.localPlayerId - 1;
            var winner = replay.winnerId - 1;
            // The bounds checks stop the team comparison from indexing outside the array. With a
            // missing or short teams array, only an exact id match counts as a win.
            var localWon = slot == winner || (slot >= 0 && slot < teams.Length && winner < teams.Length && teams[slot] == teams[winner]);
            return localWon ? "win" : "loss";
        }

        /// <summary>
        /// Derives the match format from the per-player team bytes. Two players always read "1v1".
        /// If every player has a different team it is free-for-all, so [0,1,2] gives "FFA3".
        /// Otherwise the team sizes are joined with "v" in order of each team's first appearance,
        /// so [0,0,1,1] gives "2v2".
        /// </summary>
        private static string ReplayFormatLabel(Elbevo.Replays.ReplaySummary replay)
        {
            var teams = replay.teams ?? System.Array.Empty<byte>();
            if (teams.Length == 2)
            {
                return "1v1";
            }
            if (teams.Distinct().Count() == teams.Length)
            {
                return "FFA" + teams.Length;
            }
            return string.Join("v", teams.GroupBy(n => n).Select(n => n.Count()));
        }

        /// <summary>
        /// Adds a preview button nested inside a shop card. It stops pointer-down and click events
        /// so using the preview does not also activate the card. It is not focusable, so gamepad
        /// focus stays on the card, and the C key or north button is handled by UpdateShopShortcuts
        /// instead.
        /// </summary>
        private void AddShopPreviewButton(UnityEngine.UIElements.Button card, MusicTrack track)
        {
            var preview = new UnityEngine.UIElements.Button(() => ToggleMusicPreview(track, true));
            preview.focusable = false;
            preview.AddToClassList("shop-card__preview");
            preview.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(evt => evt.StopPropagation());
            preview.RegisterCallback<UnityEngine.UIElements.ClickEvent>(evt => evt.StopPropagation());

            // The key icon and text labels ignore picking, so pointer hits fall through to the
            // preview button.
            var key = new Label { pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
            key.AddToClassList("loadout-key");
            key.AddToClassList("shop-card__preview-key");
            ApplyKeyIcon(key, InputPrompts.Pick("key_c", "pad_north"));
            preview.Add(key);

            var text = new Label { pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
            text.AddToClassList("shop-card__preview-text");
            preview.Add(text);

            card.Add(preview);
            RefreshShopPreviewButton(card, track);
        }

        /// <summary>
        /// Finds the preview label by class name and does nothing for cards without one. The text
        /// becomes "stop" only while the audio manager's PreviewTrack is this card's track.
        /// </summary>
        private void RefreshShopPreviewButton(UnityEngine.UIElements.Button card, MusicTrack track)
        {
            var text = card.Q<Label>(className: "shop-card__preview-text");
            if (text == null)
            {
                return;
            }
            var playing = _audioManager != null && _audioManager.PreviewTrack == track;
            text.text = Elbevo.Services.Localization.Get(playing ? "shop.preview.stop" : "shop.preview");
        }

        /// <summary>
        /// Runs only while the shop panel is displayed and no dialog is open. A press toggles the
        /// preview of the focused music card, whose track is looked up in _musicCardTracks. Presses
        /// are ignored when focus is on anything else.
        /// </summary>
        private void UpdateShopShortcuts()
        {
            if (_shopPanel == null || _shopPanel.style.display.value == DisplayStyle.None || IsDialogOpen())
            {
                return;
            }
            var gamepad = UnityEngine.InputSystem.Gamepad.current;
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            var preview = gamepad != null && gamepad.buttonNorth.wasPressedThisFrame
                || keyboard != null && keyboard.cKey.wasPressedThisFrame;
            if (!preview)
            {
                return;
            }
            var focused = _root?.panel?.focusController?.focusedElement as UnityEngine.UIElements.Button;
            if (focused != null && focused.ClassListContains("shop-card--music") && _musicCardTracks.TryGetValue(focused, out var track))
            {
                ToggleMusicPreview(track, true);
            }
        }

        /// <summary>
        /// Looks up the start-value row and wires the prev and next buttons to step by -1 and +1.
        /// Buttons that are missing from the layout are simply not wired.
        /// </summary>
        private void QueryStartElbevoElements()
        {
            _startElbevoRow = _root.Q<VisualElement>("startElbevoRow");
            _startElbevoRowLabel = _root.Q<Label>("startElbevoRowLabel");
            _startElbevoValueLabel = _root.Q<Label>("startElbevoValueLabel");
            _startElbevoPrevButton = _root.Q<UnityEngine.UIElements.Button>("startElbevoPrevButton");
            _startElbevoNextButton = _root.Q<UnityEngine.UIElements.Button>("startElbevoNextButton");
            if (_startElbevoPrevButton != null)
            {
                _startElbevoPrevButton.clicked += () => StepStartElbevo(-1);
            }
            if (_startElbevoNextButton != null)
            {
                _startElbevoNextButton.clicked += () => StepStartElbevo(1);
            }
        }

        /// <summary>
        /// Records whether the current mode supports this setting and redraws the lobby settings so
        /// the row shows or hides at once.
        /// </summary>
        public void SetSupportsStartElbevo(bool value)
        {
            _supportsStartElbevo = value;
            RefreshLobbySettingsView();
        }

        /// <summary>
        /// Only the host can change the value, and only while it is supported. It cycles through 1
        /// to 4 and wraps at both ends. C# % keeps the sign of the dividend, so +4 and a second
        /// modulo are needed: from 1 going -1, index 0 becomes ((-1 % 4) + 4) % 4 = 3, so the value
        /// is 4. From 4 going +1, index 3 becomes 0, so the value is 1.
        /// </summary>
        private void StepStartElbevo(int direction)
        {
            if (!_isHost || !_supportsStartElbevo)
            {
                return;
            }
            var index = _lobbySettings.StartElbevo - 1;
            index = ((index + direction) % 4 + 4) % 4;
            _lobbySettings.StartElbevo = 1 + index;
            OnLobbySettingsEdited();
        }

        /// <summary>
        /// Returns early if the row was not found. Otherwise it assumes the value label and both
        /// buttons exist too, hides the row when unsupported, and enables the arrows according to
        /// editable.
        /// </summary>
        private void RefreshStartElbevoView(bool editable)
        {
            if (_startElbevoRow == null)
            {
                return;
            }
            _startElbevoRow.style.display = _supportsStartElbevo ? DisplayStyle.Flex : DisplayStyle.None;
            _startElbevoValueLabel.text = _lobbySettings.StartElbevo.ToString();
            _startElbevoPrevButton.SetEnabled(editable);
            _startElbevoNextButton.SetEnabled(editable);
        }

        private void RefreshStartElbevoTexts()
        {
            if (_startElbevoRowLabel != null)
            {
                _startElbevoRowLabel.text = Elbevo.Services.Localization.Get("lobby.startelbevo");
            }
        }

        /// <summary>
        /// Both tab buttons are dereferenced directly, so the layout must contain them.
        /// </summary>
        private void QueryStatsElements()
        {
            _statsPanel = _root.Q<VisualElement>("statsPanel");
            _navStatsButton = _root.Q<UnityEngine.UIElements.Button>("navStatsButton");
            _statsTabOverview = _root.Q<UnityEngine.UIElements.Button>("statsTabOverview");
            _statsTabMatches = _root.Q<UnityEngine.UIElements.Button>("statsTabMatches");
            _statsTabPrevKey = _root.Q<Label>("statsTabPrevKey");
            _statsTabNextKey = _root.Q<Label>("statsTabNextKey");
            _statsHintLabel = _root.Q<Label>("statsHintLabel");
            _statsOverview = _root.Q<VisualElement>("statsOverview");
            _statsTiles = _root.Q<VisualElement>("statsTiles");
            _statsRanked = _root.Q<VisualElement>("statsRanked");
            _statsMatches = _root.Q<VisualElement>("statsMatches");
            _statsTabOverview.clicked += () => ShowStatsView(StatsView.Overview);
            _statsTabMatches.clicked += () => ShowStatsView(StatsView.Matches);
        }

        /// <summary>
        /// Re-applies the localized labels for the nav button and the two tabs, for example after a
        /// language change.
        /// </summary>
        private void RefreshStatsTexts()
        {
            _navStatsButton.text = Elbevo.Services.Localization.Get("nav.stats");
            _statsTabOverview.text = Elbevo.Services.Localization.Get("stats.tab.overview");
            _statsTabMatches.text = Elbevo.Services.Localization.Get("stats.recent");
        }

        /// <summary>
        /// Resets _statsLoaded so the loading hint shows instead of stale sections, and always
        /// starts on the Overview tab. The request is raised last, after the panel is in its
        /// loading state.
        /// </summary>
        private void OpenStats()
        {
            _statsLoaded = false;
            _statsTiles.Clear();
            _statsRanked.Clear();
            _statsMatches.Clear();
            _statsHintLabel.text = Elbevo.Services.Localization.Get("ui.loading");
            UpdateStatsKeyHints();
            ShowStatsView(StatsView.Overview);
            onStatsRequested?.Invoke();
        }

        /// <summary>
        /// The tab highlight follows the chosen view even before data arrives. The hint is shown
        /// until data loads, and after that only the selected section is shown.
        /// </summary>
        private void ShowStatsView(StatsView view)
        {
            _statsView = view;
            SetClass(_statsTabOverview, "loadout-group--active", view == StatsView.Overview);
            SetClass(_statsTabMatches, "loadout-group--active", view == StatsView.Matches);
            _statsHintLabel.style.display = _statsLoaded ? DisplayStyle.None : DisplayStyle.Flex;
            _statsOverview.style.display = _statsLoaded && view == StatsView.Overview ? DisplayStyle.Flex : DisplayStyle.None;
            _statsMatches.style.display = _statsLoaded && view == StatsView.Matches ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // statsPanel is the single source of truth for visibility: the panel can close while the
        // fetch is still in flight, and the late response must not reopen or refill it.
        public void SetStats(PlayerProfileDto profile, System.Collections.Generic.IReadOnlyList<MatchSummaryDto> matches)
        {
            // A null profile is ignored the same way as a closed panel. A missing Overall becomes
            // an empty summary so the tiles still render, and null matches become an empty list so
            // the "no matches" row appears.
            if (_statsPanel.style.display.value == DisplayStyle.None || profile == null)
            {
                return;
            }
            BuildStatsTiles(profile.Overall ?? new StatsSummaryDto());
            BuildRatings(profile.Ratings);
            BuildMatchRows(matches ?? System.Array.Empty<MatchSummaryDto>());
            _statsLoaded = true;
            ShowStatsView(_statsView);
        }

        /// <summary>
        /// Puts a message in the hint in place of data. It clears all three sections and keeps the
        /// current tab, so the message shows whichever tab is selected.
        /// </summary>
        public void ShowStatsMessage(string message)
        {
            _statsLoaded = false;
            _statsTiles.Clear();
            _statsRanked.Clear();
            _statsMatches.Clear();
            _statsHintLabel.text = message;
            ShowStatsView(_statsView);
        }

        /// <summary>
        /// With only two tabs, either shoulder button or either of Q and E flips to the other view,
        /// so direction does not matter.
        /// </summary>
        private void UpdateStatsShortcuts()
        {
            if (_statsPanel == null || _statsPanel.style.display.value == DisplayStyle.None || IsDialogOpen())
            {
                return;
            }
            var gamepad = UnityEngine.InputSystem.Gamepad.current;
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            var pressed =
                gamepad != null && (gamepad.leftShoulder.wasPressedThisFrame || gamepad.rightShoulder.wasPressedThisFrame) ||
                keyboard != null && (keyboard.qKey.wasPressedThisFrame || keyboard.eKey.wasPressedThisFrame);
            if (!pressed)
            {
                return;
            }
            ShowStatsView(_statsView == StatsView.Overview ? StatsView.Matches : StatsView.Overview);
        }

        /// <summary>
        /// Sets the tab key icons to the keyboard or gamepad prompt that InputPrompts.Pick returns
        /// for each pair.
        /// </summary>
        private void UpdateStatsKeyHints()
        {
            ApplyKeyIcon(_statsTabPrevKey, InputPrompts.Pick("key_q", "pad_lb"));
            ApplyKeyIcon(_statsTabNextKey, InputPrompts.Pick("key_e", "pad_rb"));
        }

        /// <summary>
        /// Rebuilds the six summary tiles. Win rate and K/D show "-" when no games are played, so a
        /// zero-game profile never shows a ratio. Win rate is scaled and rounded, so 0.537 shows
        /// "54 %". Counts use the invariant culture.
        /// </summary>
        private void BuildStatsTiles(StatsSummaryDto stats)
        {
            _statsTiles.Clear();
            AddStatsTile(stats.Games.ToString(System.Globalization.CultureInfo.InvariantCulture), "stats.games");
            AddStatsTile(stats.Wins.ToString(System.Globalization.CultureInfo.InvariantCulture), "stats.wins");
            AddStatsTile(stats.Games > 0 ? $"{System.Math.Round(stats.WinRate * 100)} %" : "-", "stats.winrate");
            AddStatsTile(stats.Games > 0 ? stats.KillDeathRatio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "-", "stats.kd");
            AddStatsTile(stats.Kills.ToString(System.Globalization.CultureInfo.InvariantCulture), "stats.kills");
            AddStatsTile(FormatPlayTime(stats.SecondsPlayed), "stats.playtime");
        }

        private void AddStatsTile(string value, string captionKey)
        {
            var tile = new VisualElement();
            tile.AddToClassList("stats-tile");
            var valueLabel = new Label(value);
            valueLabel.AddToClassList("stats-tile__value");
            var caption = new Label(Elbevo.Services.Localization.Get(captionKey));
            caption.AddToClassList("stats-tile__caption");
            tile.Add(valueLabel);
            tile.Add(caption);
            _statsTiles.Add(tile);
        }

        /// <summary>
        /// Adds one row per rating pool. The pool name is lowercased into its localization key.
        /// Provisional ratings show games played against ProvisionalGames, and other ratings show
        /// their rank.
        /// </summary>
        private void BuildRatings(System.Collections.Generic.List<RatingDto> ratings)
        {
            _statsRanked.Clear();
            if (ratings == null)
            {
                return;
            }
            foreach (var rating in ratings)
            {
                var row = new VisualElement();
                row.AddToClassList("stats-ranked__row");
                var pool = new Label(Elbevo.Services.Localization.Get("stats.pool." + rating.Pool.ToLowerInvariant()));
                pool.AddToClassList("stats-ranked__pool");
                var value = new Label(rating.Rating.ToString(System.Globalization.CultureInfo.InvariantCulture));
                value.AddToClassList("stats-ranked__value");
                var detail = new Label(rating.IsProvisional
                    ? string.Format(Elbevo.Services.Localization.Get("stats.provisional"), rating.Games, ProvisionalGames)
                    : string.Format(Elbevo.Services.Localization.Get("stats.rank"), rating.Rank));
                detail.AddToClassList("stats-ranked__detail");
                row.Add(pool);
                row.Add(value);
                row.Add(detail);
                _statsRanked.Add(row);
            }
        }

        /// <summary>
        /// An empty list shows a single placeholder label. Otherwise at most StatsMatchCount rows
        /// are built, in the order given.
        /// </summary>
        private void BuildMatchRows(System.Collections.Generic.IReadOnlyList<MatchSummaryDto> matches)
        {
            _statsMatches.Clear();
            if (matches.Count == 0)
            {
                var empty = new Label(Elbevo.Services.Localization.Get("stats.empty"));
                empty.AddToClassList("stats-empty");
                _statsMatches.Add(empty);
                return;
            }
            foreach (var match in matches.Take(StatsMatchCount))
            {
                var row = new VisualElement();
                row.AddToClassList("stats-match");
                // A loss where the player left early is shown as "left". Every other outcome is
                // lowercased and used for both the text key and the style modifier, so "Void"
                // becomes "void".
                var resultKey = match.LeftEarly && match.Outcome == "Loss" ? "left" : match.Outcome.ToLowerInvariant();
                var outcome = new Label(Elbevo.Services.Localization.Get("stats.outcome." + resultKey));
                outcome.AddToClassList("stats-match__outcome");
                outcome.AddToClassList("stats-match__outcome--" + resultKey);
                var map = new Label(MapDisplayName(match.MapName) + "  " + match.Format);
                map.AddToClassList("stats-match__map");
                var mode = new Label(Elbevo.Services.Localization.Get("stats.queue." + match.Queue.ToLowerInvariant()));
                mode.AddToClassList("stats-match__mode");
                // Placement stays blank when absent or when the match was voided.
                var place = new Label(match.Placement is { } p && match.Outcome != "Void" ? string.Format(Elbevo.Services.Localization.Get("stats.place"), p) : string.Empty);
                place.AddToClassList("stats-match__place");
                var kd = new Label($"{match.Kills} / {match.Deaths}");
                kd.AddToClassList("stats-match__kd");
                // Splits the duration into minutes and zero-padded seconds, so 125 shows "2:05"
                // when DurationSeconds is a whole number.
                var duration = new Label($"{match.DurationSeconds / 60}:{match.DurationSeconds % 60:00}");
                duration.AddToClassList("stats-match__duration");
                var ago = new Label(FormatAgo(match.EndedAt));
                ago.AddToClassList("stats-match__ago");
                var delta = new Label();
                delta.AddToClassList("stats-match__delta");
                // The rating change is drawn only when present. Zero and positive changes get a
                // plus sign and the "up" class, so 0 shows "+0" and -12 shows "-12".
                if (match.RatingChange is { } change)
                {
                    delta.text = change >= 0 ? $"+{change}" : change.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    delta.AddToClassList(change >= 0 ? "stats-match__delta--up" : "stats-match__delta--down");
                }
                row.Add(outcome);
                row.Add(map);
                row.Add(mode);
                row.Add(place);
                row.Add(kd);
                row.Add(duration);
                row.Add(ago);
                row.Add(delta);
                _statsMatches.Add(row);
            }
        }

        /// <summary>
        /// Under an hour it shows whole minutes by integer division, so 3599 gives 59. From an hour
        /// up it shows hours with at most one decimal, so 5400 gives "1.5" and 7200 gives "2".
        /// </summary>
        private static string FormatPlayTime(long seconds)
        {
            if (seconds < 3600)
            {
                return string.Format(Elbevo.Services.Localization.Get("stats.minutes"), seconds / 60);
            }
            return string.Format(Elbevo.Services.Localization.Get("stats.hours"), (seconds / 3600d).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        }

        private static string FormatAgo(System.DateTime endedAtUtc)
        {
            // Local times are converted to UTC. Utc and Unspecified values are both treated as
            // already being UTC.
            var ended = endedAtUtc.Kind == System.DateTimeKind.Local ? endedAtUtc.ToUniversalTime() : System.DateTime.SpecifyKind(endedAtUtc, System.DateTimeKind.Utc);
            var span = System.DateTime.UtcNow - ended;
            // A timestamp in the future gives a negative span, which also lands here as "now".
            if (span.TotalMinutes < 1)
            {
                return Elbevo.Services.Localization.Get("stats.ago.now");
            }
            if (span.TotalHours < 1)
            {
                // Each step truncates, so 90 minutes falls to the hours branch and reads as 1
                // hour.
                return string.Format(Elbevo.Services.Localization.Get("stats.ago.minutes"), (int)span.TotalMinutes);
            }
            if (span.TotalDays < 1)
            {
                return string.Format(Elbevo.Services.Localization.Get("stats.ago.hours"), (int)span.TotalHours);
            }
            var days = (int)span.TotalDays;
            return days == 1
                ? Elbevo.Services.Localization.Get("stats.ago.day")
                : string.Format(Elbevo.Services.Localization.Get("stats.ago.days"), days);
        }

        /// <summary>
        /// Scales a preview size by PreviewSupersampling before the render texture is created.
        /// </summary>
        private static UnityEngine.Vector2Int Supersampled(UnityEngine.Vector2Int size) => size * PreviewSupersampling;

        /// <summary>
        /// Returns null when either prefab is unassigned, so callers must handle a missing rig. The
        /// texture is sized to the supersampled size before the rig gets a target. The helmet has
        /// its occlusion outline turned off, and dependencies are injected from _container into its
        /// whole hierarchy before it is attached and skinned.
        /// </summary>
        private Elbevo.UI.Preview.SkinPreviewRig CreatePreviewRig(SkinDataDto skin, LoadoutSlot? focusSlot, UnityEngine.Vector2Int previewSize, UnityEngine.Vector3 localPosition)
        {
            if (!previewCardPrefab || !hellmetPreviewPrefab)
            {
                return null;
            }
            var rig = Instantiate(previewCardPrefab, previewSpawnRoot);
            previewSize = Supersampled(previewSize);
            rig.EnsureTexture(previewSize.x, previewSize.y);
            rig.transform.localPosition = localPosition;
            rig.transform.localRotation = Quaternion.identity;
            var hellmet = Instantiate(hellmetPreviewPrefab);
            hellmet.OcclusionOutlineEnabled = false;
            Reflex.Injectors.GameObjectInjector.InjectRecursive(hellmet.gameObject, _container);
            rig.SetTarget(hellmet.gameObject);
            hellmet.ApplySkin(skin.Helmet, skin.Face, skin.Body, skin.Legs);
            rig.FocusOn(focusSlot);
            return rig;
        }

        /// <summary>
        /// Starts from a uniform "Hellmet" skin and swaps only one slot, so the preview isolates
        /// that single piece.
        /// </summary>
        private static SkinDataDto BuildLoadoutPreviewSkin(LoadoutSlot swappedSlot, string skinId)
        {
            var skin = SkinDataDto.Uniform("Hellmet");
            skin.Set(swappedSlot, skinId);
            return skin;
        }
        
        /// <summary>
        /// A camera move is requested only when showing the splash. Hiding it leaves the camera
        /// where it is.
        /// </summary>
        public void ShowSplash(bool value)
        {
            if (value)
            {
                RequestStation(Elbevo.UI.MenuCamera.MenuStation.Splash);
            }
            _splash.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Showing uses a fixed connecting message, and hiding closes the shared progress indicator
        /// used by the methods below.
        /// </summary>
        public void ShowLoadingScreen(bool value)
        {
            if (value)
            {
                _progress.Show("Connecting to server...");
            }
            else
            {
                _progress.Hide();
            }
        }

        /// <summary>
        /// Showing also re-enables the menu, resets it to the Play tab and moves focus to the play
        /// entry on a deferred call.
        /// </summary>
        public void ShowMainMenu(bool value)
        {
            if (value)
            {
                RequestStation(Elbevo.UI.MenuCamera.MenuStation.Main);
            }
            _mainMenu.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            if (value)
            {
                _mainMenu.SetEnabled(true);
                ShowTab(MenuTab.Play);
                FocusDeferred(PlayEntryButton);
            }
        }

        /// <summary>
        /// The Initial keyword restores the root's default display instead of forcing a specific
        /// value.
        /// </summary>
        public void ShowUI(bool visible)
        {
            _root.style.display = visible ? new StyleEnum<DisplayStyle>(StyleKeyword.Initial) : DisplayStyle.None;
        }

        /// <summary>
        /// The Unity object check skips the call when no camera flow is assigned or it has been
        /// destroyed. The two route methods below guard the same way.
        /// </summary>
        private void RequestStation(Elbevo.UI.MenuCamera.MenuStation station)
        {
            if (menuCameraFlow)
            {
                menuCameraFlow.RequestStation(station);
            }
        }

        public void ReserveCameraRoute(Elbevo.UI.MenuCamera.MenuStation destination)
        {
            if (menuCameraFlow)
            {
                menuCameraFlow.ReserveRoute(destination);
            }
        }

        public void ClearCameraRoute()
        {
            if (menuCameraFlow)
            {
                menuCameraFlow.ClearRoute();
            }
        }

        /// <summary>
        /// These three methods forward to the same indicator that ShowLoadingScreen uses, so they
        /// can change or close its message.
        /// </summary>
        public void ShowProgressIndicator(string message)
        {
            _progress.Show(message);
        }

        public void SetProgressMessage(string message)
        {
            _progress.SetMessage(message);
        }

        public void HideProgressIndicator()
        {
            _progress.Hide();
        }

        /// <summary>
        /// Confirming returns focus to the host button on a deferred call. No cancel callback is
        /// passed.
        /// </summary>
        public void ShowLobbyClosed()
        {
            _confirmationBox.Show(
                "Lobby closed",
                "The host has left. The lobby was closed.",
                ConfirmationSeverity.Warning,
                () => FocusDeferred(_hostButton),
                null, "OK", "CANCEL");
        }
    }
}
