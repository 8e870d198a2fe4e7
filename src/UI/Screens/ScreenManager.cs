/*
 * Builds and runs the help surface of the main menu, and declares the state shared across the
 * other regions of ScreenManager. QueryHelpElements resolves the help elements from _root once and
 * wires the tab buttons. Each tab calls ShowHelpView, which records the view, marks the active
 * tab, empties the help scroll view and fills it again through one of four builder methods.
 * UpdateHelpShortcuts has to be polled every frame: it refreshes the live input-hint rows and
 * cycles the views on Q/E or the gamepad shoulder buttons. The remaining regions only declare
 * fields: UI Toolkit references, services filled by Reflex injection, serialized prefabs, scene
 * references and the UnityEvents the menu exposes.
 */
using System;
using System.Linq;
using Reflex.Attributes;
using Reflex.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.UIElements;
using Elbevo.Core.ECS.Types;
using Elbevo.Game;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.UI.MenuCamera;
using Elbevo.UI.Preview;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Drives the "MainScreenVisualTree" — the whole main menu of Elbevo.
    ///
    /// - Waits on the splash until the player hits a button, then shows the main menu.
    /// - Main menu: profile + balance (top right), buttons on the left, big "SPIELEN" right.
    /// - "SPIELEN" shows the play options inside the lobby surface: "Schnelles Spiel" (quick play),
    ///   "Ranked" and "Erstelle eine Lobby".
    /// - "Lobbies": used to create a new lobby or join an existing one.
    /// - "Hilfe": tutorial entry, build guide, rules and controls.
    /// </summary>
    public partial class ScreenManager : MonoBehaviour
    {
        #region Help tab

        // The help surface: tutorial entry, build guide, rules and control overview.

        private const string RewardIconSetPath = "UI/RewardIconSet";
        /// <summary>
        /// Its inline display style decides whether help counts as visible. RefreshHelpTexts and
        /// UpdateHelpShortcuts treat DisplayStyle.None as hidden, and they also skip their work
        /// while this is still null.
        /// </summary>
        private VisualElement _helpPanel;
        private Button _navHelpButton;
        private Button _helpTabTutorial;
        private Button _helpTabBuild;
        private Button _helpTabRules;
        private Button _helpTabControls;
        /// <summary>
        /// The prev/next key labels get their keyboard or gamepad glyph each time OpenHelp runs,
        /// not when they are queried.
        /// </summary>
        private Label _helpTabPrevKey;
        private Label _helpTabNextKey;
        private ScrollView _helpContent;
        /// <summary>
        /// The help view currently shown. It is the base index for Q/E cycling and the view
        /// RefreshHelpTexts rebuilds after a language change. It holds the enum's default value
        /// until ShowHelpView first assigns it.
        /// </summary>
        private HelpView _helpView;
        /// <summary>
        /// The weapon set picked on the build page. ShowHelpView never resets it, so leaving the
        /// build page and coming back keeps the last choice.
        /// </summary>
        private WeaponSetId _helpWeaponSet;
        /// <summary>
        /// Loaded from Resources the first time the build page is built, then cached. If the load
        /// returns null, the ??= tries again on the next build, and the reward rows show no icon
        /// until then.
        /// </summary>
        private RewardIconSet _helpRewardIcons;

        /// <summary>Whether the tutorial can be started (else the start is disabled).</summary>
        public bool TutorialAvailable { get; set; }

        /// <summary>
        /// Requires _root to be assigned. The other help methods dereference these fields without
        /// null checks, except for _helpPanel. Each call adds another set of click handlers, so run
        /// it once per root.
        /// </summary>
        private void QueryHelpElements()
        {
            _helpPanel = _root.Q<VisualElement>("helpPanel");
            _navHelpButton = _root.Q<Button>("navHelpButton");
            _helpTabTutorial = _root.Q<Button>("helpTabTutorial");
            _helpTabBuild = _root.Q<Button>("helpTabBuild");
            _helpTabRules = _root.Q<Button>("helpTabRules");
            _helpTabControls = _root.Q<Button>("helpTabControls");
            _helpTabPrevKey = _root.Q<Label>("helpTabPrevKey");
            _helpTabNextKey = _root.Q<Label>("helpTabNextKey");
            _helpContent = _root.Q<ScrollView>("helpContent");

            // The nav button goes through RequestTab to switch the whole menu tab. The four tab
            // buttons below only switch views inside the help panel.
            _navHelpButton.clicked += () => RequestTab(MenuTab.Help);
            _helpTabTutorial.clicked += () => ShowHelpView(HelpView.Tutorial);
            _helpTabBuild.clicked += () => ShowHelpView(HelpView.Build);
            _helpTabRules.clicked += () => ShowHelpView(HelpView.Rules);
            _helpTabControls.clicked += () => ShowHelpView(HelpView.Controls);
        }

        /// <summary>
        /// Only the fixed labels are set here. Page content is localized while it is built, so a
        /// visible help panel is rebuilt for the current view to pick up the new language. A hidden
        /// panel waits until it is next shown.
        /// </summary>
        private void RefreshHelpTexts()
        {
            _navHelpButton.text = Localization.Get("help.nav");
            _helpTabTutorial.text = Localization.Get("help.tab.tutorial");
            _helpTabBuild.text = Localization.Get("help.tab.build");
            _helpTabRules.text = Localization.Get("help.tab.rules");
            _helpTabControls.text = Localization.Get("help.tab.controls");
            if (_helpPanel != null && _helpPanel.style.display.value != DisplayStyle.None)
                ShowHelpView(_helpView);
        }

        /// <summary>
        /// Picks each glyph through InputPrompts.Pick, given a keyboard and a gamepad variant. It
        /// then always opens on the tutorial page, so reopening help does not remember the last
        /// view.
        /// </summary>
        private void OpenHelp()
        {
            ApplyKeyIcon(_helpTabPrevKey, InputPrompts.Pick("key_q", "pad_lb"));
            ApplyKeyIcon(_helpTabNextKey, InputPrompts.Pick("key_e", "pad_rb"));
            ShowHelpView(HelpView.Tutorial);
        }

        /// <summary>
        /// Stores the view before building, so the builders and the shortcut cycling both see the
        /// new value. The whole page is rebuilt on every call, including a call for the view
        /// already shown.
        /// </summary>
        private void ShowHelpView(HelpView view)
        {
            _helpView = view;
            SetClass(_helpTabTutorial, "loadout-group--active", view == HelpView.Tutorial);
            SetClass(_helpTabBuild, "loadout-group--active", view == HelpView.Build);
            SetClass(_helpTabRules, "loadout-group--active", view == HelpView.Rules);
            SetClass(_helpTabControls, "loadout-group--active", view == HelpView.Controls);

            // _helpHintRows is cleared together with the content, so hint rows whose elements were
            // just removed are no longer refreshed. The builder then registers only the rows of
            // the new page.
            _helpContent.Clear();
            _helpHintRows.Clear();
            switch (view)
            {
                case HelpView.Tutorial: BuildHelpTutorial(); break;
                case HelpView.Build: BuildHelpBuild(); break;
                case HelpView.Rules: BuildHelpRules(); break;
                case HelpView.Controls: BuildHelpControls(); break;
            }
            // New content starts at the top instead of keeping the previous page's scroll
            // position.
            _helpContent.scrollOffset = Vector2.zero;
        }

        /// <summary>
        /// Uses wasPressedThisFrame, so a press is only caught if this runs in the frame it
        /// happens. It does nothing while help is hidden or a dialog is open, so Q/E cannot flip
        /// pages behind a dialog. Hint rows are refreshed before input is read, so the glyphs
        /// follow the last-used device even on frames without a page change.
        /// </summary>
        private void UpdateHelpShortcuts()
        {
            if (_helpPanel == null || _helpPanel.style.display.value == DisplayStyle.None || IsDialogOpen())
                return;

            foreach (var hints in _helpHintRows)
                hints.Refresh();

            var pad = Gamepad.current;
            var keyboard = Keyboard.current;
            // Keyboard and gamepad each count when present; a missing device is skipped rather
            // than dereferenced.
            bool prev = (pad != null && pad.leftShoulder.wasPressedThisFrame)
                || (keyboard != null && keyboard.qKey.wasPressedThisFrame);
            bool next = (pad != null && pad.rightShoulder.wasPressedThisFrame)
                || (keyboard != null && keyboard.eKey.wasPressedThisFrame);
            if (!prev && !next)
                return;
            // Adding count - 1 steps backwards while keeping the sum non-negative before the
            // modulo. With four values, index 0 and prev gives (0 + 3) % 4 = 3, the last view, and
            // index 3 and next gives (3 + 1) % 4 = 0. If both prev and next are pressed in the
            // same frame, prev wins. The arithmetic expects the enum values to run contiguously
            // from 0.
            int count = Enum.GetValues(typeof(HelpView)).Length;
            ShowHelpView((HelpView)(((int)_helpView + (prev ? count - 1 : 1)) % count));
        }

        /// <summary>
        /// The start button is always added and only disabled when TutorialAvailable is false. The
        /// ?. makes the click a no-op when nothing subscribes to onTutorialRequested.
        /// TutorialAvailable is read at build time, so a change takes effect on the next rebuild.
        /// </summary>
        private void BuildHelpTutorial()
        {
            AddHelpTitle(Localization.Get("help.tutorial.title"));
            AddHelpText(Localization.Get("help.tutorial.text"));

            var start = new Button(() => onTutorialRequested?.Invoke()) { text = Localization.Get("help.tutorial.start") };
            start.AddToClassList("help-button");
            start.SetEnabled(TutorialAvailable);
            _helpContent.Add(start);

            // The dimmed note is added only in the unavailable case and sits below the disabled
            // button.
            if (!TutorialAvailable)
                AddHelpText(Localization.Get("help.tutorial.soon")).AddToClassList("help-text--dim");
        }

        /// <summary>
        /// Lays out three input-hint rows, then one tab per entry of WeaponSets.All, then one
        /// reward row per shape for the selected set. Clicking a tab stores its id and rebuilds the
        /// whole build page, which also moves the active class to that tab.
        /// </summary>
        private void BuildHelpBuild()
        {
            AddHelpText(Localization.Get("help.build.intro"));
            AddHelpHint("Carry", Localization.Get("help.build.step.carry"));
            AddHelpHint("SwitchTask", Localization.Get("help.build.step.order"));
            AddHelpHint("Destroy", Localization.Get("help.build.step.destroy"));

            var sets = new VisualElement();
            sets.AddToClassList("help-sets");
            foreach (var ws in Elbevo.Core.ECS.Types.WeaponSets.All)
            {
                // The lambda captures this per-iteration copy, so each tab selects its own set id.
                var id = ws.Id;
                var tab = new Button(() => { _helpWeaponSet = id; ShowHelpView(HelpView.Build); })
                {
                    text = WeaponSetLabel(ws),
                };
                tab.AddToClassList("loadout-group");
                SetClass(tab, "loadout-group--active", id == _helpWeaponSet);
                sets.Add(tab);
            }
            _helpContent.Add(sets);

            // Resolves _helpWeaponSet, including its default value before any tab has been
            // clicked.
            var set = Elbevo.Core.ECS.Types.WeaponSets.GetOrStandard(_helpWeaponSet);
            _helpRewardIcons ??= Resources.Load<RewardIconSet>(RewardIconSetPath);
            // Each shape's label key comes from its lowercased enum name; a shape named Square
            // would read help.shape.square. Icon and name both come from the reward the selected
            // set maps that shape to.
            foreach (var shape in s_helpShapes)
            {
                var reward = set.GetReward(shape);
                var row = new VisualElement();
                row.AddToClassList("help-reward");
                var shapeLabel = new Label(Localization.Get("help.shape." + shape.ToString().ToLowerInvariant()));
                shapeLabel.AddToClassList("help-reward__shape");
                var icon = new VisualElement();
                icon.AddToClassList("help-reward__icon");
                // Uses the UnityEngine.Object bool conversion. Without an icon set, or when
                // Resolve yields no sprite, the icon element stays without a background.
                var sprite = _helpRewardIcons ? _helpRewardIcons.Resolve(reward) : null;
                if (sprite) icon.style.backgroundImage = new StyleBackground(sprite);
                var nameLabel = new Label(IngameHud.GetRewardDisplayName(reward));
                nameLabel.AddToClassList("help-reward__name");
                row.Add(shapeLabel);
                row.Add(icon);
                row.Add(nameLabel);
                _helpContent.Add(row);
            }
        }

        /// <summary>
        /// Each body text is a format string whose placeholders are filled in argument order. The
        /// respawn text gets 5, World.Respawns and 3 as {0}, {1} and {2}; the grace text gets 75
        /// and 25. Changing the argument order changes which number lands in which placeholder.
        /// </summary>
        private void BuildHelpRules()
        {
            AddHelpSection("help.rules.goal.title", Localization.Get("help.rules.goal.text"));
            AddHelpSection("help.rules.respawn.title",
                string.Format(Localization.Get("help.rules.respawn.text"),
                    Mathf.RoundToInt(5f), Elbevo.Core.ECS.Entities.World.Respawns,
                    Mathf.RoundToInt(3f)));
            AddHelpSection("help.rules.grace.title", string.Format(Localization.Get("help.rules.grace.text"),
                Mathf.RoundToInt(75f),
                25));
            AddHelpSection("help.rules.squad.title", Localization.Get("help.rules.squad.text"));
            AddHelpSection("help.rules.towers.title", Localization.Get("help.rules.towers.text"));
            AddHelpSection("help.rules.tank.title", Localization.Get("help.rules.tank.text"));
        }

        /// <summary>
        /// One hint row per input action name. Each row is registered through AddHelpHint, so
        /// UpdateHelpShortcuts keeps its glyph refreshed while this page is shown.
        /// </summary>
        private void BuildHelpControls()
        {
            AddHelpHint("Move", Localization.Get("help.controls.move"));
            AddHelpHint("Look", Localization.Get("help.controls.look"));
            AddHelpHint("Attack", Localization.Get("help.controls.attack"));
            AddHelpHint("Jump", Localization.Get("help.controls.jump"));
            AddHelpHint("Carry", Localization.Get("help.controls.carry"));
            AddHelpHint("Destroy", Localization.Get("help.controls.destroy"));
            AddHelpHint("Action", Localization.Get("help.controls.action"));
            AddHelpHint("SwitchTask", Localization.Get("help.controls.switchtask"));
            AddHelpHint("SwitchHellmet", Localization.Get("help.controls.switchhellmet"));
            AddHelpHint("RotateCamLeft", Localization.Get("help.controls.rotateleft"));
            AddHelpHint("RotateCamRight", Localization.Get("help.controls.rotateright"));
            AddHelpHint("Menu", Localization.Get("help.controls.menu"));
        }

        /// <summary>
        /// Titles, texts and hint rows are appended to _helpContent in call order, and that order
        /// is the on-screen order.
        /// </summary>
        private void AddHelpTitle(string text)
        {
            var label = new Label(text);
            label.AddToClassList("help-title");
            _helpContent.Add(label);
        }

        /// <summary>
        /// Returns the label so a caller can add a modifier class, as the tutorial page does with
        /// help-text--dim.
        /// </summary>
        private Label AddHelpText(string text)
        {
            var label = new Label(text);
            label.AddToClassList("help-text");
            _helpContent.Add(label);
            return label;
        }

        /// <summary>
        /// The title is given as a key and localized here. The body arrives already resolved
        /// because callers such as BuildHelpRules format it first.
        /// </summary>
        private void AddHelpSection(string titleKey, string text)
        {
            var title = new Label(Localization.Get(titleKey));
            title.AddToClassList("help-section__title");
            _helpContent.Add(title);
            AddHelpText(text);
        }

        /// <summary>
        /// The row is attached to the content before InputHintRow fills it. Its InputHintRow is
        /// kept in _helpHintRows, so it is refreshed every frame until the next ShowHelpView drops
        /// it.
        /// </summary>
        private void AddHelpHint(string action, string text)
        {
            var row = new VisualElement();
            row.AddToClassList("help-hint");
            _helpContent.Add(row);
            var hints = new InputHintRow(row);
            hints.Set(new[] { new InputHintRow.Hint(action, text) });
            _helpHintRows.Add(hints);
        }

        /// <summary>
        /// The key comes from the lowercased id name; an id named Heavy would read weaponset.heavy.
        /// The set's own DisplayName is used when the localization has no such key.
        /// </summary>
        private static string WeaponSetLabel(Elbevo.Core.ECS.Types.WeaponSet set)
        {
            string key = "weaponset." + set.Id.ToString().ToLowerInvariant();
            return Localization.Has(key) ? Localization.Get(key) : set.DisplayName;
        }

        #endregion

        #region Loadout / Loadout glance strip

        private const float PartPreviewHeight = 1.55f;
        private const float PartPreviewWidth = 2.1f;
        private const float PartPreviewFill = 0.86f;
        private const float PartPreviewMaxDepth = 3.8f;
        private const int StillSlots = 64;

        /// <summary>
        /// Filled by Reflex field injection, so it stays null until the container injects this
        /// component.
        /// </summary>
        [Inject]
        private ISkinProvider _skinProvider;

        private int _stillSerial;

        #endregion

        #region Loadout surface (Ausrüstung)

        private LoadoutGroup _loadoutGroup;
        private bool _loadoutSetUp;
        private Button _loadoutGroupCharacterButton;
        private Button _loadoutGroupBaseButton;
        private Label _loadoutGroupPrevKey;
        private Label _loadoutGroupNextKey;
        private VisualElement _loadoutCategoryBar;
        private Label _loadoutDetailName;
        private Label _loadoutDetailRarity;
        private VisualElement _loadoutItemsGrid;
        private Label _loadoutDraftHint;
        private Button _loadoutSaveButton;
        private Button _loadoutCancelButton;

        // Loadout tile background colors, persisted locally.
        private const string PreviewColorPrefsKey = "loadout.previewColor";
        private VisualElement _loadoutColorBar;
        private VisualElement _loadoutColorSwatches;
        private Label _loadoutColorLabel;
        private Label _loadoutColorKey;
        private int _loadoutPreviewColorIndex;

        #endregion

        #region Lobby music

        private Button _loadoutGroupMusicButton;
        private IVisualElementScheduledItem _musicBarsAnimation;
        private VisualElement _lobbyMusicGrid;
        private Label _lobbyMusicHint;
        private string _lobbyMapName;
        private string _lobbyDefaultTrackMap;
        private MusicTrack _lobbyDefaultTrack;

        #endregion

        #region Lobby surface layout (Spielen) + matchmaking choice browser

        private Button _lobbyTabPlayers;
        private Button _lobbyTabRules;
        private Button _lobbyTabMusic;
        private Label _lobbyTabPrevKey;
        private Label _lobbyTabNextKey;
        private VisualElement _lobbyPlayersView;
        private VisualElement _lobbyRulesView;
        private VisualElement _lobbyMusicView;
        private Button _lobbyRulesSummary;
        private Button _lobbyMusicSummary;
        private LobbyView _lobbyView;

        private VisualElement _matchmakingGroup;
        private Label _matchmakingGroupHeader;
        private Label _matchmakingGroupHint;
        private Label _customGroupHeader;
        private Label _customGroupHint;
        private VisualElement _localGroup;
        private Label _localGroupHeader;
        private Label _localGroupHint;
        private Button _localPlayButton;
        private Button _quickPlayButton;
        private Button _rankedButton;

        private VisualElement _matchmakingSearch;
        private Label _matchmakingHeader;
        private Label _matchmakingStatusLabel;
        private Label _matchmakingTimeLabel;
        private Label _matchmakingInfoLabel;
        private Button _cancelMatchmakingButton;
        private MatchmakingMode _searchMode;

        #endregion

        #region Replays

        private VisualElement _replaysPanel;
        private Button _navReplaysButton;
        private Label _replayHint;
        private VisualElement _replayList;
        private Button _replayFolderButton;

        #endregion

        #region Lobby row

        private VisualElement _startElbevoRow;
        private Label _startElbevoRowLabel;
        private Label _startElbevoValueLabel;
        private Button _startElbevoPrevButton;
        private Button _startElbevoNextButton;
        private bool _supportsStartElbevo;

        #endregion

        #region Stats

        /// <summary>
        /// A public const is compiled into the code of any assembly that reads it, so a changed
        /// value only reaches those callers once they are rebuilt.
        /// </summary>
        public const int StatsMatchCount = 20;
        private const int ProvisionalGames = 10;

        private VisualElement _statsPanel;
        private Button _navStatsButton;
        private Button _statsTabOverview;
        private Button _statsTabMatches;
        private Label _statsTabPrevKey;
        private Label _statsTabNextKey;
        private Label _statsHintLabel;
        private VisualElement _statsOverview;
        private VisualElement _statsTiles;
        private VisualElement _statsRanked;
        private VisualElement _statsMatches;
        private StatsView _statsView;
        private bool _statsLoaded;

        #endregion

        #region Dependency injection

        /// <summary>
        /// These services are also filled by Reflex injection and are null until the component has
        /// been injected.
        /// </summary>
        [Inject]
        private IConfirmationBox _confirmationBox;

        [Inject]
        private IProgressIndicator _progress;

        [Inject]
        private IAudioManager _audioManager;

        /// <summary>
        /// The Reflex container itself, injected like the services above.
        /// </summary>
        [Inject]
        private Container _container;

        [Tooltip("Prefab mit SkinPreviewRig (Assets/Prefabs/MainMenu/Preview.prefab) -- pro Karte im Shop-/Loadout-Grid eine eigene Instanz mit eigener RenderTexture.")]
        [SerializeField]
        private SkinPreviewRig previewCardPrefab;

        /// <summary>
        /// FormerlySerializedAs makes Unity also read data saved under buddyPreviewPrefab. Removing
        /// the attribute would drop any assignment still stored under that name in scenes or
        /// prefabs.
        /// </summary>
        [Tooltip("Hellmet-PREFAB (nicht die Szeneninstanz) -- pro Vorschaukarte wird davon eine eigene Instanz erzeugt und eingekleidet.")]
        [FormerlySerializedAs("buddyPreviewPrefab")]
        [SerializeField]
        private Elbevo.Game.Gameplay.Hellmet.HellmetController hellmetPreviewPrefab;

        [Tooltip("Optionaler Elternknoten fuer instanzierte Vorschauen, nur zur Uebersicht in der Hierarchie. Leer lassen -> landen als Szenenwurzel.")]
        [SerializeField]
        private Transform previewSpawnRoot;

        #endregion

        #region Menu camera track

        [Tooltip("Optional. Ist ein Flow gesetzt, faehrt die Menuekamera auf ihrem "
               + "Dolly-Track zu der Station, die zum gerade gezeigten Bildschirm gehoert "
               + "(siehe Assets/UI/MenuCamera). Leer lassen -> die Bildschirme wechseln "
               + "genau wie vorher, nur ohne Kamerafahrt.")]
        [SerializeField]
        private MenuCameraFlow menuCameraFlow;

        [Tooltip("Optional. Die Figurenreihe auf der Lobby-Buehne, zu der die Kamera faehrt. Sie "
               + "folgt der Zahl der menschlichen Mitspieler.")]
        [SerializeField]
        private MenuLobbyLineup lobbyLineup;

        #endregion

        #region Lobby preview

        private const float PreviewSpacing = 100f;
        private string _lobbyPreviewSignature;
        private VisualElement _currentLobbyCharacters;
        private const int PreviewSupersampling = 3;
        private bool _createLobbyLocal;

        #endregion

        #region UI toolkit references

        private VisualElement _root;
        private VisualElement _splash;
        private Label _splashPrompt;
        private VisualElement _mainMenu;
        private VisualElement _currentLobby;
        private Label _currentLobbyHeader;
        private VisualElement _lobbies;
        private Label _lobbiesHeader;
        private VisualElement _settingsPanel;
        private Label _settingsPanelHeader;
        private VisualElement _playPanel;
        private VisualElement _loadoutPanel;
        private VisualElement _shopPanel;
        private Button _navPlayButton;
        private Button _navLoadoutButton;
        private Button _navShopButton;
        private Label _signedInAsLabel;
        private ScrollView _lobbiesScrollView;
        private ScrollView _currentLobbyScrollView;
        private Button _lobbyListButton;
        private Button _hostButton;
        private Button _settingsButton;
        private Button _closeSettingsButton;
        private Button _exitButton;
        private Button _discordButton;
        private Button _instagramButton;
        private Button _closeLobbiesButton;
        private Button _refreshLobbiesButton;
        private Button _friendsButton;

        // Lobby creation / server state
        private Toggle _privateLobbyToggle;
        private Label _privateLobbyRowLabel;
        private VisualElement _privateLobbyRow;
        private Toggle _friendlyFireToggle;
        private Label _friendlyFireRowLabel;
        /// <summary>
        /// A Guid field starts as Guid.Empty until it is assigned.
        /// </summary>
        private Guid _localPlayerId;
        private Label _currentLobbyMapLabel;
        private Label _lobbyColumnPlayer;
        private Label _lobbyColumnSlot;
        private Label _lobbyColumnTeam;
        private Label _lobbyRowsNoteLabel;
        private VisualElement _lobbySettingsBlock;
        private Label _lobbySettingsHeader;
        private Button _leaveCurrentLobbyButton;
        private Button _startGameButton;
        private SettingsPanel _settings;
        private VisualElement _menuProfile;
        private Label _profileNameLabel;
        private Label _currencyLabel;
        private VisualElement _shopGrid;
        private Label _shopPanelHeader;
        private Label _shopHintLabel;
        private Button _buyCoinsButton;
        private int _balance;
        private VisualElement _createLobby;
        private Label _createLobbyHeader;
        private Button _mapPrevButton;
        private Button _mapNextButton;
        private Label _mapValueLabel;
        private VisualElement _mapPreviewImage;
        private Label _mapBasesLabel;
        private Label _mapDescriptionLabel;
        private Button _cancelCreateLobbyButton;
        private Button _confirmCreateLobbyButton;
        private Label _weaponSetRowLabel;
        private Button _weaponSetPrevButton;
        private Button _weaponSetNextButton;
        private Label _weaponSetValueLabel;
        private Label _matchDurationRowLabel;
        private Button _matchDurationPrevButton;
        private Button _matchDurationNextButton;
        private Label _matchDurationValueLabel;
        private bool _supportsUnlimitedDuration;
        private int _mapIndex;
        private bool _isHost;

        #endregion

        #region Events

        /// <summary>
        /// Listeners wired in the inspector or added with AddListener run when the menu invokes
        /// these events. Invoking an event without listeners does nothing.
        /// </summary>
        [SerializeField]
        public UnityEvent onCloseLobbies;

        [SerializeField]
        public UnityEvent onLobbiesClicked;

        /// <summary>
        /// Unlike the others this one has no [SerializeField], but as a public field of a
        /// serializable type Unity still serializes it and shows it in the inspector.
        /// </summary>
        public UnityEvent onOpenFriendsClicked;

        /// <summary>
        /// Listeners receive the CreateLobbyDataDto built from the create-lobby form, and
        /// onJoinClicked passes a Guid. Handlers must accept these payload types.
        /// </summary>
        [SerializeField]
        public UnityEvent<CreateLobbyDataDto> onHostClicked;

        [SerializeField]
        public UnityEvent<Guid> onJoinClicked;

        [SerializeField]
        public UnityEvent onLeaveCurrentLobbyClicked;

        [SerializeField]
        public UnityEvent onStartGameClicked;

        [SerializeField]
        public UnityEvent onExitClicked;

        [SerializeField]
        public UnityEvent onBackClicked;

        /// <summary>Fires when the player applies a cosmetic (skin) configuration.</summary>
        [SerializeField]
        public UnityEvent<SkinDataDto> onSkinChanged;

        /// <summary>Fires when the local lobby preview changes while the loadout inspects it (unsaved).</summary>
        [SerializeField]
        public UnityEvent<SkinDataDto> onLoadoutPreviewChanged;

        /// <summary>Fires when the shop is opened, so the live shop data can be requested.</summary>
        [SerializeField]
        public UnityEvent onShopRequested;

        /// <summary>Fires when the player purchases a shop entry; <c>Id</c> is the entry to buy.</summary>
        [SerializeField]
        public UnityEvent<ShopEntryDto> onPurchaseClicked;

        /// <summary>Fires when the player taps "buy coins".</summary>
        [SerializeField]
        public UnityEvent onBuyCoinsClicked;

        #endregion

        #region Lobby arrows

        /// <summary>
        /// Fixed string identifiers for the lobby arrow controls, stored in one place so every
        /// comparison uses the same value.
        /// </summary>
        private const string SlotTypeArrow = "slotType";
        private const string SlotTeamArrow = "slotTeam";
        private const string SelfTeamArrow = "selfTeam";
        private string _pendingArrowFocus;

        #endregion
    }
}
