/*
 * Shows a loading page built with UI Toolkit. An injected loading service receives this component
 * as its view in Awake and then pushes it the map name, the player list, the music track, and
 * status text with progress. Every public entry point first looks up the UIDocument's elements
 * once and does nothing if the root element is missing. Map and player data are linked: markers
 * are rebuilt whenever either changes, and spawns, bases and towers take the colour of the player
 * with the matching base id. The progress bar eases toward its target on a 16 ms schedule, and
 * FadeOut hides the root after a class-driven transition.
 */
using System.Collections.Generic;
using System.Linq;
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.Maps;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Elbevo.UI.Screens;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Elbevo.UI.Components
{
    /// <summary>
    /// Ladeseite: Karte mit Terrain, Spawns, Spielbasen und Türmen, Teamlisten,
    /// Statuszeile und ein Fortschrittsbalken. Inhalte und Fortschrittswerte
    /// kommen über <see cref="ILoadingScreenView"/> vom Lade-Service; am Ende
    /// wird die Seite weich ausgeblendet.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class LoadingScreenController : MonoBehaviour, ILoadingScreenView
    {
        /// <summary>
        /// Awake uses this without a null check, so it must be set by then; OnDestroy tolerates it
        /// being null.
        /// </summary>
        [Inject] private ILoadingScreen _loadingScreen;

        /// <summary>
        /// Never null: it starts empty and ApplyPlayers turns null into an empty array, so Count
        /// can be read without checks.
        /// </summary>
        private IReadOnlyList<LoadingScreenPlayer> _players = System.Array.Empty<LoadingScreenPlayer>();
        /// <summary>
        /// Duration of the fade transition; the final hide in FadeOut is scheduled at 400 ms,
        /// shortly after this 0.35 s transition ends.
        /// </summary>
        private const float FadeSeconds = 0.35f;
        /// <summary>
        /// Pixel length of the map's longer side. For example, a 200 x 100 terrain gives a scale of
        /// 1.44 and content of 288 x 144 pixels.
        /// </summary>
        private const float MapAreaSize = 288f;

        private VisualElement _root;
        private VisualElement _teamsLeft;
        private VisualElement _teamsRight;
        private VisualElement _mapContent;
        private VisualElement _mapMarkers;
        private VisualElement _progressFill;
        private Image _mapTerrain;
        private Label _mapTitle;
        private Label _modeLabel;
        private Label _statusLabel;
        private Label _percentLabel;
        private Label _trackLabel;
        /// <summary>
        /// Set only after the root element is found, so a failed lookup is retried on every later
        /// call.
        /// </summary>
        private bool _built;

        /// <summary>
        /// Last requested map name, used by ApplyMap to skip repeated requests.
        /// </summary>
        private string _mapName;
        private MapData _map;
        private Texture2D _terrainTexture;
        /// <summary>
        /// Pixels per map unit, shared by ApplyMap and Place.
        /// </summary>
        private float _mapScale;
        /// <summary>
        /// Row count of the terrain, used by Place to flip Z so that north points up.
        /// </summary>
        private float _mapDepth;

        // Geglätteter Fortschrittsbalken: _targetProgress vom Service, _shownProgress
        // gleitet per Scheduler-Zeitschritt nach — gemeinsam mit Ziffer und Balken.
        private float _shownProgress;
        private float _targetProgress;
        /// <summary>
        /// Runs AnimateProgress every 16 ms while active; it pauses itself once the target is
        /// reached.
        /// </summary>
        private IVisualElementScheduledItem _progressAnimation;
        /// <summary>
        /// The delayed hide started by FadeOut; Display cancels it when the page is shown again.
        /// </summary>
        private IVisualElementScheduledItem _pendingHide;
        /// <summary>
        /// Element that had focus before the page appeared; FadeOut returns focus to it.
        /// </summary>
        private VisualElement _focusBeforeShow;

        private void Awake()
        {
            // Registers this component as the service's view; OnDestroy undoes this with null.
            _loadingScreen.SetView(this);
        }

        private void OnDestroy()
        {
            // The terrain texture is baked and owned here, so it is destroyed with the component.
            _loadingScreen?.SetView(null);
            ReleaseTexture();
        }

        /// <summary>
        /// Verdrahtet das Dokument beim ersten Aufruf und greift alle benannten Elemente ab.
        /// </summary>
        private void EnsureBuilt()
        {
            if (_built)
                return;

            var root = GetComponent<UIDocument>().rootVisualElement;
            _root = root.Q<VisualElement>("loadingScreen");
            // A missing root leaves _built false, so each public method logs nothing further and
            // simply returns.
            if (_root == null)
            {
                Debug.LogError("[LoadingScreen] 'loadingScreen' nicht gefunden -- ist LoadingScreen.uxml als Source Asset am UIDocument eingetragen?");
                return;
            }

            _teamsLeft = _root.Q<VisualElement>("teamsLeft");
            _teamsRight = _root.Q<VisualElement>("teamsRight");
            _mapContent = _root.Q<VisualElement>("mapContent");
            _mapMarkers = _root.Q<VisualElement>("mapMarkers");
            _progressFill = _root.Q<VisualElement>("progressFill");
            _mapTerrain = _root.Q<Image>("mapTerrain");
            _mapTitle = _root.Q<Label>("mapTitle");
            _modeLabel = _root.Q<Label>("modeLabel");
            _statusLabel = _root.Q<Label>("statusLabel");
            _percentLabel = _root.Q<Label>("percentLabel");
            _trackLabel = _root.Q<Label>("trackLabel");

            // Stretching is fine because ApplyMap sizes the content to the terrain's exact aspect
            // ratio.
            _mapTerrain.scaleMode = ScaleMode.StretchToFill;

            // Die Seite ist fokussierbar und stoppt jedes Navigationssignal,
            // damit dahinterliegende UI währenddessen nicht bedient wird.
            _root.focusable = true;
            _root.RegisterCallback<NavigationMoveEvent>(evt => evt.StopPropagation());
            _root.RegisterCallback<NavigationSubmitEvent>(evt => evt.StopPropagation());
            _root.RegisterCallback<NavigationCancelEvent>(evt => evt.StopPropagation());

            // The page starts hidden until Display is called.
            _root.style.display = DisplayStyle.None;

            // The item is created paused; Display and ApplyStatus resume it.
            _progressAnimation = _root.schedule.Execute(AnimateProgress).Every(16);
            _progressAnimation.Pause();

            _built = true;
        }

        public void Display()
        {
            EnsureBuilt();
            if (!_built)
                return;

            // Cancels a running fade-out, so a page shown again during the fade is not hidden by
            // the earlier delayed hide.
            _pendingHide?.Pause();
            _pendingHide = null;

            // Progress is reset only when the page was hidden, so calling Display again during
            // loading keeps the current bar.
            if (_root.resolvedStyle.display == DisplayStyle.None || _root.style.display == DisplayStyle.None)
            {
                _shownProgress = 0f;
                _targetProgress = 0f;
                ApplyProgressVisual();
                // Stores the focus that FadeOut restores later.
                _focusBeforeShow = _root.panel?.focusController?.focusedElement as VisualElement;
            }

            // A zero duration makes removing the hidden class take effect immediately instead of
            // fading in.
            _root.style.transitionDuration = new List<TimeValue> { new TimeValue(0f) };
            _root.style.display = DisplayStyle.Flex;
            _root.pickingMode = PickingMode.Position;
            _root.RemoveFromClassList("ls-root--hidden");
            _progressAnimation.Resume();

            // Fokus erst im nächsten Schritt übernehmen, sobald die Seite sichtbar ist.
            _root.schedule.Execute(() =>
            {
                // Guards against the page having been hidden again before this step runs.
                if (_root.resolvedStyle.display != DisplayStyle.None)
                    _root.Focus();
            });
        }

        public void ApplyMap(string mapName)
        {
            EnsureBuilt();
            if (!_built)
                return;

            // The same name with a map already built needs no work.
            if (mapName == _mapName && _map != null)
                return;
            // Repeating a blank name is also skipped; repeating an unknown non-blank name falls
            // through and tries MapCatalog again.
            if (mapName == _mapName && string.IsNullOrWhiteSpace(mapName))
                return;

            _mapName = mapName;
            _map = null;
            // The previous texture is destroyed before a new one can be baked.
            ReleaseTexture();

            if (!string.IsNullOrWhiteSpace(mapName) && MapCatalog.TryBuild(mapName, out MapData built))
                _map = built;

            if (_map == null)
            {
                // Karte unbekannt: nur der Titel wird angezeigt, die Kartenfläche bleibt verborgen.
                _mapTitle.text = string.IsNullOrWhiteSpace(mapName) ? "ELBEVO" : mapName.ToUpperInvariant();
                // RebuildMarkers then only clears the markers, because _map is null.
                _mapContent.style.display = DisplayStyle.None;
                RebuildMarkers();
                return;
            }

            // Falls back to the requested name when the map has no display name.
            string title = string.IsNullOrWhiteSpace(_map.DisplayName) ? mapName : _map.DisplayName;
            _mapTitle.text = title.ToUpperInvariant();

            // Sichtbares Höhenprofil bevorzugt, sonst die Höhenkarte.
            byte[,] terrain = _map.VisualHeightMap ?? _map.HeightMap;
            _terrainTexture = Minimap.BakeTerrainTexture(terrain);
            _mapTerrain.image = _terrainTexture;

            // Dimension 0 is treated as X (columns) and dimension 1 as Z (rows), matching Place.
            int cols = terrain.GetLength(0);
            int rows = terrain.GetLength(1);
            // The longer side fills MapAreaSize; for example, 100 x 200 gives a scale of 1.44 and
            // content of 144 x 288 pixels.
            _mapScale = MapAreaSize / Mathf.Max(cols, rows);
            _mapDepth = rows;
            _mapContent.style.width = cols * _mapScale;
            _mapContent.style.height = rows * _mapScale;
            _mapContent.style.display = DisplayStyle.Flex;

            RebuildMarkers();
        }

        public void ApplyPlayers(IReadOnlyList<LoadingScreenPlayer> players)
        {
            EnsureBuilt();
            if (!_built)
                return;

            // Passing null clears the teams and the player-coloured markers.
            _players = players ?? System.Array.Empty<LoadingScreenPlayer>();
            RebuildTeams();
            // Markers depend on the players for their colours and numbers, so they are rebuilt as
            // well.
            RebuildMarkers();
        }

        public void ApplyTrack(string title, string composer)
        {
            EnsureBuilt();
            // The track label is optional in the document; without it, track data is ignored.
            if (!_built || _trackLabel == null)
                return;

            if (string.IsNullOrWhiteSpace(title))
            {
                _trackLabel.style.display = DisplayStyle.None;
                return;
            }

            // Builds the localized prefix in upper case, two spaces and the title, then an en dash
            // and the composer if one is given.
            string line = Localization.Get("loading.music").ToUpperInvariant() + "  " + title;
            if (!string.IsNullOrWhiteSpace(composer))
                line += " – " + composer;

            _trackLabel.text = line;
            _trackLabel.style.display = DisplayStyle.Flex;
        }

        public void ApplyStatus(string text, float progress)
        {
            EnsureBuilt();
            if (!_built)
                return;

            _statusLabel.text = text ?? string.Empty;
            // The value is clamped to 0..1. Resuming restarts the easing, which pauses itself
            // again on arrival.
            _targetProgress = Mathf.Clamp01(progress);
            _progressAnimation.Resume();
        }

        public void FadeOut()
        {
            // Does nothing if the page was never built or is already hidden; the _built check runs
            // first, so _root is not read while null.
            if (!_built || _root.style.display == DisplayStyle.None)
                return;

            // With this duration, adding the hidden class animates over FadeSeconds instead of
            // switching at once.
            _root.style.transitionDuration = new List<TimeValue>
                { new TimeValue(FadeSeconds, TimeUnit.Second) };
            _root.AddToClassList("ls-root--hidden");
            // Pointer input passes through the page while it fades.
            _root.pickingMode = PickingMode.Ignore;

            // Keeps only one delayed hide pending.
            _pendingHide?.Pause();
            // After 400 ms the page is removed from layout, the progress animation stops, and
            // focus is handed back.
            _pendingHide = _root.schedule.Execute(() =>
            {
                _pendingHide = null;
                _root.style.display = DisplayStyle.None;
                _progressAnimation.Pause();
                // Fokus an das vorher fokussierte Element zurückgeben, sonst freigeben.
                if (_focusBeforeShow?.panel != null && _focusBeforeShow.enabledInHierarchy)
                    _focusBeforeShow.Focus();
                else
                    _root.Blur();
                _focusBeforeShow = null;
            }).StartingIn(400);
        }

        // ----------------------------------------------------------------------
        // Teams
        // ----------------------------------------------------------------------

        private void RebuildTeams()
        {
            // Both columns are rebuilt from scratch on every player update.
            _teamsLeft.Clear();
            _teamsRight.Clear();

            if (_players.Count == 0)
            {
                _modeLabel.text = string.Empty;
                return;
            }

            // Groups players by team and sorts each team by BaseId. The team containing the local
            // player comes first, then the rest by team number. For example, with teams 1, 2 and 3
            // and the local player in team 2, the order is 2, 1, 3: left gets 2 and 3, right gets
            // 1.
            var teams = _players
                .GroupBy(p => p.Team)
                .Select(g => g.OrderBy(p => p.BaseId).ToList())
                .OrderByDescending(t => t.Any(p => p.IsLocal))
                .ThenBy(t => t[0].Team)
                .ToList();

            // Verteilung abwechselnd links und rechts.
            for (int i = 0; i < teams.Count; i++)
                (i % 2 == 0 ? _teamsLeft : _teamsRight).Add(BuildTeamPanel(teams[i]));

            _modeLabel.text = BuildModeText(teams);
        }

        private static string BuildModeText(List<List<LoadingScreenPlayer>> teams)
        {
            // Free-for-all text appears only with more than two teams of one player each. Two
            // single players give "1  VS  1", and sizes 2, 2, 1 give "2  VS  2  VS  1" in sorted
            // team order.
            if (teams.Count > 2 && teams.All(t => t.Count == 1))
                return Localization.Get("loading.mode.ffa").ToUpperInvariant();

            return string.Join("  VS  ", teams.Select(t => t.Count.ToString()));
        }

        private static VisualElement BuildTeamPanel(List<LoadingScreenPlayer> members)
        {
            // Every generated element ignores picking, so the loading page's content never takes
            // pointer input.
            var panel = new VisualElement { pickingMode = PickingMode.Ignore };
            panel.AddToClassList("ls-team");
            if (members.Any(p => p.IsLocal))
                panel.AddToClassList("ls-team--local");

            // members[0] always exists because each group from GroupBy has at least one player.
            var header = new Label($"{Localization.Get("loading.team")} {members[0].Team}".ToUpperInvariant())
            {
                pickingMode = PickingMode.Ignore,
            };
            header.AddToClassList("ls-team__header");
            panel.Add(header);

            foreach (var member in members)
                panel.Add(BuildPlayerRow(member));

            return panel;
        }

        private static VisualElement BuildPlayerRow(LoadingScreenPlayer player)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("ls-player");
            // Farbmarkierung links in der Spielerfarbe.
            row.style.borderLeftColor = player.Color;

            if (player.IsLocal)
                row.AddToClassList("ls-player--local");

            if (player.IsBot)
                row.AddToClassList("ls-player--bot");

            var chip = new VisualElement { pickingMode = PickingMode.Ignore };
            chip.AddToClassList("ls-player__chip");
            chip.style.backgroundColor = player.Color;
            row.Add(chip);

            var name = new Label(GetDisplayName(player)) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("ls-player__name");
            row.Add(name);

            if (player.IsBot)
                row.Add(BuildTag("CPU", "ls-tag--cpu"));

            if (player.IsLocal)
                row.Add(BuildTag(Localization.Get("loading.you").ToUpperInvariant(), "ls-tag--you"));

            return row;
        }

        /// <summary>
        /// Bots always get the generic bot text and their Name is ignored; unnamed humans get the
        /// localized player word plus their base id.
        /// </summary>
        private static string GetDisplayName(LoadingScreenPlayer player)
        {
            if (player.IsBot)
                return Localization.Get("loading.bot");
            if (!string.IsNullOrWhiteSpace(player.Name))
                return player.Name;
            return Localization.Get("loading.player") + " " + player.BaseId;
        }

        private static Label BuildTag(string text, string modifier)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("ls-tag");
            label.AddToClassList(modifier);
            return label;
        }

        // ----------------------------------------------------------------------
        // Karte: Spawns, Basen, Türme
        // ----------------------------------------------------------------------

        private void RebuildMarkers()
        {
            _mapMarkers.Clear();
            // Without a map or spawn list, the marker layer stays empty.
            if (_map == null || _map.SpawnPoints == null)
                return;

            var spawns = _map.SpawnPoints;

            // Türme zuerst, damit sie unter den übrigen Markern liegen.
            if (_map.Towers != null)
            {
                foreach (var tower in _map.Towers)
                {
                    // Towers whose owner matches no player are skipped, which means none are drawn
                    // before players are known.
                    if (!TryGetPlayer(tower.OwnerId, out LoadingScreenPlayer owner))
                        continue;

                    var marker = new VisualElement { pickingMode = PickingMode.Ignore };
                    marker.AddToClassList("ls-tower");
                    marker.style.backgroundColor = owner.Color;
                    Place(marker, tower.Position._x, tower.Position._y, 7f);
                    _mapMarkers.Add(marker);
                }
            }

            for (int i = 0; i < spawns.Length; i++)
            {
                // Spawn index i belongs to base id i + 1, so the first spawn is base 1.
                byte baseId = (byte)(i + 1);
                ShortVector2 point = spawns[i];

                // Once any players are known, an unmatched spawn is left out; only with an empty
                // player list is it drawn as neutral.
                if (!TryGetPlayer(baseId, out LoadingScreenPlayer player))
                {
                    // Noch keine Spieler bekannt: neutrale Markierung ohne Teamfarbe und Zahl.
                    if (_players.Count > 0)
                        continue;

                    var neutral = new VisualElement { pickingMode = PickingMode.Ignore };
                    neutral.AddToClassList("ls-spawn");
                    neutral.AddToClassList("ls-spawn--neutral");
                    Place(neutral, point._x, point._y, 14f);
                    _mapMarkers.Add(neutral);
                    continue;
                }

                // Base house i pairs with spawn i; it is added before the spawn so the spawn
                // marker sits on top.
                if (_map.BaseHouses != null && i < _map.BaseHouses.Length)
                {
                    var house = new VisualElement { pickingMode = PickingMode.Ignore };
                    house.AddToClassList("ls-house");
                    house.style.backgroundColor = player.Color;
                    Place(house, _map.BaseHouses[i]._x, _map.BaseHouses[i]._y, 8f);
                    _mapMarkers.Add(house);
                }

                var spawn = new VisualElement { pickingMode = PickingMode.Ignore };
                spawn.AddToClassList("ls-spawn");
                spawn.style.backgroundColor = player.Color;
                if (player.IsLocal)
                    spawn.AddToClassList("ls-spawn--local");

                // The spawn shows the team number, not the base id.
                var label = new Label(player.Team.ToString()) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("ls-spawn__label");
                spawn.Add(label);
                // Marker sizes are 24 for spawns, 14 for neutral spawns, 8 for houses and 7 for
                // towers, all centred on their point.
                Place(spawn, point._x, point._y, 24f);
                _mapMarkers.Add(spawn);
            }
        }

        /// <summary>
        /// Linear search where the first player with a matching base id wins.
        /// </summary>
        private bool TryGetPlayer(byte baseId, out LoadingScreenPlayer player)
        {
            for (int p = 0; p < _players.Count; p++)
            {
                if (_players[p].BaseId == baseId)
                {
                    player = _players[p];
                    return true;
                }
            }

            player = default;
            return false;
        }

        /// <summary>Legt einen Marker-Mittelpunkt in Weltkoordinaten (x=X, y=Z) auf der Karte ab.</summary>
        private void Place(VisualElement marker, float worldX, float worldZ, float size)
        {
            // Centres the marker on its point. For example, scale 1.44, depth 100, X 50, Z 80 and
            // size 24 give left 72 - 12 = 60 and top 20 * 1.44 - 12 = 16.8.
            marker.style.left = worldX * _mapScale - size * 0.5f;
            // North-up: Nord (größtes Z) geht nach oben.
            marker.style.top = (_mapDepth - worldZ) * _mapScale - size * 0.5f;
        }

        private void ReleaseTexture()
        {
            // Unity's bool conversion also treats an already destroyed texture as absent.
            if (!_terrainTexture)
                return;

            // Detaches the image before destroying it, so the element does not hold a destroyed
            // texture.
            if (_mapTerrain != null)
                _mapTerrain.image = null;
            Destroy(_terrainTexture);
            _terrainTexture = null;
        }

        // ----------------------------------------------------------------------
        // Fortschritt
        // ----------------------------------------------------------------------

        private void AnimateProgress()
        {
            // Once close enough, it snaps exactly to the target, draws once more, and stops the
            // scheduler until the next ApplyStatus or Display.
            if (Mathf.Approximately(_shownProgress, _targetProgress))
            {
                _shownProgress = _targetProgress;
                ApplyProgressVisual();
                _progressAnimation.Pause();
                return;
            }

            // Schrittweite anteilig zum Abstand, mit einer Mindestschrittweite,
            // damit der Balken sein Ziel sicher erreicht.
            float step = Mathf.Max(Mathf.Abs(_targetProgress - _shownProgress) * 0.15f, 0.004f);
            // For example, going from 0.2 to 0.8 steps by 0.09, while 0.79 to 0.8 steps by the
            // minimum of 0.004. MoveTowards never overshoots the target.
            _shownProgress = Mathf.MoveTowards(_shownProgress, _targetProgress, step);
            ApplyProgressVisual();
        }

        private void ApplyProgressVisual()
        {
            // ApplyProgressVisual can be reached from Display before the elements exist only if
            // the lookup failed, so it checks for that.
            if (_progressFill == null)
                return;

            // The bar width and the number shown next to it are always drawn from the same shown
            // value.
            _progressFill.style.width = Length.Percent(_shownProgress * 100f);
            // For example, 0.456 is shown as "46 %".
            _percentLabel.text = Mathf.RoundToInt(_shownProgress * 100f) + " %";
        }
    }
}
