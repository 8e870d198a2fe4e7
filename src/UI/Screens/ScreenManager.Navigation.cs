/*
 * Drives the main menu's navigation: switching tabs, keeping keyboard and gamepad focus on a
 * sensible element, re-applying localized text, building the shop grid, and taking in map and
 * lobby lists. Focus rests on IsFocusable and GetDefaultFocusTarget. FocusDeferred and
 * OnConfirmationClosed schedule focus for a later panel update and stand aside while the
 * confirmation dialog is visible. Tab changes go through RequestTab, which asks before discarding
 * unsaved loadout edits, then ShowTab. The shop is asynchronous: OpenShop clears the grid and
 * raises onShopRequested, and the reply arrives through SetShopOffer or ShowShopMessage. OnDestroy
 * removes the handlers this class registers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbevo.Game;
using Elbevo.Services;
using Elbevo.Services.Models;
using Elbevo.UI.MenuCamera;
using Elbevo.UI.Components;
using Elbevo.Services.Models.GameApi;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
	public partial class ScreenManager : MonoBehaviour
	{
		/// <summary>
		/// Re-applies every label through Localization.Get and is removed from
		/// Localization.OnLanguageChanged in OnDestroy; the fields checked for null are skipped
		/// rather than throwing when unassigned.
		/// </summary>
		private void RefreshLocalizedText()
		{
			_splashPrompt.text = Localization.Get("menu.splash.prompt");
			_navPlayButton.text = Localization.Get("nav.play");
			_navShopButton.text = Localization.Get("nav.shop");
			_navLoadoutButton.text = Localization.Get("nav.loadout");
			_signedInAsLabel.text = Localization.Get("menu.signedinas");
			_hostButton.text = Localization.Get("play.hostgame");
			_lobbyListButton.text = Localization.Get("play.findlobby");
			RefreshLoadoutTexts();
			_shopPanelHeader.text = Localization.Get("nav.shop");
			RefreshStatsTexts();
			RefreshReplayTexts();
			RefreshHelpTexts();
			RefreshMatchmakingTexts();
			RefreshStartElbevoTexts();
			RefreshLobbyTabTexts();
			_buyCoinsButton.text = Localization.Get("shop.buybutton");
			_settingsButton.text = Localization.Get("ui.settings");
			_exitButton.text = Localization.Get("ui.quit");

			// Lobbies panel
			_currentLobbyHeader.text = Localization.Get("lobby.currentheader");
			_startGameButton.text = Localization.Get("lobby.startgame");
			_leaveCurrentLobbyButton.text = Localization.Get("lobby.leave");
			_createLobbyHeader.text = Localization.Get("lobby.selectmap.header");
			_cancelCreateLobbyButton.text = Localization.Get("ui.cancel");
			_confirmCreateLobbyButton.text = Localization.Get("ui.continue");
			_weaponSetRowLabel.text = Localization.Get("lobby.weapons");
			_matchDurationRowLabel.text = Localization.Get("lobby.duration");
			_privateLobbyRowLabel.text = Localization.Get("lobby.private");
			if (_friendlyFireRowLabel != null)
				_friendlyFireRowLabel.text = Localization.Get("lobby.friendlyfire");
			if (_lobbySettingsHeader != null)
				_lobbySettingsHeader.text = Localization.Get("lobby.settingsheader");
			if (_lobbyColumnPlayer != null)
				_lobbyColumnPlayer.text = Localization.Get("lobby.column.player");
			if (_lobbyColumnSlot != null)
				_lobbyColumnSlot.text = Localization.Get("lobby.column.slot");
			if (_lobbyColumnTeam != null)
				_lobbyColumnTeam.text = Localization.Get("lobby.column.team");
			// Map and duration values plus status badges and the roster follow the language too.
			RefreshCreateLobbyLabels();
			RefreshLobbySettingsView();
			RebuildCurrentLobbyRows();
			ApplyStartCondition();
			_lobbiesHeader.text = Localization.Get("lobby.openheader");
			_closeLobbiesButton.text = Localization.Get("ui.close");
			if (_friendsButton != null)
				_friendsButton.text = Localization.Get("lobby.friends");
			_refreshLobbiesButton.text = Localization.Get("ui.refresh");

			// Settings panel
			_settingsPanelHeader.text = Localization.Get("ui.settings");
			_closeSettingsButton.text = Localization.Get("ui.close");
			// The settings view re-applies its own texts.
			_settings.RefreshLocalizedText();
		}

		/// <summary>
		/// A panel counts as open only when its inline display is Flex; while any of the five is
		/// open, the main menu is disabled.
		/// </summary>
		private void UpdateMainMenuInteractivity()
		{
			var modalOpen = _lobbies.style.display == DisplayStyle.Flex
				|| _currentLobby.style.display == DisplayStyle.Flex
				|| _createLobby.style.display == DisplayStyle.Flex
				|| _settingsPanel.style.display == DisplayStyle.Flex
				|| _matchmakingSearch.style.display == DisplayStyle.Flex;

			// Disabling the subtree also makes every main-menu child fail IsFocusable's
			// enabledInHierarchy test, so the default focus target moves into the open panel.
			_mainMenu.SetEnabled(!modalOpen);
		}

		/// <summary>
		/// Returns false for null, for elements not attached to a panel, for disabled elements
		/// (including through a disabled ancestor), and for elements with display None on
		/// themselves or any ancestor.
		/// </summary>
		private static bool IsFocusable(VisualElement element)
		{
			if (element?.panel == null)
			{
				return false;
			}

			if (!element.enabledInHierarchy)
			{
				return false;
			}

			// A hidden parent hides its children, so the walk goes up to the root; resolvedStyle
			// also sees display set by stylesheets.
			for (var current = element; current != null; current = current.parent)
			{
				if (current.resolvedStyle.display == DisplayStyle.None)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Runs on a later scheduler tick so that display toggles made in the same frame have
		/// resolved first. Dialog state and focusability are checked again at run time, because
		/// either may change before the callback fires. A null target is ignored, so a null result
		/// from GetDefaultFocusTarget can be passed straight in.
		/// </summary>
		private void FocusDeferred(VisualElement target)
		{
			if (target == null)
			{
				return;
			}

			target.schedule.Execute(() =>
			{
				if (IsDialogOpen())
				{
					return;
				}

				if (IsFocusable(target))
				{
					target.Focus();
				}
			});
		}

		// While the confirm dialog is up, focus bookkeeping is skipped.
		private bool IsDialogOpen()
		{
			// A missing confirmation box counts as no dialog.
			return _confirmationBox != null && _confirmationBox.IsVisible;
		}

		// Restores a sensible focus target after the confirm dialog closes, unless something
		// already took focus.
		private void OnConfirmationClosed()
		{
			// Deferred so the dialog's hide has taken effect; it also yields while the progress
			// overlay is visible.
			_root?.schedule.Execute(() =>
			{
				if (IsDialogOpen() || _progress.IsVisible)
				{
					return;
				}

				// Keeps focus that a dialog callback, such as FocusLoadoutGrid, already placed on
				// a focusable element inside this root.
				if (_root.panel?.focusController?.focusedElement is VisualElement focused
					&& _root.Contains(focused) && IsFocusable(focused))
				{
					return;
				}

				var target = GetDefaultFocusTarget();
				if (target != null)
				{
					target.Focus();
				}
			});
		}

		/// <summary>
		/// Checks targets from the innermost overlay outward: settings close, create-lobby confirm,
		/// start game, first enabled roster button, leave lobby, close lobbies, host, then Play
		/// nav. Example: with the current lobby open and Start disabled, Start fails
		/// enabledInHierarchy and the first enabled roster button wins. Returns null when nothing
		/// qualifies.
		/// </summary>
		private VisualElement GetDefaultFocusTarget()
		{
			if (IsFocusable(_closeSettingsButton))
			{
				return _closeSettingsButton;
			}

			if (IsFocusable(_confirmCreateLobbyButton))
			{
				return _confirmCreateLobbyButton;
			}

			if (IsFocusable(_startGameButton))
			{
				return _startGameButton;
			}

			if (_currentLobbyScrollView != null && IsFocusable(_currentLobbyScrollView))
			{
				// Roster buttons are filtered only by enabledInHierarchy; First yields null when
				// none match, and the search then continues to Leave.
				var firstRosterButton = _currentLobbyScrollView.Query<Button>().Where(button => button.enabledInHierarchy).First();
				if (firstRosterButton != null)
				{
					return firstRosterButton;
				}
			}

			if (IsFocusable(_leaveCurrentLobbyButton))
			{
				return _leaveCurrentLobbyButton;
			}

			if (IsFocusable(_closeLobbiesButton))
			{
				return _closeLobbiesButton;
			}

			if (IsFocusable(_hostButton))
			{
				return _hostButton;
			}

			if (IsFocusable(_navPlayButton))
			{
				return _navPlayButton;
			}

			return null;
		}

		/// <summary>
		/// Does nothing while the dialog is up or when a focusable element already holds focus;
		/// otherwise the default target is focused on a later tick.
		/// </summary>
		public void EnsureFocus()
		{
			if (IsDialogOpen())
			{
				return;
			}

			if (IsFocusable(_root?.panel?.focusController?.focusedElement as VisualElement))
			{
				return;
			}

			FocusDeferred(GetDefaultFocusTarget());
		}

		/// <summary>
		/// Registered with TrickleDown, as OnDestroy's matching unregister shows, so it runs before
		/// any element handles the move.
		/// </summary>
		private void OnNavigationMove(NavigationMoveEvent evt)
		{
			// When nothing on screen holds focus, a D-pad/arrow press picks up the default element
			// instead of letting UI Toolkit search unpredictably from a null focus.
			if (IsFocusable(_root?.panel?.focusController?.focusedElement as VisualElement))
			{
				return;
			}

			var target = GetDefaultFocusTarget();
			if (target == null)
			{
				return;
			}

			target.Focus();
			// Consuming the event keeps the same press from also moving focus a step away from the
			// element just focused.
			evt.StopPropagation();
		}

		/// <summary>
		/// Every removal mirrors its registration; the NavigationMoveEvent handler has to be
		/// removed with the same TrickleDown phase. The refresh button shares
		/// OnLobbyListButtonClicked with the lobby-list button.
		/// </summary>
		private void OnDestroy()
		{
			Localization.OnLanguageChanged -= RefreshLocalizedText;

			if (_root != null)
			{
				_root.UnregisterCallback<NavigationMoveEvent>(OnNavigationMove, TrickleDown.TrickleDown);
			}

			if (_confirmationBox != null)
			{
				_confirmationBox.Closed -= OnConfirmationClosed;
			}

			if (_lobbyListButton != null)
			{
				_lobbyListButton.clicked -= OnLobbyListButtonClicked;
			}

			if (_hostButton != null)
			{
				_hostButton.clicked -= OnHostButtonClicked;
			}

			if (_confirmCreateLobbyButton != null)
			{
				_confirmCreateLobbyButton.clicked -= OnConfirmCreateLobbyClicked;
			}

			if (_closeLobbiesButton != null)
			{
				_closeLobbiesButton.clicked -= OnCloseLobbiesButtonClicked;
			}

			if (_refreshLobbiesButton != null)
			{
				_refreshLobbiesButton.clicked -= OnLobbyListButtonClicked;
			}

			if (_friendsButton != null)
			{
				_friendsButton.clicked -= OnFriendsButtonClicked;
			}

			if (_leaveCurrentLobbyButton != null)
			{
				_leaveCurrentLobbyButton.clicked -= OnLeaveCurrentLobbyClicked;
			}

			if (_startGameButton != null)
			{
				_startGameButton.clicked -= OnStartGameButtonClicked;
			}

			if (_exitButton != null)
			{
				_exitButton.clicked -= OnExitButtonClicked;
			}

			TeardownLoadout();

			if (_buyCoinsButton != null)
			{
				_buyCoinsButton.clicked -= OnBuyCoinsButtonClicked;
			}
		}

		/// <summary>
		/// Leaving Loadout with unsaved edits first shows a warning. Confirming calls ShowTab,
		/// which then cancels the edits; keeping them returns focus to the loadout grid and nothing
		/// changes. Going to Loadout itself, or any switch before the loadout is set up, proceeds
		/// at once.
		/// </summary>
		private void RequestTab(MenuTab tab)
		{
			if (tab != MenuTab.Loadout && _loadoutSetUp && HasLoadoutChanges())
			{
				_confirmationBox.Show(
					Localization.Get("loadout.discard.title"),
					Localization.Get("loadout.discard.text"),
					Services.Interfaces.ConfirmationSeverity.Warning,
					() => ShowTab(tab),
					FocusLoadoutGrid,
					confirmLabel: Localization.Get("loadout.discard.confirm"),
					cancelLabel: Localization.Get("loadout.discard.keep"));
				return;
			}

			ShowTab(tab);
		}

		/// <summary>
		/// Order: stop any music preview, move the menu camera (only Loadout and Shop have their
		/// own stations, every other tab uses Main), show exactly the chosen panel, mark its nav
		/// button, then run that tab's opener. Help has a panel but no nav button here.
		/// </summary>
		private void ShowTab(MenuTab tab)
		{
			if (_loadoutSetUp)
			{
				StopMusicPreview();
			}

			RequestStation(tab switch
			{
				MenuTab.Loadout => MenuStation.Loadout,
				MenuTab.Shop => MenuStation.Shop,
				_ => MenuStation.Main
			});
			_playPanel.style.display = tab == MenuTab.Play ? DisplayStyle.Flex : DisplayStyle.None;
			_loadoutPanel.style.display = tab == MenuTab.Loadout ? DisplayStyle.Flex : DisplayStyle.None;
			_shopPanel.style.display = tab == MenuTab.Shop ? DisplayStyle.Flex : DisplayStyle.None;
			_statsPanel.style.display = tab == MenuTab.Stats ? DisplayStyle.Flex : DisplayStyle.None;
			_replaysPanel.style.display = tab == MenuTab.Replays ? DisplayStyle.Flex : DisplayStyle.None;
			_helpPanel.style.display = tab == MenuTab.Help ? DisplayStyle.Flex : DisplayStyle.None;
			SetActiveNav(_navPlayButton, tab == MenuTab.Play);
			SetActiveNav(_navLoadoutButton, tab == MenuTab.Loadout);
			SetActiveNav(_navShopButton, tab == MenuTab.Shop);
			SetActiveNav(_navStatsButton, tab == MenuTab.Stats);
			SetActiveNav(_navReplaysButton, tab == MenuTab.Replays);

			if (tab == MenuTab.Loadout)
			{
				OpenLoadoutGroup(LoadoutGroup.Character, true);
			}
			else if (_loadoutSetUp && HasLoadoutChanges())
			{
				// Unsaved edits never leak into the next visit to the tab.
				CancelLoadout();
			}

			if (tab == MenuTab.Shop)
			{
				OpenShop();
			}

			if (tab == MenuTab.Stats)
			{
				OpenStats();
			}

			if (tab == MenuTab.Replays)
			{
				OpenReplays();
			}

			if (tab == MenuTab.Help)
			{
				OpenHelp();
			}
		}

		/// <summary>
		/// Stale cards are removed before the request so the loading hint is the only content until
		/// a reply arrives.
		/// </summary>
		private void OpenShop()
		{
			_shopItems.Clear();
			_shopGrid.Clear();
			_shopHintLabel.style.display = DisplayStyle.Flex;
			_shopHintLabel.text = Localization.Get("ui.loading");
			onShopRequested?.Invoke();
		}

		/// <summary>
		/// A null offer clears the items and leaves the balance as it was, so the grid shows the
		/// empty hint. SetCurrency runs before the rebuild, which reads _balance when marking cards
		/// unaffordable.
		/// </summary>
		public void SetShopOffer(ShopOfferDto offer)
		{
			_shopItems.Clear();
			if (offer?.Items != null)
			{
				_shopItems.AddRange(offer.Items);
			}
			if (offer != null)
			{
				SetCurrency(offer.Balance);
			}
			RebuildShopGrid();
		}

		/// <summary>
		/// A status or error text replaces the grid; the shop nav button takes focus because no
		/// cards remain.
		/// </summary>
		public void ShowShopMessage(string message)
		{
			_shopItems.Clear();
			_shopGrid.Clear();
			_shopHintLabel.style.display = DisplayStyle.Flex;
			_shopHintLabel.text = message;
			FocusDeferred(_navShopButton);
		}

		private void OnBuyCoinsButtonClicked()
		{
			onBuyCoinsClicked?.Invoke();
		}

		public void SetBuyCoinsEnabled(bool value)
		{
			_buyCoinsButton?.SetEnabled(value);
		}

		// Right from the shop sidebar: first visible, focusable card in the grid.
		public void FocusShopGrid()
		{
			// Owned cards are disabled and fail IsFocusable, so the first card not yet owned gets
			// focus, with the shop nav button as fallback.
			var card = _shopGrid?.Children().FirstOrDefault(IsFocusable);
			FocusDeferred(card ?? _navShopButton);
		}

		/// <summary>
		/// Example: items [owned A, B priced 500, C] with a balance of 300 gives A the owned class
		/// and disables it, gives B the unaffordable class, and sends focus to B, the first card
		/// not owned. If every card is owned, focus goes to the shop nav button.
		/// </summary>
		private void RebuildShopGrid()
		{
			_shopGrid.Clear();

			if (_shopItems.Count == 0)
			{
				_shopHintLabel.style.display = DisplayStyle.Flex;
				_shopHintLabel.text = Localization.Get("shop.empty");
				FocusDeferred(_navShopButton);
				return;
			}

			_shopHintLabel.style.display = DisplayStyle.None;

			Button firstForSale = null;
			foreach (var entry in _shopItems)
			{
				// The foreach variable is fresh for each iteration, so each card's click reports
				// its own entry.
				var card = new Button(() => onPurchaseClicked?.Invoke(entry));
				card.AddToClassList("shop-card");

				if (entry.IsMusic)
				{
					BuildShopMusicCard(card, entry);
				}
				else
				{
					BuildShopSkinCard(card, entry);
				}

				if (entry.Owned)
				{
					// Disabling the card keeps it inert while the owned class dims it.
					card.AddToClassList("shop-card--owned");
					card.SetEnabled(false);
				}
				else
				{
					if (entry.Price > _balance)
					{
						card.AddToClassList("shop-card--unaffordable");
					}

					// ??= keeps only the first card not owned, whether or not it is affordable.
					firstForSale ??= card;
				}

				_shopGrid.Add(card);
			}

			FocusDeferred(firstForSale ?? _navShopButton);
		}

		private void BuildShopSkinCard(Button card, ShopEntryDto entry)
		{
			// Collection-stage camera still as the preview; a plain text tile stands in
			// when no still could be produced.
			var still = GetShopStill(entry.SkinName);
			// Unity's bool conversion is false for a null or destroyed RenderTexture, which
			// selects the text tile.
			if (still)
			{
				card.style.backgroundImage =
					new StyleBackground(Background.FromRenderTexture(still));
			}
			else
			{
				var preview = new Label(SkinDisplayName(entry.SkinName));
				preview.AddToClassList("shop-card__preview-label");
				card.Add(preview);
			}

			var nameLabel = new Label(SkinDisplayName(entry.SkinName));
			nameLabel.AddToClassList("shop-card__name");
			var status = new Label(entry.Owned
				? Localization.Get("shop.owned")
				: entry.Price.ToString());
			status.AddToClassList("shop-card__price");
			card.Add(nameLabel);
			card.Add(status);

			// Category badges and the rarity class are both looked up from the skin name.
			AddShopCategoryBadges(card, entry.SkinName);
			card.AddToClassList(RarityClass(entry.SkinName));
		}

		private void BuildShopMusicCard(Button card, ShopEntryDto entry)
		{
			// Music entries carry the track key in SkinName. Find may return nothing, and every
			// later use of the track tests it for that first.
			var track = MusicLibrary.Find(entry.SkinName);
			card.AddToClassList("shop-card--music");

			if (track && track.Cover)
			{
				card.style.backgroundImage = new StyleBackground(track.Cover);
			}
			else
			{
				// No cover: a row of bars with the BPM below stands in, so a track
				// without art still reads as music.
				var art = new VisualElement { pickingMode = PickingMode.Ignore };
				art.AddToClassList("shop-card__music-art");
				var bars = new VisualElement { pickingMode = PickingMode.Ignore };
				bars.AddToClassList("music-card__bars");

				// Each value in MusicBarRest sets one bar's height as a percentage.
				foreach (var rest in MusicBarRest)
				{
					var bar = new VisualElement { pickingMode = PickingMode.Ignore };
					bar.AddToClassList("music-card__bar");
					bar.style.height = Length.Percent(rest);
					bars.Add(bar);
				}

				art.Add(bars);
				if (track && track.HasBeat)
				{
					// The tempo is rounded to a whole number, so 127.6 shows as "128 BPM".
					var bpm = new Label($"{Mathf.RoundToInt(track.Bpm)} BPM")
						{ pickingMode = PickingMode.Ignore };
					bpm.AddToClassList("music-card__bpm");
					art.Add(bpm);
				}

				card.Add(art);
			}

			// Without a track, the raw key stands in for the title.
			var nameLabel = new Label(track ? track.Title : entry.SkinName);
			nameLabel.AddToClassList("shop-card__name");
			var status = new Label(entry.Owned
				? Localization.Get("shop.owned")
				: $"{entry.Price}");
			status.AddToClassList("shop-card__price");
			card.Add(nameLabel);
			card.Add(status);

			var badges = new VisualElement { pickingMode = PickingMode.Ignore };
			badges.AddToClassList("shop-card__badges");
			var categoryBadge = new Label(Localization.Get("loadout.group.music"))
				{ pickingMode = PickingMode.Ignore };
			categoryBadge.AddToClassList("shop-card__badge");
			badges.Add(categoryBadge);
			card.Add(badges);

			// A missing track gives the "rarity--common" class.
			var rarity = track ? track.Rarity : SkinRarity.Common;
			card.AddToClassList("rarity--" + rarity.ToString().ToLowerInvariant());

			// Cards without a track get no entry in _musicCardTracks and no preview button.
			if (!track)
			{
				return;
			}

			// The indexer overwrites, so rebuilding the grid with the same card never throws.
			_musicCardTracks[card] = track;
			if (!entry.Owned)
			{
				AddShopPreviewButton(card, track);
			}
		}

		/// <summary>
		/// Entries with a blank Name are dropped, and a blank DisplayName falls back to Name. A
		/// null or fully filtered list uses FallbackMaps. The selection is kept by name: if "X" was
		/// at index 2 and now sits at index 0, _mapIndex becomes 0; if it is gone, the index resets
		/// to 0.
		/// </summary>
		public void SetMapList(IEnumerable<MapInfoDto> maps)
		{
			var loaded = maps == null
				? new List<(string, string)>()
				: maps
					.Where(m => !string.IsNullOrWhiteSpace(m.Name))
					.Select(m => (m.Name, string.IsNullOrWhiteSpace(m.DisplayName) ? m.Name : m.DisplayName))
					.ToList();

			// Guards against an index left past the end of the previous array.
			var previousName = _maps.Length > 0 && _mapIndex < _maps.Length ? _maps[_mapIndex].Item1 : null;
			_maps = loaded.Count > 0 ? loaded.ToArray() : FallbackMaps;
			var retained = Array.FindIndex(_maps, m => m.Item1 == previousName);
			_mapIndex = retained >= 0 ? retained : 0;
			// Labels are refreshed only once the create-lobby view exists.
			if (_mapValueLabel != null)
			{
				RefreshCreateLobbyLabels();
			}
		}

		private static void SetActiveNav(Button button, bool active)
		{
			if (active)
			{
				button.AddToClassList("menu-nav__item--active");
			}
			else
			{
				button.RemoveFromClassList("menu-nav__item--active");
			}
		}

		private void OnBackButtonClicked()
		{
			onBackClicked?.Invoke();
		}

		/// <summary>
		/// Confirming raises onExitClicked; cancelling queues focus for the Host button.
		/// </summary>
		private void OnExitButtonClicked()
		{
			_confirmationBox.Show(
				"Exit Game?",
				"Are you sure you want to exit?",
				Services.Interfaces.ConfirmationSeverity.Warning,
				() => onExitClicked?.Invoke(),
				() => FocusDeferred(_hostButton),
				confirmLabel: "Exit",
				cancelLabel: "Cancel");
		}

		private void OnStartGameButtonClicked()
		{
			onStartGameClicked?.Invoke();
		}

		private void OnLeaveCurrentLobbyClicked()
		{
			// After the event, focus is queued for Host and checked for focusability when the
			// callback runs.
			onLeaveCurrentLobbyClicked?.Invoke();
			FocusDeferred(_hostButton);
		}

		private void OnCloseLobbiesButtonClicked()
		{
			onCloseLobbies?.Invoke();
		}

		private void OnLobbyListButtonClicked()
		{
			onLobbiesClicked?.Invoke();
		}

		private void OnHostButtonClicked()
		{
			OpenCreateLobby(false);
		}
		/// <summary>
		/// Copies each key and value pair of the reply into _lobbyData; a null reply or a null
		/// Lobbies collection leaves the list empty.
		/// </summary>
		public void SetLobbyList(LobbyListDto lobbyData)
		{
			_lobbyData.Clear();
			if (lobbyData != null && lobbyData.Lobbies != null)
			{
				lobbyData.Lobbies.ToList().ForEach(n => _lobbyData.Add((n.Key, n.Value)));
			}

			// Focus inside the list is lost by the rebuild, so it then moves to the first row;
			// otherwise an element that still holds focus keeps it.
			var focusWasInList = FocusIsInside(_lobbiesScrollView);

			RebuildLobbyRows();

			if (!focusWasInList && IsFocusable(_root?.panel?.focusController?.focusedElement as VisualElement))
			{
				return;
			}

			if (_lobbyRowButtons.Count > 0)
			{
				FocusDeferred(_lobbyRowButtons[0]);
			}
			else
			{
				// With no rows, focus falls back to the default target, for example the close or
				// refresh controls.
				EnsureFocus();
			}
		}
	}
}
