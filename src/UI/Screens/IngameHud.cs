/*
 * Drives the in-game HUD of one UIDocument: Awake looks up the named elements, wires up the pause
 * menu, minimap and build wheel, and subscribes the refresh methods to language changes. Init must
 * run before the SetState overloads, because it builds the four capsule slots those overloads
 * write into. Most setters keep the last value in a field and return early when nothing changed,
 * and the private Refresh methods turn those fields into visible text. That split lets a language
 * switch re-render every label from the stored values without new input from the game.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Awake takes the root element from GetComponent&lt;UIDocument&gt;, so the attribute
    /// guarantees the component exists.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class IngameHud : MonoBehaviour
    {
        /// <summary>
        /// Awake reads both injected fields to build the pause menu, so they must already be set
        /// when Awake runs.
        /// </summary>
        [Inject] private IConfirmationBox _confirmationBox;
        [Inject] private IAudioManager    _audioManager;
        
        public BuildWheel BuildWheel { get; } = new BuildWheel();

        public PauseMenu PauseMenu { get; private set; }
        
        [Header("Bauauftrags-Rad")]
        [Tooltip(
            "Symbole fuer das, was aus den Kisten kommt. Ohne dieses Asset zeigt das Rad nur "
          + "die Beschriftungen -- bedienbar bleibt es trotzdem.")]
        [SerializeField] private RewardIconSet rewardIcons;

        private VisualElement _root;
        private Label         _timeLabel;
        private Label         _ammoLabel;
        private Label         _healthLabel;
        private Label         _buildOrderLabel;
        private VisualElement   _state;
        private VisualElement[] _slots;
        private VisualElement[] _healthBar;
        private VisualElement[] _weaponIconElements;
        private VisualElement[] _activeMarkers;
        private VisualElement[] _superBadges;
        private VisualElement _winScreen;
        private VisualElement _loseScreen;
        /// <summary>
        /// Stores the last build type and reward passed to SetBuildOrder, so RefreshBuildOrderLabel
        /// can rebuild the text after a language change.
        /// </summary>
        private BoxBuildType _lastBuildType;
        private BoxReward _lastBuildReward;
        private Label _spectateLabel;
        /// <summary>
        /// Kept even while the label is hidden, so a language change can rebuild the spectate text
        /// from it.
        /// </summary>
        private string _spectatedPlayerName;
        private Label _graceLabel;
        private Label _respawnLabel;
        private Label _respawnCountdown;
        /// <summary>
        /// The -1 starting values lie outside the clamped range of the setters, so the first call
        /// always passes their change check. For example, SetHouseGrace(0) still refreshes and
        /// hides the label.
        /// </summary>
        private int _graceSeconds = -1;
        private int _respawnsLeft = -1;
        private bool _respawnHouseStanding;
        private bool _respawnVisible;
        private int _respawnCountdownSeconds = -1;
        private VisualElement _tutorialPanel;
        private VisualElement _tutorialMarker;
        private Label _tutorialStepLabel;
        private Label _tutorialText;
        private InputHintRow _tutorialHints;
        private InputHintRow _tutorialExit;
        private VisualElement _crosshair;
        /// <summary>
        /// Recoil strength from 0 to 1. It is reset to 1 on a shot and falls by CrosshairKickDecay
        /// per unscaled second, so it fades out in about 0.14 s.
        /// </summary>
        private float _crosshairKick;
        /// <summary>
        /// Mirrors Cursor.visible, so ShowSystemCursor only writes to it on an actual change.
        /// </summary>
        private bool _systemCursorHidden;
        private const float CrosshairKickScale = 0.35f;
        private const float CrosshairKickDecay = 7f;
        private VisualElement _replayBar;
        private Label _replayStateLabel;
        private VisualElement _replayProgressFill;
        private Label _replayTimeLabel;
        private InputHintRow _replayHints;
        private readonly Minimap _minimap = new Minimap();

        /// <summary>
        /// The -1 sentinels make the first SetAmmo or SetHealth call always write its text.
        /// _buildOrder is null until the first SetBuildOrder, so that first call always refreshes
        /// the label.
        /// </summary>
        private int _ammo   = -1;
        private int _health = -1;
        private BoxBuildType? _buildOrder;

        [Serializable]
        public struct WeaponIcon
        {
            public WeaponType weapon;
            public Sprite     icon;
        }

        [Header("Waffensymbole in der Lebensanzeige")]
        [Tooltip(
            "Symbol je Waffenart. Fehlt ein Eintrag, bleibt die Stelle in der Lebensanzeige leer "
          + "-- die Anzeige faellt dadurch nicht aus.")]
        [SerializeField] private WeaponIcon[] weaponIcons = Array.Empty<WeaponIcon>();

        private void Awake()
        {
            // Elements are looked up by name in the UXML tree. Some callers below test for null,
            // so a missing element only turns off that part of the HUD.
            _root                      = GetComponent<UIDocument>().rootVisualElement;
            _timeLabel                 = _root.Q<Label>("timeLabel");
            _healthLabel               = _root.Q<Label>("healthLabel");
            _ammoLabel                 = _root.Q<Label>("ammoLabel");
            _buildOrderLabel = _root.Q<Label>("buildOrderLabel");
            _spectateLabel             = _root.Q<Label>("spectateLabel");
            _graceLabel                = _root.Q<Label>("graceLabel");
            _respawnLabel              = _root.Q<Label>("respawnLabel");
            _respawnCountdown          = _root.Q<Label>("respawnCountdown");
            _tutorialPanel             = _root.Q<VisualElement>("tutorialPanel");
            _tutorialMarker            = _root.Q<VisualElement>("tutorialMarker");
            _tutorialStepLabel         = _root.Q<Label>("tutorialStepLabel");
            _tutorialText              = _root.Q<Label>("tutorialText");
            _tutorialHints             = new InputHintRow(_root.Q<VisualElement>("tutorialHints"));
            _tutorialExit              = new InputHintRow(_root.Q<VisualElement>("tutorialExit"));
            _crosshair                 = _root.Q<VisualElement>("crosshair");
            _replayBar                 = _root.Q<VisualElement>("replayBar");
            _replayStateLabel          = _root.Q<Label>("replayStateLabel");
            _replayProgressFill        = _root.Q<VisualElement>("replayProgressFill");
            _replayTimeLabel           = _root.Q<Label>("replayTimeLabel");
            _replayHints               = new InputHintRow(_root.Q<VisualElement>("replayHints"));
            _state                     = _root.Q<VisualElement>("state");
            _winScreen                 = _root.Q<VisualElement>("winScreen");
            _loseScreen                = _root.Q<VisualElement>("loseScreen");
            // These arrays stay empty until BuildTree fills them with the four capsule slots.
            _slots              = new VisualElement[4];
            _healthBar          = new VisualElement[4];
            _weaponIconElements = new VisualElement[4];  
            _activeMarkers      = new VisualElement[4];
            _superBadges        = new VisualElement[4];
            PauseMenu = new PauseMenu(_confirmationBox, new SettingsPanel(_audioManager));
            PauseMenu.Bind(_root);
            _minimap.Bind(_root);
            BuildWheel.Bind(_root, rewardIcons);
            // Each handler added here is removed in OnDestroy with the same method group on the
            // same instance. This keeps the static event from holding a destroyed HUD.
            Localization.OnLanguageChanged += RefreshBuildOrderLabel;
            Localization.OnLanguageChanged += RefreshSpectateLabel;
            Localization.OnLanguageChanged += RefreshRespawnLabels;
            Localization.OnLanguageChanged += PauseMenu.RefreshLocalizedText;
        }

        /// <summary>
        /// Baut die Karte der Minimap. Muss vor jedem Render stehen.
        /// </summary>
        public void BuildMinimap(World world)
        {
            _minimap.Build(world);
        }

        /// <summary>
        /// Zeichnet die Minimap um den uebergebenen Mittelpunkt.
        /// </summary>
        public void RenderMinimap(World world, System.Numerics.Vector3 center)
        {
            _minimap.Render(world, center);
        }

        private void OnDestroy()
        {
            Localization.OnLanguageChanged -= RefreshBuildOrderLabel;
            Localization.OnLanguageChanged -= RefreshSpectateLabel;
            Localization.OnLanguageChanged -= RefreshRespawnLabels;
            Localization.OnLanguageChanged -= PauseMenu.RefreshLocalizedText;
            _minimap.Dispose();
        }

        /// <summary>
        /// Brings the system cursor back when the HUD is disabled, because SetCrosshair may have
        /// hidden it.
        /// </summary>
        private void OnDisable() => ShowSystemCursor(true);
        
        /// <summary>
        /// Builds the capsules with the team colour, then fills them with the first health values
        /// and marks the active slot.
        /// </summary>
        public void Init(Color color, int?[] health, int index)
        {
            BuildTree(color);
            SetState(health, index);
        }

        /// <summary>
        /// Entries are null until Init has run, so calling this earlier only tints the crosshair.
        /// </summary>
        public void SetTeamColor(Color color)
        {
            foreach (var bar in _healthBar)
            {
                if (bar != null)
                {
                    bar.style.backgroundColor = color;
                }
            }

            // The crosshair tint is the team colour moved 35 percent toward white, which is the
            // value of CrosshairKickScale used as the Lerp factor.
            var tint = Color.Lerp(color, Color.white, CrosshairKickScale);
            if (_crosshair != null)
            {
                _crosshair.style.unityBackgroundImageTintColor = tint;
            }
        }

        /// <summary>
        /// Setzt das Fadenkreuz auf den Zielpunkt -- mit Maus auf die Mausposition.
        /// Liegt der Punkt hinter der Kamera, blendet es aus. Beim Schuss ein kurzer
        /// Rueckstoss, der abklingt.
        /// </summary>
        public void SetCrosshair(Vector3? world, Camera camera, bool mouse, bool fired)
        {
            if (_crosshair == null || _root.panel == null)
            {
                return;
            }

            // Mouse mode drops back to the world projection when no mouse is connected.
            mouse &= Mouse.current != null;

            Vector3 screen = Vector3.zero;
            if (world.HasValue && camera)
            {
                // The mouse position gets z = 1 from Vector3.forward, so the in-front test below
                // passes for it. A projected world point has a negative z when it lies behind the
                // camera.
                screen = mouse
                    ? (Vector3) Mouse.current.position.ReadValue() + Vector3.forward
                    : camera.WorldToScreenPoint(world.Value);
            }

            var visible = world.HasValue && camera && screen.z > 0f;
            _crosshair.EnableInClassList("crosshair--hidden", !visible);

            if (visible)
            {
                // Screen coordinates start at the bottom left and panel coordinates at the top
                // left, so y is flipped before the conversion.
                var panel = RuntimePanelUtils.ScreenToPanel(
                    _root.panel,
                    new Vector2(screen.x, Screen.height - screen.y));

                if (fired)
                {
                    _crosshairKick = 1f;
                }
                // The decay runs on unscaled time, so recoil also fades while the game is paused
                // or slowed. For example, at 60 fps a fresh shot goes from 1 to about 0.883 in the
                // first frame.
                _crosshairKick = Mathf.Max(0f, _crosshairKick - Time.unscaledDeltaTime * CrosshairKickDecay);
                // Squaring makes the recoil ease out. With 0.883 the kick is about 0.78, which
                // scales the crosshair to about 1.27 and turns it by about 9.4 degrees.
                var kick = _crosshairKick * _crosshairKick;

                _crosshair.style.translate = new StyleTranslate(new Translate(panel.x, panel.y));
                _crosshair.style.scale = new StyleScale(
                    new Scale(Vector3.one * (1f + CrosshairKickScale * kick)));
                _crosshair.style.rotate = new StyleRotate(new Rotate(new Angle(kick * 12f)));
            }

            // The system cursor is hidden only while the crosshair follows a visible mouse
            // position. In every other case it is shown again.
            ShowSystemCursor(!(mouse && visible));
        }

        private void ShowSystemCursor(bool show)
        {
            // Returns early when the requested state already holds, so Cursor.visible is not
            // written every frame.
            if (_systemCursorHidden == !show)
            {
                return;
            }
            _systemCursorHidden = !show;
            Cursor.visible = show;
        }

        public void SetSpectating(string playerName, Color color)
        {
            // The name is stored before any check, so RefreshSpectateLabel can use it later. A
            // null or whitespace name hides the label.
            _spectatedPlayerName = playerName;

            if (_spectateLabel == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(playerName))
            {
                _spectateLabel.AddToClassList("hidden");
                return;
            }

            _spectateLabel.RemoveFromClassList("hidden");
            // Text and all four borders take the spectated player's colour.
            _spectateLabel.style.color = color;
            _spectateLabel.style.borderTopColor = color;
            _spectateLabel.style.borderBottomColor = color;
            _spectateLabel.style.borderLeftColor = color;
            _spectateLabel.style.borderRightColor = color;
            
            RefreshSpectateLabel();
        }

        /// <summary>
        /// Die uebrige Grace-Zeit des eigenen Hauses; bei 0 blendet die Anzeige aus.
        /// </summary>
        public void SetHouseGrace(int remainingSeconds)
        {
            // Negative values are clamped to 0, which hides the label. For example, 125 seconds
            // show as "2:05" between the prefix and the hint line.
            remainingSeconds = Math.Max(0, remainingSeconds);
            if (remainingSeconds == _graceSeconds)
            {
                return;
            }

            _graceSeconds = remainingSeconds;
            RefreshGraceLabel();
        }

        /// <summary>
        /// Respawns und Hausstatus: ablesbar waehrend man noch lebt oder zusieht.
        /// </summary>
        public void SetRespawns(bool visible, int respawnsLeft, bool houseStanding)
        {
            // A call that repeats all three stored values does nothing. So a first call with
            // visible false, -1 respawns and no standing house leaves the label untouched.
            if (visible == _respawnVisible
                && respawnsLeft == _respawnsLeft
                && houseStanding == _respawnHouseStanding)
            {
                return;
            }

            _respawnVisible = visible;
            _respawnsLeft = respawnsLeft;
            _respawnHouseStanding = houseStanding;
            RefreshRespawnLabel();
        }

        /// <summary>
        /// Sekunden bis zum naechsten Respawn; bei 0 blendet die Anzeige aus.
        /// </summary>
        public void SetRespawnCountdown(int seconds)
        {
            // Clamped like the grace time. A value of 0 hides the countdown, and positive values
            // are added to the localized prefix as whole seconds.
            seconds = Math.Max(0, seconds);
            if (seconds == _respawnCountdownSeconds)
            {
                return;
            }
            _respawnCountdownSeconds = seconds;
            RefreshRespawnCountdown();
        }

        /// <summary>
        /// Eine Tutorial-Etappe: die Karteikarte bleibt eingeblendet, waehrend die
        /// Texte der Etappe wechseln -- ein ruhender, immer gleicher Platz fuer die
        /// Eingaben.
        /// </summary>
        public void ShowTutorialStep(int index, int count, string text, IEnumerable<InputHintRow.Hint> hints)
        {
            if (_tutorialPanel == null)
            {
                return;
            }
            _tutorialPanel.RemoveFromClassList("hidden");
            // The localized format string receives the step index and the total count as its two
            // arguments.
            _tutorialStepLabel.text = string.Format(Localization.Get("tutorial.step.counter"), index, count);
            _tutorialText.text = text;
            _tutorialHints.Set(hints);
            // Every step shows the same exit hint, tied to the "Menu" input.
            _tutorialExit.Set(new[] { new InputHintRow.Hint("Menu", Localization.Get("tutorial.exit")) });
        }

        /// <summary>
        /// Der Abschlussschritt: die Karteikarte zeigt den Abschlusstext -- ohne Eingabe-Leiste.
        /// </summary>
        public void ShowTutorialDone(string text)
        {
            if (_tutorialPanel == null)
            {
                return;
            }
            _tutorialPanel.RemoveFromClassList("hidden");
            _tutorialStepLabel.text = Localization.Get("tutorial.done.title");
            _tutorialText.text = text;
            // Empty hint arrays clear both input rows, so the final card shows only the title and
            // the text.
            _tutorialHints.Set(Array.Empty<InputHintRow.Hint>());
            _tutorialExit.Set(Array.Empty<InputHintRow.Hint>());
        }

        /// <summary>
        /// Der Tutorial-Zeiger: schwebt ueber dem Ziel, das die Etappe erklaert.
        /// Liegt dessen Welt-Position gerade im Blick, sitzt der Zeiger darauf;
        /// sonst bleibt er an der Bildschirmkante stehen und zeigt Richtung Ziel.
        /// </summary>
        public void SetTutorialMarker(Vector3? world, Camera camera)
        {
            // The hint rows are refreshed every call, before the checks that can return, so they
            // update even while the marker is hidden.
            _tutorialHints?.Refresh();
            _tutorialExit?.Refresh();

            if (_tutorialMarker == null)
            {
                return;
            }
            if (!world.HasValue || !camera || _root.panel == null)
            {
                _tutorialMarker.AddToClassList("hidden");
                return;
            }

            // A projected point with z of 0 or less lies behind the camera and hides the marker.
            var screen = camera.WorldToScreenPoint(world.Value);
            if (screen.z <= 0f)
            {
                _tutorialMarker.AddToClassList("hidden");
                return;
            }

            var panel = RuntimePanelUtils.ScreenToPanel(
                _root.panel,
                new Vector2(screen.x, Screen.height - screen.y));
            var width = _root.layout.width;
            var height = _root.layout.height;
            _tutorialMarker.RemoveFromClassList("hidden");

            // Targets more than 48 panel units inside every edge get the hovering marker.
            // Everything else is pinned to a rectangle inset by the same margin.
            const float margin = 48f;
            if (panel.x > margin && panel.x < width - margin
                && panel.y > margin && panel.y < height - margin)
            {
                // The marker bobs by up to 6 units at 5 radians per second. The -20 and -40
                // offsets place it above the target point, unrotated.
                var bob = Mathf.Sin(Time.unscaledTime * 5f) * 6f;
                _tutorialMarker.style.rotate = new StyleRotate(new Rotate(new Angle(0f)));
                _tutorialMarker.style.left = panel.x - 20f;
                _tutorialMarker.style.top = panel.y - 40f + bob;
                return;
            }

            var center = new Vector2(width * 0.5f, height * 0.5f);
            var direction = panel - center;
            // A target at the exact centre has no direction, so straight down is used as a
            // fallback.
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = Vector2.up;
            }
            var scaleX = width * 0.5f - margin;
            var scaleY = height * 0.5f - margin;
            // Finds the factor at which the centre-to-target ray first meets the inset rectangle.
            // For example, on 1920x1080 with a target at (2500, 540), the direction is (1540, 0)
            // and the factor is 912/1540, about 0.59. That puts the marker at (1872, 540).
            var stepsToEdge = Mathf.Min(
                scaleX / Mathf.Max(Mathf.Abs(direction.x), 0.001f),
                scaleY / Mathf.Max(Mathf.Abs(direction.y), 0.001f));
            var onEdge = center + direction * stepsToEdge;

            // An angle of 0 matches a direction of straight down (0, 1), which is how the hovering
            // marker is drawn. The example target to the right gives -90 degrees.
            var angle = Mathf.Atan2(-direction.x, direction.y) * Mathf.Rad2Deg;
            _tutorialMarker.style.rotate = new StyleRotate(new Rotate(new Angle(angle)));
            _tutorialMarker.style.left = onEdge.x - 20f;
            _tutorialMarker.style.top = onEdge.y - 20f;
        }

        /// <summary>
        /// Die Wiederholungsleiste unten. Die Steuerung der Wiederholung erscheint
        /// hier nur als Eingabeanzeige.
        /// </summary>
        public void ShowReplayBar(bool visible)
        {
            // The hint row is rebuilt each time the bar is shown, so it picks up the current
            // localization.
            _replayBar?.EnableInClassList("hidden", !visible);
            if (visible)
            {
                SetReplayHints();
            }
        }

        private void SetReplayHints()
        {
            // Most hints give a keyboard and a gamepad glyph for each action. The player switch is
            // tied to the "SwitchHellmet" input instead.
            _replayHints?.Set(new[]
            {
                new InputHintRow.Hint(new[] { "key_space" }, new[] { "pad_south" }, Localization.Get("hud.replay.hint.pause")),
                new InputHintRow.Hint(new[] { "key_arrows_horizontal" }, new[] { "pad_dpad_horizontal" }, Localization.Get("hud.replay.hint.seek")),
                new InputHintRow.Hint(new[] { "key_arrows_vertical" }, new[] { "pad_dpad_vertical" }, Localization.Get("hud.replay.hint.speed")),
                new InputHintRow.Hint(new[] { "key_period" }, new[] { "pad_west" }, Localization.Get("hud.replay.hint.frame")),
                new InputHintRow.Hint("SwitchHellmet", Localization.Get("hud.replay.hint.player")),
                new InputHintRow.Hint(new[] { "key_h" }, new[] { "pad_select" }, Localization.Get("hud.replay.hint.hide"))
            });
        }

        public void SetReplayState(bool paused, float speed, int second, int length, bool atEnd)
        {
            if (_replayBar == null)
            {
                return;
            }
            // The end state wins over pause, and pause wins over the speed display. The speed uses
            // invariant formatting with up to two decimals: 1.5 shows as "1.5x" and 2 as "2x".
            _replayStateLabel.text = atEnd
                ? Localization.Get("hud.replay.end")
                : paused
                    ? Localization.Get("hud.replay.paused")
                    : speed.ToString("0.##", CultureInfo.InvariantCulture) + "x";
            // The fill width is the played share in percent, clamped to 0..100. For example, 30 of
            // 120 seconds gives 25%, and a length of 0 gives an empty bar.
            _replayProgressFill.style.width = new StyleLength(
                Length.Percent(length > 0 ? Mathf.Clamp01(second / (float)length) * 100f : 0f));
            // Integer division and modulo give minutes and two-digit seconds, so 75 seconds reads
            // "1:15".
            _replayTimeLabel.text = $"{second / 60}:{second % 60:00} / {length / 60}:{length % 60:00}";
            _replayHints?.Refresh();
        }

        /// <summary>
        /// Runs on a language change. It also rebuilds the replay hints, because their texts are
        /// localized when the row is set, but only while the replay bar is visible.
        /// </summary>
        private void RefreshRespawnLabels()
        {
            if (_replayBar != null && !_replayBar.ClassListContains("hidden"))
            {
                SetReplayHints();
            }
            RefreshGraceLabel();
            RefreshRespawnLabel();
            RefreshRespawnCountdown();
        }

        private void RefreshGraceLabel()
        {
            if (_graceLabel == null)
            {
                return;
            }
            // Covers both the clamped 0 and the -1 starting value, so the label starts hidden.
            if (_graceSeconds <= 0)
            {
                _graceLabel.AddToClassList("hidden");
                return;
            }
            _graceLabel.RemoveFromClassList("hidden");
            _graceLabel.text = Localization.Get("hud.grace.prefix")
                + $"{_graceSeconds / 60}:{_graceSeconds % 60:00}\n"
                + Localization.Get("hud.grace.hint");
        }

        private void RefreshRespawnLabel()
        {
            if (_respawnLabel == null)
            {
                return;
            }
            if (!_respawnVisible)
            {
                _respawnLabel.AddToClassList("hidden");
                return;
            }
            _respawnLabel.RemoveFromClassList("hidden");
            // A fallen house takes precedence over the count. For example, 2 respawns with the
            // house down still show the "housedown" text in the empty style.
            var empty = !_respawnHouseStanding || _respawnsLeft <= 0;
            _respawnLabel.EnableInClassList("respawn-label--empty", empty);
            _respawnLabel.text = !_respawnHouseStanding
                ? Localization.Get("hud.respawns.housedown")
                : _respawnsLeft <= 0
                    ? Localization.Get("hud.respawns.none")
                    : Localization.Get("hud.respawns.prefix") + _respawnsLeft;
        }

        private void RefreshRespawnCountdown()
        {
            if (_respawnCountdown == null)
            {
                return;
            }
            if (_respawnCountdownSeconds <= 0)
            {
                _respawnCountdown.AddToClassList("hidden");
                return;
            }
            _respawnCountdown.RemoveFromClassList("hidden");
            _respawnCountdown.text = Localization.Get("hud.respawn.countdown")
                + _respawnCountdownSeconds;
        }

        private void RefreshSpectateLabel()
        {
            // Keeps the current text when no player is being spectated, because SetSpectating has
            // already hidden the label.
            if (_spectateLabel == null || string.IsNullOrWhiteSpace(_spectatedPlayerName))
            {
                return;
            }

            _spectateLabel.text = Localization.Get("hud.spectating.prefix") + _spectatedPlayerName;
        }

        private void BuildTree(Color color)
        {
            // Builds four slots, each with a capsule (background plus a fill in the team colour),
            // a weapon icon, a super badge and an active marker. The badge and the marker start
            // hidden.
            for (var i = 0; i < 4; i++)
            {
                var slot = new VisualElement();
                slot.AddToClassList("capsule__slot");
                _state.Add(slot);

                var capsule = new VisualElement();
                capsule.AddToClassList("capsule");
                slot.Add(capsule);

                var capsuleBackground = new VisualElement();
                capsuleBackground.AddToClassList("capsule__background");
                capsule.Add(capsuleBackground);

                var fill = new VisualElement();
                fill.AddToClassList("fill");
                fill.style.backgroundColor = color;
                capsule.Add(fill);

                var weaponIcon = new VisualElement();
                weaponIcon.AddToClassList("capsule__weapon");
                slot.Add(weaponIcon);

                var superBadge = new VisualElement();
                superBadge.AddToClassList("capsule__superBadge");
                superBadge.style.display = DisplayStyle.None;
                slot.Add(superBadge);

                var activeMarker = new VisualElement();
                activeMarker.AddToClassList("capsule__activeMarker");
                activeMarker.style.display = DisplayStyle.None;
                slot.Add(activeMarker);

                var activeMarkerBackground = new VisualElement();
                activeMarkerBackground.AddToClassList("capsule__activeMarker__background");
                activeMarker.Add(activeMarkerBackground);

                var activeMarkerFill = new VisualElement();
                activeMarkerFill.AddToClassList("capsule__activeMarker__fill");
                activeMarker.Add(activeMarkerFill);

                // The fill element is stored as the health bar, so SetState sets its height and
                // SetTeamColor recolours it.
                _slots[i]              = slot;
                _healthBar[i]          = fill;
                _weaponIconElements[i] = weaponIcon;
                _superBadges[i]        = superBadge;
                _activeMarkers[i]      = activeMarker;
            }
        }

        public void SetState(int?[] health, int index)
        {
            SetState(health, index, null);
        }

        public void SetState(int?[] health, int index, WeaponType[] weapons)
        {
            SetState(health, index, weapons, null);
        }

        public void SetState(int?[] health, int index, WeaponType[] weapons, bool[] isSuper)
        {
            // Slot i follows health[i]. A null entry hides the slot, and a value is used directly
            // as a percent height, so 50 fills half the capsule.
            for (var i = 0; i < health.Length; i++)
            {
                if (health[i].HasValue)
                {
                    // StyleKeyword.Null removes the inline display override, so the style sheet
                    // decides again how the slot is shown.
                    _slots[i].style.display                         = new StyleEnum<DisplayStyle>(StyleKeyword.Null);
                    _healthBar[i].style.height                       = new StyleLength(new Length(health[i].Value, LengthUnit.Percent));
                    // A null or too-short weapons array falls back to WeaponType.None, which hides
                    // the icon. A missing isSuper entry hides the badge in the same way.
                    SetWeaponIcon(i, weapons != null && i < weapons.Length ? weapons[i] : WeaponType.None);
                    _superBadges[i].style.display = isSuper != null && i < isSuper.Length && isSuper[i]
                        ? new StyleEnum<DisplayStyle>(StyleKeyword.Null)
                        : DisplayStyle.None;
                }
                else
                {
                    _slots[i].style.display = DisplayStyle.None;
                }

                // The active marker is set for every slot, even hidden ones, and is shown only at
                // the given index.
                _activeMarkers[i].style.display = i == index ? new StyleEnum<DisplayStyle>(StyleKeyword.Null) : DisplayStyle.None;
            }
        }

        private void SetWeaponIcon(int slot, WeaponType weapon)
        {
            var element = _weaponIconElements[slot];
            if (element == null)
            {
                return;
            }

            var icon = FindWeaponIcon(weapon);
            // Unity's implicit bool is false for a null or destroyed sprite, and the icon element
            // is then hidden.
            if (!icon)
            {
                element.style.display = DisplayStyle.None;
                return;
            }

            element.style.display         = new StyleEnum<DisplayStyle>(StyleKeyword.Null);
            element.style.backgroundImage = new StyleBackground(icon);
        }

        private Sprite FindWeaponIcon(WeaponType weapon)
        {
            if (weapon == WeaponType.None || weaponIcons == null)
            {
                return null;
            }

            // Linear search through the inspector list. The first entry with a matching weapon
            // wins, so later duplicates are ignored.
            foreach (var entry in weaponIcons)
            {
                if (entry.weapon == weapon)
                {
                    return entry.icon;
                }
            }

            return null;
        }

        public void SetBuildOrder(BoxBuildType buildType, BoxReward reward)
        {
            // The type and reward are always stored and passed to the wheel, but the label is
            // rebuilt only when the type differs from the previous call.
            _lastBuildType = buildType;
            _lastBuildReward = reward;
            BuildWheel.SetCurrentOrder(buildType);
            
            if (buildType == _buildOrder)
            {
                return;
            }
            _buildOrder = buildType;

            RefreshBuildOrderLabel();
        }

        private void RefreshBuildOrderLabel()
        {
            // BoxBuildType.None shows the localized "none" text, and any other type shows the
            // stored reward's name.
            var rewardName = _lastBuildType == BoxBuildType.None
                ? Localization.Get("hud.buildorder.none")
                : GetRewardDisplayName(_lastBuildReward);

            _buildOrderLabel.text = Localization.Get("hud.buildorder.prefix") + rewardName;
        }

        internal static string GetRewardDisplayName(BoxReward reward)
        {
            switch (reward.Kind)
            {
                case BoxRewardKind.Item:
                    return GetItemDisplayName(reward.Item);
                case BoxRewardKind.Either:
                    // An either-or reward lists both items, for example "Pistol / Bazooka".
                    return GetItemDisplayName(reward.Item) + " / " + GetItemDisplayName(reward.RareItem);
                case BoxRewardKind.Hellmet:
                    return Localization.Get(reward.IsSuperHellmet ? "hellmet.super" : "hellmet.normal");
                case BoxRewardKind.Vehicle:
                    return GetVehicleDisplayName(reward.Vehicle);
                default:
                    // Any kind not handled above throws instead of returning an empty name. The
                    // item and vehicle helpers below do the same.
                    throw new ArgumentOutOfRangeException(nameof(reward.Kind), reward.Kind, null);
            }
        }

        private static string GetItemDisplayName(ItemType item)
        {
            switch (item)
            {
                case ItemType.Ammo: return Localization.Get("item.ammo");
                case ItemType.SimpleHealth: return Localization.Get("item.simplehealth");
                case ItemType.BigHeart: return Localization.Get("item.bigheart");
                case ItemType.Pistol: return Localization.Get("item.pistol");
                case ItemType.Bazooka: return Localization.Get("item.bazooka");
                case ItemType.Granades: return Localization.Get("item.granades");
                case ItemType.Rifle: return Localization.Get("item.rifle");
                case ItemType.Mortar: return Localization.Get("item.mortar");
                case ItemType.Shotgun: return Localization.Get("item.shotgun");
                default:
                    throw new ArgumentOutOfRangeException(nameof(item), item, null);
            }
        }

        private static string GetVehicleDisplayName(VehicleType vehicle)
        {
            switch (vehicle)
            {
                case VehicleType.Tank: return Localization.Get("vehicle.tank");
                default:
                    throw new ArgumentOutOfRangeException(nameof(vehicle), vehicle, null);
            }
        }

        public void SetTime(string text)
        {
            _timeLabel.text = text;
        }

        public void SetAmmo(int value)
        {
            // Returns early when the value is unchanged, so ToString and the text assignment only
            // run when the number changes. SetHealth does the same.
            if (_ammo == value)
            {
                return;
            }
            _ammo = value;
            _ammoLabel.text = value.ToString();
        }

        public void SetHealth(int value)
        {
            if (_health == value)
            {
                return;
            }

            _health       = value;
            _healthLabel.text = value.ToString();
        }
    }
}
