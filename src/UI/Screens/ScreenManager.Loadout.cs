/*
 * Runs the loadout screen, where the player picks a skin for each slot from the available skins,
 * previews it and then saves or reverts it. SetLoadoutData takes the server's skin list and
 * equipped outfit, writes the outfit into LoadoutData and copies it into the per-slot draft
 * dictionary. OpenLoadoutGroup and OpenLoadoutCategory choose which slot's grid
 * RebuildLoadoutItemGrid draws, and clicking a card changes only the draft. SaveLoadout writes the
 * draft back to LoadoutData. The setup flag set in SetupLoadout must be true before the refresh
 * and open methods do anything, and UpdateLoadoutShortcuts maps keyboard and gamepad presses onto
 * the same open methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.UI.MenuCamera;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Player customization, split into three groups: character parts, base
    /// parts and team music. Skins are edited as a local draft: Save keeps it,
    /// Cancel reverts it.
    /// </summary>
    public partial class ScreenManager
    {
        // ── Query / wire / teardown ──────────────────────────────────────────

        private void QueryLoadoutElements()
        {
            // Q returns null when nothing matches the name. Only some of these results (music
            // button, colour label, previous-key label, detail name) are null-checked later, so
            // the others must exist in the layout.
            _loadoutGroupCharacterButton = _root.Q<Button>("loadoutGroupCharacter");
            _loadoutGroupBaseButton = _root.Q<Button>("loadoutGroupBase");
            _loadoutGroupMusicButton = _root.Q<Button>("loadoutGroupMusic");
            _loadoutGroupPrevKey = _root.Q<Label>("loadoutGroupPrevKey");
            _loadoutGroupNextKey = _root.Q<Label>("loadoutGroupNextKey");
            _loadoutCategoryBar = _root.Q<VisualElement>("loadoutCategories");
            _loadoutDetailName = _root.Q<Label>("loadoutDetailName");
            _loadoutDetailRarity = _root.Q<Label>("loadoutDetailRarity");
            _loadoutItemsGrid = _root.Q<VisualElement>("loadoutItemsGrid");
            _loadoutDraftHint = _root.Q<Label>("loadoutDraftHint");
            _loadoutSaveButton = _root.Q<Button>("loadoutSaveButton");
            _loadoutCancelButton = _root.Q<Button>("loadoutCancelButton");
            _loadoutColorBar = _root.Q<VisualElement>("loadoutColorBar");
            _loadoutColorSwatches = _root.Q<VisualElement>("loadoutColorSwatches");
            _loadoutColorLabel = _root.Q<Label>("loadoutColorLabel");
            _loadoutColorKey = _root.Q<Label>("loadoutColorKey");
        }

        /// <summary>
        /// Needs QueryLoadoutElements to have run first, since it subscribes to the queried buttons
        /// and fills the category bar.
        /// </summary>
        private void SetupLoadout()
        {
            _loadoutSaveButton.clicked += SaveLoadout;
            _loadoutCancelButton.clicked += CancelLoadout;
            _loadoutGroupCharacterButton.clicked += OnCharacterGroupClicked;
            _loadoutGroupBaseButton.clicked += OnBaseGroupClicked;
            if (_loadoutGroupMusicButton != null)
                _loadoutGroupMusicButton.clicked += OnMusicGroupClicked;

            // Builds one chip per LoadoutCategories entry, in array order. Each chip's click
            // closure captures its own slot, and the pair is kept in _loadoutChips so later passes
            // can find a slot's chip.
            foreach ((LoadoutSlot slot, _, _) in LoadoutCategories)
            {
                Button chip = new(() => OpenLoadoutCategory(slot));
                chip.AddToClassList("loadout-category");
                Label name = new() { pickingMode = PickingMode.Ignore };
                name.AddToClassList("loadout-category__label");
                chip.Add(name);
                VisualElement dot = new() { pickingMode = PickingMode.Ignore };
                dot.AddToClassList("loadout-category__dot");
                chip.Add(dot);
                _loadoutCategoryBar.Add(chip);
                _loadoutChips.Add((slot, chip));
            }

            // The draft is filled before the flag is raised. The flag is set before the refresh
            // calls because RefreshLoadoutTexts and RefreshLoadoutState return at once while it is
            // false.
            ResetLoadoutDraft();
            _loadoutSetUp = true;
            BuildLoadoutColorSwatches();
            RefreshLoadoutTexts();
            RefreshLoadoutState();
        }

        /// <summary>
        /// Each unsubscription is null-guarded, so teardown copes with buttons that were never
        /// found. It also stops any music preview and releases the rendered stills.
        /// </summary>
        private void TeardownLoadout()
        {
            if (_loadoutSaveButton != null) _loadoutSaveButton.clicked -= SaveLoadout;
            if (_loadoutCancelButton != null) _loadoutCancelButton.clicked -= CancelLoadout;
            if (_loadoutGroupCharacterButton != null) _loadoutGroupCharacterButton.clicked -= OnCharacterGroupClicked;
            if (_loadoutGroupBaseButton != null) _loadoutGroupBaseButton.clicked -= OnBaseGroupClicked;
            if (_loadoutGroupMusicButton != null) _loadoutGroupMusicButton.clicked -= OnMusicGroupClicked;
            StopMusicPreview();
            ReleasePreviewStills();
        }

        private void OnCharacterGroupClicked() => OpenLoadoutGroup(LoadoutGroup.Character);
        private void OnBaseGroupClicked() => OpenLoadoutGroup(LoadoutGroup.Base);

        private void RefreshLoadoutTexts()
        {
            // Returns early before setup, when the buttons have no handlers and the chips do not
            // exist yet.
            if (!_loadoutSetUp) return;
            _loadoutCancelButton.text = Localization.Get("ui.cancel");
            _loadoutSaveButton.text = Localization.Get("ui.save");
            _loadoutDraftHint.text = Localization.Get("loadout.unsaved");
            if (_loadoutColorLabel != null) _loadoutColorLabel.text = Localization.Get("loadout.teamcolor");
            _loadoutGroupCharacterButton.text = Localization.Get("loadout.group.character");
            _loadoutGroupBaseButton.text = Localization.Get("loadout.group.base");
            if (_loadoutGroupMusicButton != null) _loadoutGroupMusicButton.text = Localization.Get("loadout.group.music");
            // Each chip's only Label is the name label added in SetupLoadout, so Q<Label>() finds
            // it.
            foreach ((LoadoutSlot slot, Button chip) in _loadoutChips)
                chip.Q<Label>().text = Localization.Get(CategoryKey(slot));
            // Rebuild whichever grid currently holds cards so its texts pick up
            // the new language.
            if (_loadoutCards.Count > 0) RebuildLoadoutItemGrid(_loadoutOpenSlot, FocusedCardSkin());
            else if (_musicCards.Count > 0) RebuildMusicGrid(FocusedMusicTrack());
        }

        /// <summary>
        /// Array.Find returns the default tuple for a slot absent from LoadoutCategories, giving a
        /// null key here.
        /// </summary>
        private static string CategoryKey(LoadoutSlot slot) =>
            Array.Find(LoadoutCategories, c => c.Slot == slot).Key;

        /// <summary>
        /// For an absent slot the default tuple yields the enum's first member, Character.
        /// </summary>
        private static LoadoutGroup GroupOf(LoadoutSlot slot) =>
            Array.Find(LoadoutCategories, c => c.Slot == slot).Group;

        // ── Skin data ────────────────────────────────────────────────────────

        /// <summary>Takes the available skins and the outfit the server has
        /// equipped.</summary>
        public void SetLoadoutData(IEnumerable<string> skins, SkinDataDto currentSkin)
        {
            // Blank names are dropped and duplicates removed, so each id appears once however
            // often the server sends it.
            _availableSkins.Clear();
            if (skins != null)
                _availableSkins.AddRange(skins.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());

            // The server outfit goes into LoadoutData first, then the draft is rebuilt from it.
            // This discards any unsaved draft.
            ApplyServerSkin(currentSkin);
            ResetLoadoutDraft();

            if (_loadoutSetUp)
            {
                RefreshLoadoutState();
                if (_loadoutCards.Count > 0)
                    RebuildLoadoutItemGrid(_loadoutOpenSlot);
            }

            // Fires even before setup so the preview model shows the server outfit at once.
            onLoadoutPreviewChanged?.Invoke(BuildSkinData());
        }

        public void AddAvailableSkin(string skinName)
        {
            // The duplicate check uses the list's default, case-sensitive equality. Adding a skin
            // does not rebuild the draft or an open grid.
            if (string.IsNullOrWhiteSpace(skinName) || _availableSkins.Contains(skinName)) return;
            _availableSkins.Add(skinName);
        }

        /// <summary>Skins a category can equip, sorted by the catalogue order.</summary>
        private List<string> SkinsFor(LoadoutSlot slot)
        {
            // With no skin provider, every available skin counts for every slot.
            IEnumerable<string> skins = _availableSkins;
            if (_skinProvider != null)
                skins = skins.Where(id => _skinProvider.HasPart(id, slot));
            // Skins are sorted by catalogue order, then by name ignoring case. Without a provider
            // every order is 0, so the list is just alphabetical.
            return skins.OrderBy(id => _skinProvider?.GetSortOrder(id) ?? 0)
                        .ThenBy(id => id, StringComparer.OrdinalIgnoreCase)
                        .ToList();
        }

        // ── Draft ────────────────────────────────────────────────────────────

        /// <summary>Copies the equipped skins into the draft.</summary>
        private void ResetLoadoutDraft()
        {
            // Fills every slot in LoadoutSlotExtensions.All, which SaveLoadout's indexer relies
            // on.
            _draftSkin.Clear();
            foreach (LoadoutSlot slot in LoadoutSlotExtensions.All)
                _draftSkin[slot] = ResolveSkin(slot, LoadoutData.GetEquippedItemId(slot));
        }

        /// <summary>Keeps a skin only if it is still available for that
        /// category, otherwise falls back to the default hellmet or the
        /// category's first skin.</summary>
        private string ResolveSkin(LoadoutSlot slot, string skinId)
        {
            // Example: skins [A, B] with equipped C gives A, while [A, Hellmet] gives Hellmet. An
            // empty list still yields Hellmet even though no card offers it.
            List<string> skins = SkinsFor(slot);
            if (skins.Contains(skinId)) return skinId;
            if (skins.Contains("Hellmet") || skins.Count == 0)
                return "Hellmet";
            return skins[0];
        }

        /// <summary>
        /// Compares against the resolved equipped id, not the raw one. If a stored skin is no
        /// longer available and the draft holds its fallback, the slot does not count as changed.
        /// </summary>
        private bool IsChanged(LoadoutSlot slot) =>
            _draftSkin.TryGetValue(slot, out string draft) &&
            draft != ResolveSkin(slot, LoadoutData.GetEquippedItemId(slot));

        private bool HasLoadoutChanges() => LoadoutSlotExtensions.All.Any(IsChanged);

        // ── Save / cancel ────────────────────────────────────────────────────

        private void SaveLoadout()
        {
            // Writes every slot, changed or not, so LoadoutData ends up exactly equal to the
            // draft.
            foreach (LoadoutSlot slot in LoadoutSlotExtensions.All)
                LoadoutData.SetEquippedItemId(slot, _draftSkin[slot]);
            // After the write IsChanged is false everywhere, so this disables Save and Cancel and
            // hides the hint.
            RefreshLoadoutState();
            // Saving raises onSkinChanged, while draft edits raise only onLoadoutPreviewChanged.
            onSkinChanged?.Invoke(BuildSkinData());
            FocusLoadoutGrid();
        }

        /// <summary>Throws the draft away and restores the equipped outfit in
        /// the preview.</summary>
        private void CancelLoadout()
        {
            // Rebuilding from LoadoutData undoes every slot at once, not just the open one.
            ResetLoadoutDraft();
            RefreshLoadoutState();
            // Rebuilds the grid only if skin cards are showing, so the equipped tick moves back.
            // The music page is left alone.
            if (_loadoutCards.Count > 0)
                RebuildLoadoutItemGrid(_loadoutOpenSlot);
            onLoadoutPreviewChanged?.Invoke(BuildSkinData());
        }

        private static void ApplyServerSkin(SkinDataDto currentSkin)
        {
            // A null DTO leaves LoadoutData as it was.
            if (currentSkin == null) return;
            foreach (LoadoutSlot slot in LoadoutSlotExtensions.All)
            {
                // Blank values are skipped, so those slots keep their locally stored equipped id.
                string value = currentSkin.Get(slot);
                if (!string.IsNullOrWhiteSpace(value))
                    LoadoutData.SetEquippedItemId(slot, value);
            }
        }

        private SkinDataDto BuildSkinData()
        {
            // Reads the draft, not LoadoutData, so it carries unsaved picks. Any slot missing from
            // the draft is sent as Hellmet.
            SkinDataDto data = new();
            foreach (LoadoutSlot slot in LoadoutSlotExtensions.All)
                data.Set(slot, _draftSkin.TryGetValue(slot, out string draft) ? draft : "Hellmet");
            return data;
        }

        // ── Groups & categories ──────────────────────────────────────────────

        /// <summary>Opens a group tab. With resetCategory it starts from the
        /// group's first category; otherwise it returns to the last category
        /// opened in that group.</summary>
        private void OpenLoadoutGroup(LoadoutGroup group, bool resetCategory = false)
        {
            // Tab clicks and shortcuts before setup are ignored.
            if (!_loadoutSetUp) return;
            _loadoutGroup = group;
            // Leaving the music tab stops its preview, while reopening it leaves playback
            // untouched.
            if (group != LoadoutGroup.Music) StopMusicPreview();
            // Music has no categories in LoadoutCategories, so there is no first category to reset
            // to.
            if (resetCategory && group != LoadoutGroup.Music)
                _lastCategory[group] = LoadoutCategories.First(c => c.Group == group).Slot;

            // While the panel is showing, the preview camera follows the tab.
            if (_loadoutPanel.style.display != DisplayStyle.None)
                RequestStation(group == LoadoutGroup.Base
                    ? MenuStation.LoadoutBase
                    : MenuStation.LoadoutCharacter);

            // The key icons are refreshed on every tab switch so they match the current input
            // device.
            UpdateLoadoutKeyHints();

            if (group == LoadoutGroup.Music)
            {
                OpenMusicGroup();
                return;
            }
            // Clearing the music cards lets RefreshLoadoutTexts and FocusLoadoutGrid see that skin
            // cards, not tracks, now fill the grid.
            _musicCards.Clear();
            // Drop the music page's row layout from the item grid.
            _loadoutItemsGrid.RemoveFromClassList("music-rows");
            // Uses the indexer, so every non-music group needs an entry in _lastCategory before
            // this runs.
            OpenLoadoutCategory(_lastCategory[group]);
        }

        /// <summary>Opens one category, switching to its group first when
        /// needed, and rebuilds its item grid.</summary>
        private void OpenLoadoutCategory(LoadoutSlot slot)
        {
            // Set before the group check. In that case OpenLoadoutGroup then opens the group's
            // remembered category, which sets this field again.
            _loadoutOpenSlot = slot;
            LoadoutGroup group = GroupOf(slot);
            if (group != _loadoutGroup)
            {
                // This recursion ends because OpenLoadoutGroup has already set _loadoutGroup to
                // group. The second call then takes the normal path.
                OpenLoadoutGroup(group);
                return;
            }
            _lastCategory[group] = slot;

            SetClass(_loadoutGroupCharacterButton, "loadout-group--active", group == LoadoutGroup.Character);
            SetClass(_loadoutGroupBaseButton, "loadout-group--active", group == LoadoutGroup.Base);
            // A skin category always belongs to Character or Base, so the music tab is never
            // active here.
            SetClass(_loadoutGroupMusicButton, "loadout-group--active", false);
            foreach ((LoadoutSlot chipSlot, Button chip) in _loadoutChips)
            {
                // Only the chips of the open group are shown, so a click can only open a category
                // inside the current group.
                chip.style.display = GroupOf(chipSlot) == group ? DisplayStyle.Flex : DisplayStyle.None;
                SetClass(chip, "loadout-category--active", chipSlot == slot);
            }
            RebuildLoadoutItemGrid(slot);
        }

        /// <summary>
        /// Both the grid and the card list are emptied, so no stale cards from another slot or from
        /// the music page remain.
        /// </summary>
        private void RebuildLoadoutItemGrid(LoadoutSlot slot, string focusItemId = null)
        {
            _loadoutItemsGrid.Clear();
            _loadoutCards.Clear();

            List<string> skins = SkinsFor(slot);
            // Same fallback as CurrentEquipped, but read for the slot being built, which may
            // differ from the open slot.
            string equipped = _draftSkin.TryGetValue(slot, out string draft) ? draft : "Hellmet";
            if (skins.Count == 0)
            {
                // With no cards to show, focus goes back to the category's chip.
                Label empty = new(Localization.Get("loadout.empty"));
                empty.AddToClassList("loadout-empty");
                _loadoutItemsGrid.Add(empty);
                ShowLoadoutDetail(null);
                // If no chip matches the slot, FirstOrDefault gives a default pair whose Chip is
                // null.
                FocusDeferred(_loadoutChips.FirstOrDefault(c => c.Slot == slot).Chip);
                return;
            }

            // A caller may want focus on a specific card (keeping it where the
            // player is); otherwise it lands on the equipped item.
            focusItemId ??= equipped;

            Button focusCard = null;
            foreach (string skinId in skins)
            {
                // userData holds the skin id, which RefreshCardStates, FocusedCardSkin and
                // FocusLoadoutGrid read back.
                Button card = new(() => EquipLoadoutItem(slot, skinId)) { userData = skinId };
                card.AddToClassList("loadout-item-card");
                card.AddToClassList(RarityClass(skinId));

                // Rendered still of the part, when one is available.
                VisualElement still = new() { pickingMode = PickingMode.Ignore };
                still.AddToClassList("loadout-item-card__image");
                RenderTexture renderStill = GetLoadoutStill(slot, skinId);
                // Unity objects convert to false when null or destroyed, so a missing still just
                // leaves the image empty.
                if (renderStill)
                    still.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(renderStill));

                VisualElement check = new() { pickingMode = PickingMode.Ignore };
                check.AddToClassList("loadout-item-card__check");
                VisualElement tick = new() { pickingMode = PickingMode.Ignore };
                tick.AddToClassList("loadout-item-card__tick");
                check.Add(tick);
                Label name = new(SkinDisplayName(skinId)) { pickingMode = PickingMode.Ignore };
                name.AddToClassList("loadout-item-card__name");

                card.Add(still);
                card.Add(name);
                card.Add(check);

                // Focus and hover both show the card's details.
                card.RegisterCallback<FocusInEvent>(_ => ShowLoadoutDetail(skinId));
                card.RegisterCallback<PointerEnterEvent>(_ => ShowLoadoutDetail(skinId));
                // On pointer leave the details go back to the keyboard-focused card, or to the
                // equipped skin when focus is outside the grid.
                card.RegisterCallback<PointerLeaveEvent>(_ => ShowLoadoutDetail(FocusedCardSkin() ?? CurrentEquipped()));

                _loadoutItemsGrid.Add(card);
                _loadoutCards.Add(card);
                // If focusItemId is not in the list, for example after a skin was filtered out,
                // focusCard stays null and the first card is used.
                if (skinId == focusItemId) focusCard = card;
            }

            RefreshCardStates();
            // Starts by showing the equipped skin's details. After that the focus and hover
            // handlers take over.
            ShowLoadoutDetail(equipped);
            FocusDeferred(focusCard ?? _loadoutCards[0]);
        }

        private void EquipLoadoutItem(LoadoutSlot slot, string itemId)
        {
            // Only the draft changes. LoadoutData is written when SaveLoadout runs.
            _draftSkin[slot] = itemId;
            RefreshCardStates();
            RefreshLoadoutState();
            ShowLoadoutDetail(itemId);
            onLoadoutPreviewChanged?.Invoke(BuildSkinData());
        }

        private void RefreshCardStates()
        {
            // Uses the open slot. This matches the grid because OpenLoadoutCategory sets
            // _loadoutOpenSlot before building it.
            string equipped = CurrentEquipped();
            foreach (Button card in _loadoutCards)
                SetClass(card, "loadout-item-card--equipped", (string)card.userData == equipped);
        }

        // ── Draft state ──────────────────────────────────────────────────────

        private void RefreshLoadoutState()
        {
            if (!_loadoutSetUp) return;
            bool changed = HasLoadoutChanges();
            // Save and Cancel are enabled only while at least one slot differs.
            _loadoutSaveButton.SetEnabled(changed);
            _loadoutCancelButton.SetEnabled(changed);
            // Uses visibility rather than display, so hiding the hint keeps its space and the
            // layout does not jump.
            _loadoutDraftHint.style.visibility = changed ? Visibility.Visible : Visibility.Hidden;
            foreach ((LoadoutSlot slot, Button chip) in _loadoutChips)
                SetClass(chip, "loadout-category--changed", IsChanged(slot));

            // A group tab marks itself when any of its parts is unsaved, so you
            // can see at a glance which tab still holds pending changes.
            SetClass(_loadoutGroupCharacterButton, "loadout-group--changed",
                LoadoutCategories.Any(c => c.Group == LoadoutGroup.Character && IsChanged(c.Slot)));
            SetClass(_loadoutGroupBaseButton, "loadout-group--changed",
                LoadoutCategories.Any(c => c.Group == LoadoutGroup.Base && IsChanged(c.Slot)));
        }

        private void ShowLoadoutDetail(string skinId)
        {
            // Only the name label is checked. The rarity label is assumed to exist whenever the
            // name label does.
            if (_loadoutDetailName == null) return;
            if (string.IsNullOrEmpty(skinId))
            {
                _loadoutDetailName.text = string.Empty;
                _loadoutDetailRarity.text = string.Empty;
                return;
            }
            // With no skin provider, every skin shows as Common.
            SkinRarity rarity = _skinProvider?.GetRarity(skinId) ?? SkinRarity.Common;
            _loadoutDetailName.text = SkinDisplayName(skinId);
            _loadoutDetailRarity.text = Localization.Get(RarityKey(rarity));
            // Exactly one rarity class stays on the label. Example: Rare adds rarity-text--rare
            // and removes the class of every other value.
            foreach (SkinRarity value in Enum.GetValues(typeof(SkinRarity)))
                SetClass(_loadoutDetailRarity, "rarity-text--" + value.ToString().ToLowerInvariant(), value == rarity);
        }

        private string CurrentEquipped() =>
            _draftSkin.TryGetValue(_loadoutOpenSlot, out string equipped) ? equipped : "Hellmet";

        /// <summary>The catalogue skin behind the focused card, or null when
        /// keyboard focus is elsewhere (chips, save/cancel).</summary>
        private string FocusedCardSkin() =>
            _root?.panel?.focusController?.focusedElement is VisualElement focused
            && focused is Button card && focused.userData is string skinId
            && _loadoutCards.Contains(card)
            ? skinId
            : null;

        /// <summary>Puts gamepad focus on the grid. On the music page it goes
        /// to the first track, falling back to the loadout nav button.</summary>
        private void FocusLoadoutGrid()
        {
            // On the music page focus goes to the first track, or to the nav button when there are
            // no tracks.
            if (_loadoutGroup == LoadoutGroup.Music)
            {
                FocusDeferred(_musicCards.FirstOrDefault() ?? _navLoadoutButton);
                return;
            }
            string equipped = CurrentEquipped();
            // Tries the equipped card, then the first card, then the nav button, so focus never
            // stays inside an emptied grid.
            FocusDeferred(_loadoutCards.FirstOrDefault(c => (string)c.userData == equipped) ?? _loadoutCards.FirstOrDefault() ?? _navLoadoutButton);
        }

        private void UpdateLoadoutShortcuts()
        {
            // Shortcuts are ignored before setup, while the grid cannot take focus, and while a
            // dialog is open.
            if (!_loadoutSetUp || !IsFocusable(_loadoutItemsGrid) || IsDialogOpen()) return;
            Gamepad gamepad = Gamepad.current;
            Keyboard keyboard = Keyboard.current;

            // Q/E (keyboard) and LB/RB (pad) switch the group tab.
            int groupStep = (gamepad != null && gamepad.leftShoulder.wasPressedThisFrame)
                || (keyboard != null && keyboard.qKey.wasPressedThisFrame)
                ? -1
                : ((gamepad != null && gamepad.rightShoulder.wasPressedThisFrame)
                    || (keyboard != null && keyboard.eKey.wasPressedThisFrame)
                    ? 1
                    : 0);
            // The previous-tab buttons are checked first, so pressing both directions in one frame
            // steps back. Each frame handles at most one shortcut.
            if (groupStep != 0)
            {
                LoadoutGroup[] groups = (LoadoutGroup[])Enum.GetValues(typeof(LoadoutGroup));
                // Adding the length before the modulo keeps the index non-negative. Example: with
                // three groups at Character (0), a step of -1 gives (0 − 1 + 3) % 3 = 2, which is
                // Music.
                int index = (Array.IndexOf(groups, _loadoutGroup) + groupStep + groups.Length) % groups.Length;
                OpenLoadoutGroup(groups[index]);
                return;
            }

            // Triangle / C cycles the team colour swatches.
            if (((gamepad != null && gamepad.buttonNorth.wasPressedThisFrame)
                || (keyboard != null && keyboard.cKey.wasPressedThisFrame))
                && _loadoutPreviewColors.Length > 0)
            {
                // Wraps to the first swatch. Example: with four colours at index 3 the next index
                // is 0.
                SelectLoadoutPreviewColor((_loadoutPreviewColorIndex + 1) % _loadoutPreviewColors.Length);
                return;
            }

            // L2 / R2 cycle the skin categories of the active tab (the music
            // tab has none).
            int step = gamepad != null && gamepad.leftTrigger.wasPressedThisFrame ? -1
                : gamepad != null && gamepad.rightTrigger.wasPressedThisFrame ? 1
                : 0;
            // Triggers do nothing on the music tab because it has no categories.
            if (step == 0 || _loadoutGroup == LoadoutGroup.Music) return;
            List<LoadoutSlot> slots = LoadoutCategories.Where(c => c.Group == _loadoutGroup).Select(c => c.Slot).ToList();
            int current = slots.IndexOf(_loadoutOpenSlot);
            // Same wrap-around as the tab step, limited to the active group's slots in
            // LoadoutCategories order.
            OpenLoadoutCategory(slots[(current + step + slots.Count) % slots.Count]);
        }

        private void UpdateLoadoutKeyHints()
        {
            // Only the previous-key label is null-checked. The next-key and colour-key labels are
            // assumed present alongside it.
            if (_loadoutGroupPrevKey == null) return;
            ApplyKeyIcon(_loadoutGroupPrevKey, InputPrompts.Pick("key_q", "pad_lb"));
            ApplyKeyIcon(_loadoutGroupNextKey, InputPrompts.Pick("key_e", "pad_rb"));
            ApplyKeyIcon(_loadoutColorKey, InputPrompts.Pick("key_c", "pad_north"));
        }
    }

    /// <summary>The tabs of the customization screen.</summary>
    internal enum LoadoutGroup { Character, Base, Music }
}
