/*
 * Builds and refreshes the online menu's lobby screens: the browser list of lobbies, and for the
 * current lobby the character preview cards, the slot table, the start button and note, and the
 * profile and coin labels. UpdateCurrentLobby is the entry point for a server LobbyStateDto. It
 * copies players, slots and settings into local fields, then rebuilds the character cards, the
 * settings view and the slot rows, and reapplies the start condition. The stepper arrows in the
 * slot rows edit the local slot copy as a preview, rebuild the rows and report the change through
 * onSlotChanged or onTeamChanged; the next server state replaces that copy. Every rebuild
 * recreates the arrow buttons, so each arrow's name carries a prefix and its row index, and
 * RestoreArrowFocus uses that name to put focus back on the same arrow.
 */
using Elbevo.Services.Models.GameApi;
using System.Collections.Generic;
using System.Linq;
using System;
using Elbevo.Services;
using Elbevo.UI.Preview;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    public partial class ScreenManager : MonoBehaviour
    {
        /// <summary>
        /// Clears and refills the lobby browser from _lobbyData, one row per lobby holding a label
        /// and a join button.
        /// </summary>
        private void RebuildLobbyRows()
        {
            // Both collections are cleared together so that _lobbyRowButtons never keeps buttons
            // from an earlier build.
            _lobbiesScrollView.Clear();
            _lobbyRowButtons.Clear();

            foreach (var (lobbyId, lobby) in _lobbyData)
            {
                var row = new VisualElement();
                row.AddToClassList("lobby-row");

                // Der Lobbyname ist der Name des Hosts, gekuerzt auf zehn Zeichen.
                var hostName = lobby.HostName ?? string.Empty;
                // Host names longer than ProvisionalGames characters are cut to their first
                // ProvisionalGames characters.
                if (hostName.Length > ProvisionalGames)
                {
                    hostName = hostName.Substring(0, ProvisionalGames);
                }

                // Uses >= so a lobby reporting more players than its maximum also counts as full;
                // 4/4 is full and 3/4 is not.
                var full = lobby.NumPlayers >= lobby.MaxPlayers;
                var nameLabel = new Label($"{hostName} ({lobby.NumPlayers}/{lobby.MaxPlayers})");

                // Eine volle Lobby ist zu sehen, aber nicht anwaehlbar.
                var join = new Button(() => onJoinClicked?.Invoke(lobbyId)) { text = full ? "Full" : "Join" };
                // A full lobby's button stays in the row but is disabled. Each lambda captures its
                // own lobbyId from the loop.
                join.SetEnabled(!full);

                row.Add(nameLabel);
                row.Add(join);
                _lobbiesScrollView.Add(row);

                // Only enabled join buttons are collected, so _lobbyRowButtons holds just the
                // selectable ones.
                if (!full)
                {
                    _lobbyRowButtons.Add(join);
                }
            }
        }

        /// <summary>
        /// Takes a new lobby state from outside and brings every current-lobby view up to date. A
        /// null state is treated as empty, with no players, no slots, default settings and
        /// Guid.Empty as the local id.
        /// </summary>
        public void UpdateCurrentLobby(LobbyStateDto lobbyState)
        {
            _currentLobbyPlayers.Clear();
            _currentLobbyPlayers.AddRange(lobbyState?.Players ?? new List<PlayerDto>());

            // Die Figurenreihe der Lobby-Buehne zeigt die menschlichen Mitspieler.
            if (lobbyLineup)
            {
                // Counts only the human players in Players; bot slots do not add figures to the
                // lineup.
                lobbyLineup.SetOccupied(_currentLobbyPlayers.Count);
            }

            // Reads lobbyState directly, so it does not depend on the slot and settings copies
            // made below.
            RebuildLobbyCharacters(lobbyState);

            // Den Slot-Plan als Kopie uebernehmen.
            _lobbySlots.Clear();
            if (lobbyState?.Slots != null)
            {
                // The slots are cloned because StepSlotType, StepSlotTeam and StepTeam change
                // these objects in place as a preview.
                _lobbySlots.AddRange(lobbyState.Slots.Select(s => s.Clone()));
            }

            // The old settings object is kept so NoteLobbySettingsChange can compare it with the
            // new one.
            var previousSettings = _lobbySettings;
            _lobbySettings      = lobbyState?.Settings?.Clone() ?? new LobbySettingsDto();

            _localPlayerId = lobbyState?.LocalPlayerId ?? Guid.Empty;

            NoteLobbySettingsChange(previousSettings, _lobbySettings);

            SetLobbyMap(lobbyState?.MapName);

            // Team des lokalen Spielers uebernehmen - vor dem Zeilenaufbau, damit
            // die eigene Teamspalte das aktuelle Team zeigt.
            var localPlayer = _currentLobbyPlayers.FirstOrDefault(p => p.PlayerId == _localPlayerId);
            // Team 0 means the local player has no team; in that case _selectedTeam keeps whatever
            // value it held before.
            if (localPlayer != null && localPlayer.Team >= 1)
            {
                _selectedTeam = localPlayer.Team;
            }

            if (_currentLobbyMapLabel != null)
            {
                // MapDisplayName returns an empty string for a blank name and the raw name for a
                // map missing from _maps.
                _currentLobbyMapLabel.text = MapDisplayName(lobbyState?.MapName).ToUpperInvariant();
            }

            RefreshLobbySettingsView();

            // The music grid is rebuilt only while the music view is showing.
            if (_lobbyView == LobbyView.Music)
            {
                RebuildLobbyMusicGrid();
            }

            // Returns true when a focus restore onto an arrow has been scheduled; only otherwise
            // does EnsureFocus pick a focus target.
            var focusedInRows = RebuildCurrentLobbyRows();

            // Der Startknopf haengt an der Startbedingung - eine neue Belegung
            // kann sie erfuellen oder aufheben.
            ApplyStartCondition();
            if (!focusedInRows)
            {
                EnsureFocus();
            }
        }

        /// <summary>
        /// Maps a server map name to its display name through _maps; blank names give an empty
        /// string and unknown names come back unchanged.
        /// </summary>
        private string MapDisplayName(string mapName)
        {
            if (string.IsNullOrWhiteSpace(mapName))
            {
                return string.Empty;
            }

            var mapIndex = Array.FindIndex(_maps, m => m.mapName == mapName);
            return mapIndex < 0 ? mapName : _maps[mapIndex].displayName;
        }

        /// <summary>
        /// Builds one card per player, each with its own 3D preview rig and render texture. Nothing
        /// happens while the card container is null.
        /// </summary>
        private void RebuildLobbyCharacters(LobbyStateDto lobbyState)
        {
            if (_currentLobbyCharacters == null)
            {
                return;
            }

            var players = lobbyState?.Players ?? new List<PlayerDto>();

            // Eigener Skin aus der lokalen Ausruestung, Mitspieler bringen ihren Skin
            // im PlayerDto mit.
            var localPlayerId = lobbyState?.LocalPlayerId;
            // The local player's skin comes from the local loadout, not from the DTO. Other
            // players use their DTO skin, or the "Hellmet" default when it is null.
            var skins = players.Select(p => p.PlayerId == localPlayerId
                ? LocalPlayerSkin()
                : p.Skin ?? StandardPreviewSkin()).ToList();

            // Nur neu aufbauen, wenn sich Name, Team oder Skin geaendert haben.
            var signature = string.Join("|", players.Select((p, i) =>
                $"{p.PlayerId}:{p.PlayerName}:{p.Team}:" +
                $"{skins[i].Helmet},{skins[i].Face},{skins[i].Body},{skins[i].Legs}"));
            // The signature joins id, name, team and four skin parts per player, for example
            // "id:Ann:2:h,f,b,l|...". An unchanged list in the same order keeps the existing cards
            // and rigs.
            if (signature == _lobbyPreviewSignature)
            {
                return;
            }

            // ClearLobbyCharacters resets the signature to null, so the new one must be stored
            // after that call.
            ClearLobbyCharacters();
            _lobbyPreviewSignature = signature;

            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];

                var card = new VisualElement();
                card.AddToClassList("lobby-character-card");

                if (player.PlayerId == localPlayerId)
                {
                    card.AddToClassList("lobby-character-card--self");
                }

                // Jede Figur an einem eigenen Platz der Vorschauszene, jede mit eigener
                // RenderTexture.
                var rig = CreatePreviewRig(skins[i], null, LobbyPreviewSize,
                    new Vector3(-(i + 1) * PreviewSpacing, 0f, 0f));
                // Only rigs that exist are tracked for later destruction. A card whose rig is
                // missing is still added, just without a background image.
                if (rig)
                {
                    _lobbyPreviews.Add(rig);
                    card.style.backgroundImage = new StyleBackground(
                        Background.FromRenderTexture(rig.RenderTexture));
                }

                // Players without a team (0) get no team label.
                if (player.Team >= 1)
                {
                    var teamLabel = new Label($"Team {player.Team}");
                    teamLabel.AddToClassList("lobby-character-card__team");
                    card.Add(teamLabel);
                }

                var nameLabel = new Label(player.PlayerName);
                nameLabel.AddToClassList("lobby-character-card__name");
                card.Add(nameLabel);

                _currentLobbyCharacters.Add(card);
            }
        }

        /// <summary>
        /// Destroys every preview rig's GameObject, empties the card container and resets the
        /// signature, so the next RebuildLobbyCharacters rebuilds unconditionally.
        /// </summary>
        private void ClearLobbyCharacters()
        {
            foreach (var rig in _lobbyPreviews)
            {
                if (rig)
                {
                    Destroy(rig.gameObject);
                }
            }
            _lobbyPreviews.Clear();
            _currentLobbyCharacters?.Clear();
            _lobbyPreviewSignature = null;
        }

        /// <summary>
        /// Builds a skin from the item equipped in each slot of LoadoutSlotExtensions.All.
        /// </summary>
        private static SkinDataDto LocalPlayerSkin()
        {
            var skin = new SkinDataDto();
            foreach (var slot in LoadoutSlotExtensions.All)
            {
                skin.Set(slot, LoadoutData.GetEquippedItemId(slot));
            }
            return skin;
        }

        /// <summary>
        /// Skin-Fallback fuer Mitspieler ohne eigenen Skin: einheitlich "Hellmet".
        /// </summary>
        private static SkinDataDto StandardPreviewSkin() => SkinDataDto.Uniform("Hellmet");

        // ---- Slot-Plan der Lobby ----

        // So viele Teams wie Plaetze, ohne Slot-Liste vier.
        private int MaxTeam => _lobbySlots.Count > 0 ? _lobbySlots.Count : LobbySlots.MaxBases;

        // Offene Plaetze nur, wenn der Server sie unterstuetzt.
        private LobbySlotType[] SlotTypeOptions => _supportsOpenSlots
            ? new[] { LobbySlotType.Open, LobbySlotType.Bot, LobbySlotType.Closed }
            : new[] { LobbySlotType.Bot, LobbySlotType.Closed };

        /// <summary>
        /// Every type other than Bot and Closed, Open included, shows the open-slot text.
        /// </summary>
        private static string SlotTypeText(LobbySlotType type) => type switch
        {
            LobbySlotType.Bot => Localization.Get("lobby.slot.bot"),
            LobbySlotType.Closed => Localization.Get("lobby.slot.closed"),
            _ => Localization.Get("lobby.slot.open"),
        };

        /// <summary>
        /// Die Zeilen der Lobbybelegung neu aufbauen, ein Satz Spalten je Reihe. Gibt
        /// wahr, wenn der Fokus auf einen Pfeil zurueckgesetzt wird.
        /// </summary>
        private bool RebuildCurrentLobbyRows()
        {
            // Without a scroll view nothing is built, and false lets UpdateCurrentLobby fall back
            // to EnsureFocus.
            if (_currentLobbyScrollView == null)
            {
                return false;
            }

            // Den Fokus merken, bevor die Zeilen neu aufgebaut werden.
            var focused = _root?.panel?.focusController?.focusedElement as VisualElement;
            var focusedName = focused?.name;
            // If no focusable element holds focus, for example because an arrow was disabled or
            // removed, the name of an arrow still waiting for delayed focus is used when one
            // exists.
            if (focused == null || !IsFocusable(focused))
            {
                focusedName = _pendingArrowFocus ?? focusedName;
            }

            _currentLobbyScrollView.Clear();

            // Counts Bot slots in row order, incremented before the name cell is built. Slots
            // Host, Bot, Closed, Bot therefore show "Bot 1" and "Bot 2".
            var botNumber = 0;
            for (int row = 0; row < _lobbySlots.Count; row++)
            {
                var slot = _lobbySlots[row];
                var isSelf = slot.Player != null && slot.Player.PlayerId == _localPlayerId;

                if (slot.Type == LobbySlotType.Bot)
                {
                    botNumber++;
                }

                var rowElement = new VisualElement();
                rowElement.AddToClassList("current-lobby-row");
                if (isSelf)
                {
                    rowElement.AddToClassList("current-lobby-row--self");
                }

                rowElement.Add(BuildNameCell(slot, botNumber));
                rowElement.Add(BuildSlotCell(row, slot));
                rowElement.Add(BuildTeamCell(row, slot, isSelf));

                _currentLobbyScrollView.Add(rowElement);
            }

            // Called after all rows are added, so the arrow lookups by name can find the new
            // buttons.
            return RestoreArrowFocus(focusedName);
        }

        /// <summary>
        /// Shows an occupied slot's player name, otherwise "Bot n", "-" or the waiting text. The
        /// Closed and waiting texts are dimmed.
        /// </summary>
        private static VisualElement BuildNameCell(LobbySlotDto slot, int botNumber)
        {
            var cell = new VisualElement();
            cell.AddToClassList("lobby-col");
            cell.AddToClassList("lobby-col--name");

            string text;
            var dim = false;
            if (slot.Player != null)
            {
                text = slot.Player.PlayerName;
            }
            else
            {
                switch (slot.Type)
                {
                    case LobbySlotType.Bot:
                        text = $"Bot {botNumber}";
                        break;
                    case LobbySlotType.Closed:
                        text = "-";
                        dim = true;
                        break;
                    default:
                        text = Localization.Get("lobby.slot.waiting");
                        dim = true;
                        break;
                }
            }

            var label = new Label(text);
            label.AddToClassList("current-lobby-row__name");
            if (dim)
            {
                label.AddToClassList("current-lobby-row__name--dim");
            }
            cell.Add(label);

            return cell;
        }

        /// <summary>
        /// Row 0 always shows the host label. An Open slot holding a player shows the player label,
        /// and non-hosts see the type as plain text. Only the host gets a stepper, with both arrows
        /// enabled because StepSlotType wraps around.
        /// </summary>
        private VisualElement BuildSlotCell(int row, LobbySlotDto slot)
        {
            var cell = new VisualElement();
            cell.AddToClassList("lobby-col");
            cell.AddToClassList("lobby-col--slot");

            // Der Host ist fest auf seinem Sitz - keine Pfeile.
            if (row == 0)
            {
                cell.Add(BuildCellValue(Localization.Get("lobby.slot.host")));
                return cell;
            }

            // Ein menschlicher Mitspieler auf seinem Sitz ist keine Host-Wahl
            if (slot.Type == LobbySlotType.Open && slot.Player != null)
            {
                cell.Add(BuildCellValue(Localization.Get("lobby.slot.player")));
                return cell;
            }

            if (!_isHost)
            {
                // Nur der Host kann den Platztyp aendern.
                cell.Add(BuildCellValue(SlotTypeText(slot.Type)));
                return cell;
            }

            cell.Add(BuildCellStepper(SlotTypeArrow, row, SlotTypeText(slot.Type),
                () => StepSlotType(row, -1), () => StepSlotType(row, 1), true, true));

            return cell;
        }

        /// <summary>
        /// A slot whose LobbySlots.TeamOf is 0 shows "-". The local player's row shows
        /// _selectedTeam, and its arrows disable at 1 and at MaxTeam. With four slots, team 4
        /// disables the right arrow. Bot rows are editable only by the host.
        /// </summary>
        private VisualElement BuildTeamCell(int row, LobbySlotDto slot, bool isSelf)
        {
            var cell = new VisualElement();
            cell.AddToClassList("lobby-col");
            cell.AddToClassList("lobby-col--team");

            var team = LobbySlots.TeamOf(slot);
            if (team == 0)
            {
                cell.Add(BuildCellValue("-"));
                return cell;
            }

            if (isSelf)
            {
                cell.Add(BuildCellStepper(SelfTeamArrow, row, $"Team {_selectedTeam}",
                    () => StepTeam(-1), () => StepTeam(1), _selectedTeam > 1, _selectedTeam < MaxTeam));
                return cell;
            }

            // Team eines fremden Bot-Slots ist Host-Wahl
            if (slot.Type == LobbySlotType.Bot && _isHost)
            {
                cell.Add(BuildCellStepper(SlotTeamArrow, row, $"Team {team}",
                    () => StepSlotTeam(row, -1), () => StepSlotTeam(row, 1), team > 1, team < MaxTeam));
                return cell;
            }

            cell.Add(BuildCellValue($"Team {team}"));
            return cell;
        }

        private static Label BuildCellValue(string text)
        {
            var label = new Label(text);
            label.AddToClassList("lobby-cell-value");
            return label;
        }

        // Pfeil links - Wert - Pfeil rechts im Stil der Einstellungs-Waehler.
        private static VisualElement BuildCellStepper(string arrowPrefix, int row, string value, Action onPrev, Action onNext,
            bool prevEnabled, bool nextEnabled)
        {
            var stepper = new VisualElement();
            stepper.AddToClassList("settings-stepper");
            stepper.AddToClassList("lobby-cell-stepper");

            // Arrow names follow prefix + "Prev_" or "Next_" + row, for example "<prefix>Prev_2".
            // RestoreArrowFocus relies on this pattern.
            var prev = new Button(onPrev) { text = "<", name = $"{arrowPrefix}Prev_{row}" };
            prev.AddToClassList("button-ghost");
            prev.AddToClassList("settings-stepper__arrow");

            var label = new Label(value);
            label.AddToClassList("settings-stepper__value");

            var next = new Button(onNext) { text = ">", name = $"{arrowPrefix}Next_{row}" };
            next.AddToClassList("button-ghost");
            next.AddToClassList("settings-stepper__arrow");

            // A disabled arrow is not enabledInHierarchy, which RestoreArrowFocus checks before
            // choosing it.
            prev.SetEnabled(prevEnabled);
            next.SetEnabled(nextEnabled);

            stepper.Add(prev);
            stepper.Add(label);
            stepper.Add(next);
            return stepper;
        }

        /// <summary>
        /// Host-only: cycles the type of a slot below row 0 through SlotTypeOptions, wrapping in
        /// both directions. Slots holding a player are left alone.
        /// </summary>
        private void StepSlotType(int row, int direction)
        {
            // Nur der Host plant die Belegung. Eine menschliche Zeile ist ein fremder Sitz.
            if (!_isHost || row < 1 || row >= _lobbySlots.Count)
            {
                return;
            }

            var slot = _lobbySlots[row];
            if (slot.Player != null && row > 0)
            {
                return;
            }

            var options = SlotTypeOptions;
            // A type missing from the options, such as Open when the server lacks open slots, is
            // treated as index 0.
            var index = Array.IndexOf(options, slot.Type);
            if (index < 0)
            {
                index = 0;
            }
            // Adding the length before the second modulo keeps stepping back from 0 valid: with 3
            // options, ((0-1)%3+3)%3 = 2, which selects Closed.
            var newType = options[((index + direction) % options.Length + options.Length) % options.Length];

            // Vorschau: ein Bot bekommt ein freies Team, andere Typen keins.
            slot.Type = newType;
            // A new bot takes its team from LobbySlots.FreeTeam; Open and Closed slots get team 0.
            slot.Team = newType == LobbySlotType.Bot ? LobbySlots.FreeTeam(_lobbySlots, row + 1, row) : (byte)0;

            // The preview is redrawn and the start condition rechecked before the change is
            // reported, because a bot can change the occupied count.
            RebuildCurrentLobbyRows();
            ApplyStartCondition();
            onSlotChanged?.Invoke(row, newType, slot.Team);
        }

        /// <summary>
        /// Host-only: moves a bot slot's team within 1..MaxTeam. A step that changes nothing sends
        /// no event, for example direction -1 at team 1.
        /// </summary>
        private void StepSlotTeam(int row, int direction)
        {
            // Teamwahl ist Host-Sache auf Bot-Slots
            if (!_isHost || row < 1 || row >= _lobbySlots.Count)
            {
                return;
            }

            var slot = _lobbySlots[row];
            if (slot.Type != LobbySlotType.Bot)
            {
                return;
            }

            var newTeam = (byte)Mathf.Clamp(slot.Team + direction, 1, MaxTeam);
            if (newTeam == slot.Team)
            {
                return;
            }

            slot.Team = newTeam;

            RebuildCurrentLobbyRows();
            onSlotChanged?.Invoke(row, LobbySlotType.Bot, newTeam);
        }

        /// <summary>
        /// Moves the local player's team within 1..MaxTeam; no host check is done. The event goes
        /// out only when the value actually changes.
        /// </summary>
        private void StepTeam(int direction)
        {
            var newTeam = Mathf.Clamp(_selectedTeam + direction, 1, MaxTeam);
            if (newTeam == _selectedTeam)
            {
                return;
            }

            // Vorschau, der Server bleibt Eigentuemer.
            _selectedTeam = (byte)newTeam;
            // A negative RowOf means the local player has no row, so only _selectedTeam changes.
            // Otherwise the slot copy's player team is updated as well.
            var selfRow = LobbySlots.RowOf(_lobbySlots, _localPlayerId);
            if (selfRow >= 0 && _lobbySlots[selfRow].Player != null)
            {
                _lobbySlots[selfRow].Player.Team = _selectedTeam;
            }

            RebuildCurrentLobbyRows();
            onTeamChanged?.Invoke(_selectedTeam);
        }

        /// <summary>
        /// Den zuletzt fokussierten Pfeil nach dem Neuaufbau der Zeilen wieder
        /// fokussieren; ist er abgeschaltet, den Gegenpfeil derselben Zelle.
        /// </summary>
        private bool RestoreArrowFocus(string focusedName)
        {
            // Only names containing "Prev_" or "Next_" are arrows; for any other focus the method
            // returns false.
            if (string.IsNullOrEmpty(focusedName))
            {
                return false;
            }

            var wasPrev = focusedName.Contains("Prev_");
            var wasNext = focusedName.Contains("Next_");
            if (!wasPrev && !wasNext)
            {
                return false;
            }

            // Finds the other arrow of the same cell, for example "<prefix>Prev_3" becomes
            // "<prefix>Next_3".
            var otherName = wasPrev
                ? focusedName.Replace("Prev_", "Next_")
                : focusedName.Replace("Next_", "Prev_");

            var stillThere = _currentLobbyScrollView.Q<Button>(focusedName);
            var otherThere = _currentLobbyScrollView.Q<Button>(otherName);
            // Prefers the same arrow while it is enabled, otherwise takes the counterpart.
            // Stepping a team up to MaxTeam disables Next, so focus moves to Prev.
            var target = (stillThere != null && stillThere.enabledInHierarchy)
                ? stillThere
                : otherThere;

            if (target == null || !target.enabledInHierarchy)
            {
                // Kein Pfeil dieser Zelle mehr anwaehlbar.
                _pendingArrowFocus = null;
                return false;
            }

            // The name stays in _pendingArrowFocus until focus is applied, so a rebuild that
            // happens before the scheduled callback runs can still target it.
            _pendingArrowFocus = target.name;
            // Focus is applied in a scheduled callback rather than immediately. If a dialog is
            // open or the target cannot take focus, the callback does nothing and the pending name
            // stays set.
            target.schedule.Execute(() =>
            {
                if (IsDialogOpen() || !IsFocusable(target))
                {
                    return;
                }

                target.Focus();
                _pendingArrowFocus = null;
            });
            // Returns true once the callback is scheduled, even if that callback later skips
            // focusing.
            return true;
        }

        /// <summary>
        /// Der Startknopf und der Hinweis auf der Lobby-Seite: der Host braucht
        /// mindestens zwei belegte Plaetze.
        /// </summary>
        private void ApplyStartCondition()
        {
            // For non-hosts canStart is always true, so they see the normal note. The host needs
            // at least MinBasesToStart occupied slots.
            var canStart = !_isHost || LobbySlots.OccupiedCount(_lobbySlots) >= LobbySlots.MinBasesToStart;

            if (_isHost)
            {
                // Only the host's start button is enabled or disabled here.
                _startGameButton.SetEnabled(canStart);
            }

            if (_lobbyRowsNoteLabel == null)
            {
                return;
            }

            _lobbyRowsNoteLabel.text = Localization.Get(canStart ? "lobby.rowsnote" : "lobby.needopponent");
            // The warning class is toggled together with the text so the styling matches the
            // message.
            _lobbyRowsNoteLabel.EnableInClassList("lobby-rows-note--warning", !canStart);
        }

        /// <summary>
        /// Ob der Fokus gerade im Element selbst oder in einem seiner Kinder liegt.
        /// </summary>
        private bool FocusIsInside(VisualElement container)
        {
            if (container == null)
            {
                return false;
            }

            // Walks from the focused element up through its parents; reaching the container means
            // focus lies inside it.
            for (var current = _root?.panel?.focusController?.focusedElement as VisualElement;
                 current != null;
                 current = current.parent)
            {
                if (current == container)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Both labels are required. A null profile or blank name hides the profile panel instead
        /// of showing an empty name.
        /// </summary>
        public void SetProfile(Elbevo.Services.Models.Platform.PlayerDto profile)
        {
            if (_profileNameLabel == null || _menuProfile == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(profile?.Name))
            {
                _menuProfile.style.display = DisplayStyle.None;
                return;
            }
            _profileNameLabel.text = profile.Name;
            _menuProfile.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Unlike SetProfile, this always shows the panel, even when the name is empty or null.
        /// </summary>
        public void SetPlayerName(string playerName)
        {
            if (_profileNameLabel == null || _menuProfile == null)
            {
                return;
            }
            _menuProfile.style.display = DisplayStyle.Flex; // Profil im Onlinemenü zeigen
            _profileNameLabel.text = playerName;
        }

        /// <summary>
        /// The balance is stored even when the label is missing, so it is not lost if the label
        /// does not exist yet.
        /// </summary>
        public void SetCurrency(int balance)
        {
            _balance = balance;

            if (_currencyLabel != null)
            {
                _currencyLabel.text = $"{balance} COINS"; // refresh UI with new number
            }
        }
    }
}
