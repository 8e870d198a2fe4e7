/*
 * Declares the state that ScreenManager keeps across its screens. Public UnityEvents carry
 * requests from the menus, such as matchmaking, hosting, team and slot changes, lobby settings,
 * replays and stats, to whatever listens. Static read-only tables fix the help shapes, loadout
 * categories, preview sizes and duration choices. Private lists and dictionaries hold the working
 * data for the loadout, music, lobby and shop views.
 */
using System;
using System.Collections.Generic;
using Elbevo.Core.ECS.Types;
using Elbevo.Game;
using Elbevo.Services;
using Elbevo.Services.Models.GameApi;
using Elbevo.UI.Preview;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    public partial class ScreenManager : MonoBehaviour
    {
        public UnityEvent onTutorialRequested = new();
        /// <summary>
        /// Seven build shapes, held as one static array that every ScreenManager instance shares.
        /// </summary>
        private static readonly BoxBuildType[] s_helpShapes =
        {
            BoxBuildType.Ramp,
            BoxBuildType.Wall,
            BoxBuildType.Corner,
            BoxBuildType.InnerCorner,
            BoxBuildType.OutCorner,
            BoxBuildType.TinyCorner,
            BoxBuildType.Stair1,
        };

        /// <summary>
        /// Each entry ties a loadout slot to its group and to a dotted text key. The first four
        /// slots belong to Character and the last two to Base, so the entries for each group are
        /// contiguous.
        /// </summary>
        private static readonly (LoadoutSlot Slot, LoadoutGroup Group, string Key)[] LoadoutCategories =
        {
            (LoadoutSlot.Helmet,   LoadoutGroup.Character, "loadout.category.helmet"),
            (LoadoutSlot.Face,     LoadoutGroup.Character, "loadout.category.face"),
            (LoadoutSlot.Body,     LoadoutGroup.Character, "loadout.category.body"),
            (LoadoutSlot.Legs,     LoadoutGroup.Character, "loadout.category.legs"),
            (LoadoutSlot.Platform, LoadoutGroup.Base,      "loadout.category.platform"),
            (LoadoutSlot.House,    LoadoutGroup.Base,      "loadout.category.house"),
        };

        private static readonly Vector2Int LoadoutPreviewSize = new(132, 104);
        private static readonly float[] MusicBarRest = { 45f, 75f, 60f, 35f };

        /// <summary>
        /// Holds one map whose internal name and display name are both "Limbo".
        /// </summary>
        private static readonly (string, string)[] FallbackMaps =
        {
            ("Limbo", "Limbo"),
        };

        private readonly List<InputHintRow> _helpHintRows = new();
        private readonly List<string> _availableSkins = new();
        private readonly Dictionary<LoadoutSlot, string> _draftSkin = new();
        /// <summary>
        /// Starts with one slot per group, each the first slot of that group in LoadoutCategories:
        /// Helmet for Character and Platform for Base.
        /// </summary>
        private readonly Dictionary<LoadoutGroup, LoadoutSlot> _lastCategory = new()
        {
            { LoadoutGroup.Character, LoadoutSlot.Helmet },
            { LoadoutGroup.Base, LoadoutSlot.Platform },
        };
        /// <summary>
        /// Pairs each chip button with the slot it stands for, so a chip can be traced back to its
        /// slot.
        /// </summary>
        private readonly List<(LoadoutSlot Slot, Button Chip)> _loadoutChips = new();
        private readonly List<Button> _loadoutCards = new();
        private readonly Dictionary<string, RenderTexture> _previewStills = new();
        private readonly List<SkinPreviewRig> _pendingStillRigs = new();
        /// <summary>
        /// Starts on Helmet, which matches the Character entry in _lastCategory.
        /// </summary>
        private LoadoutSlot _loadoutOpenSlot = LoadoutSlot.Helmet;
        private readonly List<Button> _loadoutColorButtons = new();
        private Color[] _loadoutPreviewColors = Array.Empty<Color>();
        private readonly List<Button> _musicCards = new();
        /// <summary>
        /// Maps a music card button to its track, so a clicked card can be looked up without a
        /// separate index.
        /// </summary>
        private readonly Dictionary<Button, MusicTrack> _musicCardTracks = new();
        private readonly List<Button> _lobbyMusicCards = new();
        public UnityEvent<MatchmakingMode> onMatchmakingClicked = new();
        public UnityEvent onCancelMatchmakingClicked = new();
        public UnityEvent<CreateLobbyDataDto> onLocalHostClicked = new();
        public UnityEvent<string> onReplayWatchRequested = new();
        public UnityEvent onStatsRequested = new();
        /// <summary>
        /// Pairs of internal map name and display name. Until something reassigns it, this field
        /// refers to the static FallbackMaps array itself.
        /// </summary>
        private (string mapName, string displayName)[] _maps = FallbackMaps;
        private readonly List<SkinPreviewRig> _lobbyPreviews = new();
        private readonly List<LobbySlotDto> _lobbySlots = new();
        private LobbySettingsDto _lobbySettings = new();
        private bool _supportsOpenSlots = true;
        /// <summary>
        /// Team selection starts at 1, not 0.
        /// </summary>
        private byte _selectedTeam = 1;
        [SerializeField]
        public UnityEvent<byte> onTeamChanged = new();
        [SerializeField]
        public UnityEvent<int, LobbySlotType, byte> onSlotChanged = new();
        [SerializeField]
        public UnityEvent<LobbySettingsDto> onLobbySettingsChanged = new();
        private readonly List<ShopEntryDto> _shopItems = new();

        public UnityEvent<int> onLoadoutColorPreview = new();

        /// <summary>
        /// Each lobby is stored with a Guid in the first position of its tuple.
        /// </summary>
        private readonly List<(Guid, LobbyDto lobby)> _lobbyData = new();
        private readonly List<Button> _lobbyRowButtons = new();
        private readonly List<PlayerDto> _currentLobbyPlayers = new();

        private static readonly Vector2Int ShopPreviewSize = new(160, 200);
        private static readonly Vector2Int LobbyPreviewSize = new(144, 180);
        private static readonly int[] OnlineMatchDurationOptions = { 5, 10, 15 };
        /// <summary>
        /// Offers the same three durations as online matches plus
        /// LobbySettingsDto.UnlimitedDuration, so local matches have one extra choice.
        /// </summary>
        private static readonly int[] LocalMatchDurationOptions = { 5, 10, 15, LobbySettingsDto.UnlimitedDuration };
    }
}
