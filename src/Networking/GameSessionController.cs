/*
 * Runs one match inside the game scene as a Unity component. It chooses how the match is fed (a
 * recorded replay, the tutorial, a prepared single-player match or a server connection) and
 * attaches that IGameSession. It then mirrors the simulation into the world renderer and the HUD.
 * When the session raises WorldInitialized, the 1024-slot world and intent ring buffers are built
 * and a loading coroutine starts; the match runs only once both the session's Started event and
 * the local loading have arrived, in either order. From then on TickDriver calls OnTick for each
 * step, which copies the previous slot forward, collects local input, lets the session step the
 * world and renders it, while LateUpdate reads the latest slot every frame for HUD, camera,
 * crosshair and spectating. The networked session is handed the same ring-buffer arrays and tick
 * driver, session snapshots feed a replay recorder, and GameOver stops ticking and shows the end
 * screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Simulation;
using Elbevo.Replays;
using Elbevo.Services;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.UI.Screens;
using Elbevo.Game;
using Elbevo.Game.Gameplay;
using Elbevo.Game.Utils;
using Elbevo.Networking.Sessions;
using Elbevo.Tutorial;
using Reflex.Attributes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using InitPlayerData = Elbevo.Core.Networking.Types.Lobby.InitPlayerData;

namespace Elbevo.Networking
{
    public class GameSessionController : MonoBehaviour
    {
        /// <summary>
        /// Injected services; this class never assigns them itself.
        /// </summary>
        [Inject] private IConnectionInfoProvider _connectionInfoProvider;
        [Inject] private IInputHandler _inputHandler;
        [Inject] private IAudioManager _audioManager;
        [Inject] private NetworkManager _networkManager;
        [Inject] private IMatchFlow _matchFlow;
        [Inject] private ILoadingScreen _loadingScreen;
        [Inject] private IConfirmationBox _confirmationBox;
        [Inject] private ILocalMatchSetup _localMatchSetup;

        /// <summary>
        /// Passed to IntentBuilder.CollectInput on every tick, so local input is read relative to
        /// this camera.
        /// </summary>
        [Header("Camera")] [SerializeField] private Camera cam;

        /// <summary>
        /// Receives every stepped world in OnTick, is set up for the map in SetUpMatch and unloads
        /// the map visuals on the way back to the menu.
        /// </summary>
        [Header("World")] [SerializeField] private WorldRenderer worldRenderer;

        [Header("UI")] [SerializeField] private HUD hud;
        [SerializeField] private IngameHud ingameHud;
        [SerializeField] private EndScreen endScreen;

        [Header("Simulation")]
        [SerializeField] private int tickRate = 64;

        [Header("Debug")]
        [SerializeField] private string devMapName;

        [Tooltip("Nur fuer den Offline-Modus: welches Regelwerk die lokale Partie benutzt. "
                 + "Im Netzbetrieb gibt der Server es vor, dieses Feld ist dort wirkungslos.")]
        [SerializeField] private WeaponSetId devWeaponSet;

        [Tooltip("Nur fuer den Offline-Modus: spielen die Gegner selbst mit (KI), statt regungslos herumzustehen? "
                 + "Aus entspricht dem bisherigen Verhalten -- der Anfuehrer der Gegnerbasis wartet dann "
                 + "auf eine Steuerung, die es offline nicht gibt. "
                 + "Im Netzbetrieb wirkungslos, dort entscheidet die Lobby.")]
        [SerializeField] private bool devBotOpponents = true;

        [Tooltip("Nur fuer den Offline-Modus (Dev-Start und Offline-Lobby): Zuschauermodus -- die KI spielt ALLE Basen, auch die eigene. "
                 + "Eingaben werden ignoriert, die Kamera folgt weiter dem Anfuehrer der eigenen Basis. "
                 + "Im Netzbetrieb wirkungslos.")]
        [SerializeField] private bool devSpectator;

        [Tooltip("Nur fuer den Offline-Modus: wie viele gegnerische Basen es gibt (1-3). "
                 + "Der Spieler an diesem Geraet ist immer Basis 1.")]
        [SerializeField] [Range(1, 3)] private int devOpponentCount = 1;

        /// <summary>
        /// Tick at which the minimap was last drawn, so LateUpdate redraws it at most once per
        /// tick; -1 forces the first draw.
        /// </summary>
        private int _lastMinimapTick = -1;

        /// <summary>
        /// Built in Awake from tickRate; its OnTick and PostTick events call this class's OnTick
        /// and PostTick, it is set running only in TryStartMatch and stopped in OnGameOver.
        /// </summary>
        private TickDriver _tickDriver;

        // Der Transport der Partie: wechselt nur die Implementierung --
        // Spiegelung, Eingaberoute und Bildbau bleiben.
        private IGameSession _session;

        /// <summary>
        /// Ring buffer of worlds indexed by tick % 1024; the slot of the previous tick is read at
        /// (tick + 1023) % 1024, which stays non-negative, e.g. tick 0 reads slot 1023. SetUpMatch
        /// fills every slot with a clone so OnTick only copies into existing objects.
        /// </summary>
        private readonly World[] _stateData = new World[1024];


        /// <summary>
        /// Intent of each tick, stored in the same slot layout as _stateData; SetUpMatch resets
        /// every entry to tick -1.
        /// </summary>
        private readonly Intent[] _inputData = new Intent[1024];
        /// <summary>
        /// Point the minimap centres on: the shown hero's position, or the local base house when no
        /// hero is shown.
        /// </summary>
        private System.Numerics.Vector3 _minimapCenter;
        private IntentBuilder _intentBuilder;
        /// <summary>
        /// Base id whose view this client takes, 1-based as the colour lookups with id - 1 show; 0
        /// means no match has been set up yet, which LateUpdate and the switch handler check. In a
        /// replay FollowNextReplayPlayer changes it.
        /// </summary>
        private int _localPlayerId;
        /// <summary>
        /// True between TryStartMatch and OnGameOver; gates LateUpdate, the menu key and the replay
        /// controls.
        /// </summary>
        private bool _started;
        private BuildOrderGhost _buildGhost;
        /// <summary>
        /// Ensures the ghost is created at most once; the object itself is then tested with Unity's
        /// bool conversion before use.
        /// </summary>
        private bool _buildGhostCreated;
        private const float CrosshairDistance = 4f;
        private const float CrosshairHeight = 1f;
        /// <summary>
        /// Hero and ammo count seen in the previous crosshair update; UpdateCrosshair compares
        /// against them to detect a shot.
        /// </summary>
        private byte _crosshairHellmetId;
        private int _crosshairAmmo;
        private BoxThrowPreview _throwPreview;
        private bool _throwPreviewCreated;

        // Welche Basis gerade gezeigt wird und welcher der Spieler ohne
        // eigenen Helden zusieht.
        private byte _shownBaseId;
        /// <summary>
        /// Base being watched while the local base has no hero; 0 when none is chosen.
        /// </summary>
        private byte _spectatedBaseId;

        // Wiedergabe: Sprungweite fuer Vor- und Zurueckspulen.
        private const int ReplaySeekTicks = ReplayFormat.ChunkTicks; // 5 Sekunden

        /// <summary>
        /// Speed ladder stepped by the replay controls; index 2, the start value of
        /// _replaySpeedIndex, is normal speed.
        /// </summary>
        private static readonly float[] ReplaySpeeds = { 0.25f, 0.5f, 1f, 2f, 4f };
        /// <summary>
        /// Receives every session snapshot through OnSnapshotAvailable; it is started only from
        /// SetUpMatch for matches that are neither replay nor tutorial, finished in OnGameOver and
        /// disposed in OnDestroy.
        /// </summary>
        private readonly ReplayRecorder _replayRecorder = new ReplayRecorder();
        /// <summary>
        /// Non-null only while playing back a replay; many branches use it to tell playback from a
        /// live match.
        /// </summary>
        private ReplaySession _replay;
        private int _replaySpeedIndex = 2;
        private bool _replayPaused;
        private bool _replayBarHidden;

        // Tutorial: schliesst die Runde ab und entscheidet, ob umgeschaltet werden darf.
        // Null ausserhalb des Tutorials.
        private TutorialDirector _tutorial;

        /// <summary>
        /// The connect limit runs from session start until the world arrives and the start limit
        /// from the end of local loading until the match starts; both are measured in real time and
        /// checked only for networked sessions in CheckLoadingTimeouts.
        /// </summary>
        private const float ConnectTimeoutSeconds = 45f;
        private const float StartTimeoutSeconds = 120f;
        /// <summary>
        /// Upper bound on waiting for map visuals in RunLoading; after it the match starts anyway.
        /// </summary>
        private const float MapLoadTimeoutSeconds = 30f;
        private const float ShaderCompileTimeoutSeconds = 30f;
        private const int ShaderIdleFramesRequired = 10;
        /// <summary>
        /// Frames rendered behind the loading screen between the map being ready and the local load
        /// counting as complete.
        /// </summary>
        private const int WarmupFrames = 8;

        /// <summary>
        /// Loading state: _loadingActive while this class owns the loading screen,
        /// _worldInitialized once Init ran, _localLoadComplete after RunLoading, _startRequested
        /// after the session's Started event, _readyNotified once the start deadline is armed.
        /// </summary>
        private bool _loadingActive;
        private bool _worldInitialized;
        private bool _localLoadComplete;
        private bool _startRequested;
        private bool _readyNotified;
        /// <summary>
        /// Set only in BeginNetworkedSession; limits the timeouts and the waiting-for-players
        /// status to server matches.
        /// </summary>
        private bool _networked;
        /// <summary>
        /// Stays zero until armed, and CheckLoadingTimeouts ignores a zero connect deadline.
        /// </summary>
        private float _connectDeadline;
        private float _startDeadline;
        private Coroutine _loadingRoutine;

        /// <summary>
        /// Wires objects that exist before any match mode is chosen; IntentBuilder is only
        /// initialised later in SetUpMatch, once the local player id is known.
        /// </summary>
        private void Awake()
        {
            _tickDriver = new TickDriver(tickRate);
            _tickDriver.OnTick += OnTick;
            _tickDriver.PostTick += PostTick;

            hud.connectButtonClick.AddListener(Connect);

            _intentBuilder = new IntentBuilder();

            endScreen.onQuit.AddListener(Quit);
        }

        /// <summary>
        /// Launch requests are checked in a fixed order and at most one mode starts; if none
        /// applies and no server info is set, nothing starts here and Connect or StartLocalGame can
        /// start a match later.
        /// </summary>
        private void Start()
        {
            // Replay geht vor, dann Tutorial, Einzelpartie und Netzbetrieb.
            if (ReplayLaunch.TryTake(out ReplayReader replay))
            {
                StartReplay(replay);
            }
            else if (TutorialLaunch.TryTake())
            {
                StartTutorial();
            }
            else if (_localMatchSetup != null && _localMatchSetup.TryTake(out LocalMatchSetup localSetup))
            {
                StartLocalGame(localSetup);
            }
            else if (_connectionInfoProvider.GetGameServerInfo() != null)
            {
                BeginNetworkedSession();
            }

            // With an input device already present the debug UI is hidden; otherwise input is
            // accepted from now on and the device hint is cleared once a device connects.
            if (_inputHandler.PlayerInput)
            {
                hud.HideDebugUi();
            }
            else
            {
                _inputHandler.OnInputConnected += OnInputConnectedNetworked;
                _inputHandler.SetAcceptInput(true);
            }
        }

        private void OnInputConnectedLocal()
        {
            hud.ShowStartButton(true);
            hud.ShowInputDeviceText(false);
        }

        private void OnInputConnectedLegacy()
        {
            hud.ShowIpPortInput(true);
            hud.ShowInputDeviceText(false);
        }

        private void OnInputConnectedNetworked()
        {
            hud.ShowInputDeviceText(false);
        }

        private void Update()
        {
            // Polling comes first, so the ticks of this frame run after any messages received in
            // this frame.
            _networkManager.Poll();
            // Die Hebel gelten allein im Wiedergabebildschirm.
            if (_replay != null)
            {
                UpdateReplayControls();
            }

            // Time.deltaTime is scaled by Time.timeScale, which is how replay pause and speed
            // reach the simulation; the loading timeouts use unscaled real time instead.
            _tickDriver.Update(Time.deltaTime);
            CheckLoadingTimeouts();
        }

        /// <summary>
        /// Runs after every Update, reads the slot written by the latest OnTick and projects it
        /// onto tutorial, HUD, camera, build ghost, crosshair and minimap.
        /// </summary>
        private void LateUpdate()
        {
            if (_localPlayerId == 0 || !_started)
            {
                return;
            }

            // Same index formula OnTick uses for its source world: the slot one behind
            // CurrentTick.
            World state = _stateData[(_tickDriver.CurrentTick + 1023) % 1024];

            BaseState playerBase = default;
            state.GetBaseById((byte)_localPlayerId, ref playerBase);

            _tutorial?.Update(state);

            // Im Tutorial entscheidet die Anleitung, ob umgeschaltet werden darf.
            if (_tutorial != null)
            {
                _intentBuilder.SwitchHellmetLocked = !_tutorial.SwitchAllowed;
            }

            // Ohne eigenen Helden und ohne ausstehende Rueckkehr zeigt das Bild
            // eine andere Basis.
            BaseState shownBase = playerBase;
            // A base without an active hero is either waiting to respawn (not out) or eliminated
            // (out); only the eliminated case switches the view to another base, and if no other
            // base has a hero the own base stays shown.
            var awaitingRespawn = playerBase._activeHellmetIndex == -1 && !playerBase._isOut;
            if (playerBase._activeHellmetIndex == -1 && !awaitingRespawn)
            {
                _spectatedBaseId = ResolveSpectatedBaseId(state);
                if (_spectatedBaseId != 0)
                {
                    state.GetBaseById(_spectatedBaseId, ref shownBase);
                }
            }

            ApplyShownPlayer(shownBase._id);

            ingameHud.SetRespawns(!playerBase._isOut, playerBase._respawnsLeft, playerBase.HasStandingHouse);
            // Rounds up to whole seconds: 65 ticks at 64 per second shows 2, 64 ticks shows 1.
            ingameHud.SetRespawnCountdown(awaitingRespawn ? (playerBase._respawnTicks + tickRate - 1) / tickRate : 0);
            // Same round-up conversion for the time left until the house grace period ends.
            ingameHud.SetHouseGrace((state._houseGraceEndTick - state._tick + tickRate - 1) / tickRate);
            ingameHud.SetBuildOrder(shownBase._boxOrderType, state._weaponSet.GetReward(shownBase._boxOrderType));

            // Created lazily on the first shown frame and parented to this object.
            if (!_buildGhostCreated)
            {
                _buildGhost = BuildOrderGhost.Create(transform);
                _buildGhostCreated = true;
            }

            if (_buildGhost)
            {
                // The ghost gets the base only while the own base is shown; watching another base
                // passes null.
                _buildGhost.Show(state, shownBase._id == playerBase._id ? shownBase : (BaseState?)null);
            }

            // Only a base with an active hero has ammo, health and a camera target; otherwise the
            // camera is released and the minimap centres on the local base house.
            if (shownBase._activeHellmetIndex != -1)
            {
                var activeHellmetId = shownBase._hellmetIds[shownBase._activeHellmetIndex];
                HellmetState activeHellmet = default;
                state.GetHellmetById(activeHellmetId, ref activeHellmet);
                ingameHud.SetAmmo(activeHellmet._ammo);
                ingameHud.SetHealth(activeHellmet._health);

                // Kamera folgt dem gezeigten Helden, auch im Fahrzeug.
                CameraManager.Instance.SetObservingHellmet(activeHellmetId, activeHellmet._vehicleId != 0);

                // Per-slot values for the HUD bar, sized to MaxHellmets; slots whose id lookup
                // returns -1 keep null, false and the default weapon.
                var hellmetHealths = new int?[BaseState.MaxHellmets];
                var weaponTypes = new WeaponType[BaseState.MaxHellmets];
                var isSuperElbevo = new bool[BaseState.MaxHellmets];
                for (var i = 0; i < shownBase._hellmetIds.Length; i++)
                {
                    HellmetState hellmet = default;
                    var id = shownBase._hellmetIds[i];
                    if (state.GetHellmetById(id, ref hellmet) != -1)
                    {
                        // Health as a truncated integer percentage: 75 of 150 gives 50.
                        hellmetHealths[i] = (hellmet._health * 100) / hellmet._maxHealth;
                        weaponTypes[i] = hellmet._weaponType;
                        isSuperElbevo[i] = hellmet._isSuper;
                    }
                }

                ingameHud.SetState(hellmetHealths, shownBase._activeHellmetIndex, weaponTypes, isSuperElbevo);

                _minimapCenter = activeHellmet._position;
            }
            else
            {
                CameraManager.Instance.SetObservingHellmet(null);
                // The house position is two-dimensional, so its y becomes the world z with height
                // 0.
                _minimapCenter = new System.Numerics.Vector3(playerBase._baseHousePosition._x, 0, playerBase._baseHousePosition._y);
                ingameHud.SetState(new int?[BaseState.MaxHellmets], -1);
            }

            UpdateCrosshair(state, playerBase, shownBase);

            // LateUpdate runs every frame but the minimap only changes per tick, so it is redrawn
            // only when CurrentTick has moved.
            if (_tickDriver.CurrentTick != _lastMinimapTick)
            {
                _lastMinimapTick = _tickDriver.CurrentTick;
                ingameHud.RenderMinimap(state, _minimapCenter);
            }

            // The time text is refreshed on ticks that are multiples of tickRate, i.e. once per
            // simulated second.
            if (_tickDriver.CurrentTick % tickRate == 0)
            {
                var remainingTicks = state.GetRemainingTicks();
                // int.MaxValue marks a match without a time limit.
                if (remainingTicks == int.MaxValue)
                {
                    ingameHud.SetTime("∞");
                }
                else
                {
                    // Example: 7700 ticks at 64 per second are 120 s, shown as 02:00.
                    var seconds = remainingTicks / tickRate;
                    var minutes = seconds / 60;
                    seconds %= 60;
                    ingameHud.SetTime(minutes.ToString("00") + ":" + seconds.ToString("00"));
                }
            }
        }

        /// <summary>
        /// Shows crosshair and box throw preview only for the local player's own hero on foot with
        /// input available; every other case goes through HideAim so neither is left on screen.
        /// </summary>
        private void UpdateCrosshair(World state, BaseState playerBase, BaseState shownBase)
        {
            if (!_throwPreviewCreated)
            {
                _throwPreview = BoxThrowPreview.Create(transform);
                _throwPreviewCreated = true;
            }

            var camera = CameraManager.Instance ? CameraManager.Instance.GameCamera : null;

            // Any of these hides the aim: no game camera, replay, watching another base, no own
            // hero, input locked by the pause menu, open build wheel, or no observed camera
            // position.
            if (!camera
                || _replay != null                                            // Zeiger im Wiedergabebilde wären Zufall
                || shownBase._id != playerBase._id
                || playerBase._activeHellmetIndex == -1
                || _intentBuilder.InputLocked
                || _intentBuilder.IsBuildWheelOpen
                || !CameraManager.Instance.TryGetObservedPosition(out Vector3 observedPosition))
            {
                HideAim();
                return;
            }

            var activeHellmetId = playerBase._hellmetIds[playerBase._activeHellmetIndex];
            HellmetState activeHellmet = default;
            if (state.GetHellmetById(activeHellmetId, ref activeHellmet) == -1
                || activeHellmet._vehicleId != 0)
            {
                HideAim();
                return;
            }

            // Wurfvorschau in der aufgehellten Farbe der eigenen Basis.
            if (_throwPreview)
            {
                // Base colours are indexed by base id - 1; the colour is blended 35 % toward
                // white.
                Color previewColor = Color.Lerp(MatchData.Instance.colors[playerBase._id - 1], Color.white, 0.35f);
                _throwPreview.Show(state, activeHellmet, observedPosition, previewColor, camera, 1f / tickRate);
            }

            var usesMouse = _intentBuilder.UsesMouse;

            // Yaw becomes a ground direction with sin on x and cos on z, so yaw 0 faces +z.
            var forward = new Vector2(Mathf.Sin(activeHellmet._yaw), Mathf.Cos(activeHellmet._yaw));

            // Nur anzeigen, wenn DIESER Held gerade Munition verliert --
            // nicht beim Wechsel des Helden.
            var justFired = activeHellmetId == _crosshairHellmetId
                && activeHellmet._ammo < _crosshairAmmo;

            // Remembered for the next frame's shot check; after a hero switch the ids differ, so
            // the first frame never counts as a shot.
            _crosshairHellmetId = activeHellmetId;
            _crosshairAmmo = activeHellmet._ammo;

            // Example: at yaw 0 the target sits 4 units ahead along z and 1 unit above the
            // observed position.
            var aimTarget = observedPosition
                + new Vector3(forward.x * CrosshairDistance, CrosshairHeight, forward.y * CrosshairDistance);

            ingameHud.SetCrosshair(aimTarget, camera, usesMouse, justFired);
        }

        /// <summary>
        /// Passing null clears the HUD crosshair; the preview is hidden only if it was created.
        /// </summary>
        private void HideAim()
        {
            ingameHud.SetCrosshair(null, null, false, false);

            if (_throwPreview)
            {
                _throwPreview.Hide();
            }
        }

        /// <summary>
        /// Also the pause menu's leave action, the end screen's quit button and the action passed
        /// to the error box in FailLoading.
        /// </summary>
        private async void Quit()
        {
            // Wiedergabe, Tutorial und Einzelpartie haben keine Lobby zu verlassen.
            // Die Wiedergabe veraendert den Zeitmassstab, darum zuruecksetzen.
            if (_replay != null || _tutorial != null || _session is LocalGameSession)
            {
                Time.timeScale = 1f;
                ReturnToMainMenuScene();
                return;
            }

            try
            {
                // A failed leave is only logged, so the player still reaches the main menu.
                await _matchFlow.LeaveAsync();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[GameSession] Lobby konnte nicht verlassen werden: {exception.Message}");
            }

            ReturnToMainMenuScene();
        }

        /// <summary>
        /// Ends any loading without success first so the loading screen does not stay over the
        /// menu, then loads MainMenu additively and unloads GameScene.
        /// </summary>
        private void ReturnToMainMenuScene()
        {
            EndLoading(false);
            worldRenderer.UnloadMapVisuals();
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu", UnityEngine.SceneManagement.LoadSceneMode.Additive);
            UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync("GameScene");
        }

        /// <summary>
        /// Ignored before the match runs; opening the menu moves focus to its default entry.
        /// </summary>
        private void OnMenuPressed()
        {
            if (!_started)
            {
                return;
            }

            ingameHud.PauseMenu.Toggle();

            if (ingameHud.PauseMenu.IsOpen)
            {
                ingameHud.PauseMenu.FocusDefault();
            }
        }

        /// <summary>
        /// Locking IntentBuilder input while the pause menu is open also hides the crosshair, which
        /// checks InputLocked.
        /// </summary>
        private void OnPauseMenuOpenChanged(bool isOpen)
        {
            _intentBuilder.InputLocked = isOpen;
        }

        // Setzt Teamfarbe und Zuschaueranzeige fuer die gezeigte Basis.
        private void ApplyShownPlayer(byte shownBaseId)
        {
            // Skips work when the base is unchanged and ignores 0, which means no base was found.
            if (shownBaseId == _shownBaseId || shownBaseId == 0)
            {
                return;
            }

            _shownBaseId = shownBaseId;

            ingameHud.SetTeamColor(MatchData.Instance.colors[shownBaseId - 1]);

            // Outside a replay the own base needs no spectator label; in a replay even the
            // followed base gets a name and colour.
            if (shownBaseId == _localPlayerId && _replay == null)
            {
                ingameHud.SetSpectating(null, default);
            }
            else
            {
                // Fremde Basis oder Wiedergabe: Name und Farbe des gezeigten Spielers.
                PlayerData player = MatchData.Instance.PlayerData[shownBaseId - 1];
                ingameHud.SetSpectating(player.Name, MatchData.Instance.colors[shownBaseId - 1]);
            }
        }

        /// <summary>
        /// Outside a replay the key only changes the spectated base while the local base has no
        /// hero; LateUpdate then uses it only if the base is eliminated rather than awaiting
        /// respawn.
        /// </summary>
        private void OnSwitchHellmetPressed()
        {
            if (!_started || _localPlayerId == 0)
            {
                return;
            }

            // Im Wiedergabebild wechselt die Taste zum naechsten Spieler.
            if (_replay != null)
            {
                FollowNextReplayPlayer();
                return;
            }

            World state = _stateData[(_tickDriver.CurrentTick + 1023) % 1024];
            if (state == null)
            {
                return;
            }

            BaseState playerBase = default;
            state.GetBaseById((byte)_localPlayerId, ref playerBase);

            if (playerBase._activeHellmetIndex != -1)
            {
                return; // Zusehen nur ohne eigenen Helden.
            }

            _spectatedBaseId = NextSpectatableBaseId(state, _spectatedBaseId);
        }

        /// <summary>
        /// Keeps the current spectated base while it still has an active hero, otherwise moves on
        /// to the next one.
        /// </summary>
        private byte ResolveSpectatedBaseId(World state)
        {
            BaseState candidate = default;
            if (_spectatedBaseId != 0)
            {
                state.GetBaseById(_spectatedBaseId, ref candidate);
                if (candidate._activeHellmetIndex != -1)
                {
                    return _spectatedBaseId;
                }
            }

            return NextSpectatableBaseId(state, _spectatedBaseId);
        }

        // Naechste Basis (nach id 1..baseCount) mit einem aktiven Helden -- eigene ausgenommen.
        private byte NextSpectatableBaseId(World state, byte afterBaseId)
        {
            // A zero or negative base count gives 0, meaning nothing to watch.
            var baseCount = state._baseCount;
            if (baseCount <= 0)
            {
                return 0;
            }

            for (var offset = 1; offset <= baseCount; offset++)
            {
                // Walks the ids cyclically after afterBaseId: with 4 bases and afterBaseId 3 it
                // tries 4, 1, 2, 3, and afterBaseId 0 tries 1 to 4. The local base is skipped and
                // the first base with a hero wins.
                var candidateId = (byte)(((afterBaseId + offset - 1) % baseCount) + 1);
                if (candidateId == _localPlayerId)
                {
                    continue;
                }

                BaseState candidate = default;
                state.GetBaseById(candidateId, ref candidate);
                if (candidate._activeHellmetIndex != -1)
                {
                    return candidateId;
                }
            }

            return 0;
        }

        /// <summary>
        /// Undoes the subscriptions made in Awake, Start, SetUpMatch and BeginNetworkedSession,
        /// disposes the recorder, restores the time scale after a replay and disconnects;
        /// EndLoading(false) hides a loading screen still owned here.
        /// </summary>
        private void OnDestroy()
        {
            _replayRecorder?.Dispose();
            if (_replay != null)
            {
                Time.timeScale = 1f;
            }

            _tickDriver.OnTick -= OnTick;
            _tickDriver.PostTick -= PostTick;

            _intentBuilder.MenuPressed -= OnMenuPressed;
            _intentBuilder.SwitchHellmetPressed -= OnSwitchHellmetPressed;
            _intentBuilder.UnregisterEvents();

            if (ingameHud != null && ingameHud.PauseMenu != null)
            {
                ingameHud.PauseMenu.OpenStateChanged -= OnPauseMenuOpenChanged;
                ingameHud.PauseMenu.LeaveConfirmed -= Quit;
            }

            _inputHandler.OnInputConnected -= OnInputConnectedNetworked;
            hud.connectButtonClick.RemoveListener(Connect);
            _networkManager.OnClientConnected -= OnServerConnected;
            _networkManager.OnClientDisconnected -= OnServerDisconnected;
            _networkManager.Disconnect();
            endScreen.onQuit.RemoveListener(Quit);

            EndLoading(false);
        }

        /// <summary>
        /// Only sends StartGameMessage to the server; no local state changes here.
        /// </summary>
        public void StartGame()
        {
            _networkManager.SendToServer(new StartGameMessage());
        }

        /// <summary>
        /// Expects text of the form host:port; the part before the first colon becomes the IP, the
        /// next part is parsed as the port, and a networked session begins with it.
        /// </summary>
        public void Connect(string ipPort)
        {
            Debug.Log("Connecting to " + ipPort);

            var split = ipPort.Split(':');
            _connectionInfoProvider.SetGameServerInfo(new GameServerInfo { Ip = split[0], Port = Convert.ToInt32(split[1]) });
            BeginNetworkedSession();
        }

        /// <summary>
        /// Starts a local match from the inspector fields instead of a LocalMatchSetup.
        /// </summary>
        public void StartLocalGame()
        {
            hud.ShowStartButton(false);

            var session = new LocalGameSession(devMapName, devWeaponSet, devOpponentCount, devBotOpponents, devSpectator, 0);
            AttachSession(session);
            session.Begin();
        }

        /// <summary>
        /// Startet die Einzelpartie mit dem, was der Vorbereitungsschirm festgelegt hat --
        /// Karte, Regeln, Gegner und Dauer.
        /// </summary>
        private void StartLocalGame(LocalMatchSetup setup)
        {
            hud.ShowStartButton(false);
            hud.ShowInputDeviceText(false);

            // Ein unbekannter Waffensatz faellt auf den klassischen zurueck.
            var weaponSet = WeaponSets.Exists((WeaponSetId)setup.WeaponSet)
                ? (WeaponSetId)setup.WeaponSet
                : WeaponSetId.Classic;

            // -1 heisst "Unbegrenzt".
            var maxTicks = setup.MatchDurationMinutes == LobbySettingsDto.UnlimitedDuration
                ? LocalGameSession.UnlimitedTicks
                : setup.MatchDurationMinutes > 0
                    ? setup.MatchDurationMinutes * 60 * tickRate
                    : 19200;

            // For maxTicks above: 3 minutes at 64 ticks per second give 11520 ticks; 0 or another
            // non-positive value that is not the unlimited marker uses the fixed 19200.
            var session = new LocalGameSession(setup.MapName, weaponSet,
                setup.HostTeam, setup.BotTeams, setup.FriendlyFire, maxTicks, devSpectator, setup.PlayerName,
                // Startzahl der Helden auf 1 bis 4 begrenzen.
                (byte)Mathf.Clamp(setup.StartElbevo, LobbySettingsDto.MinStartElbevo, LobbySettingsDto.MaxStartElbevo))
            {
                // Die auf dem Vorbereitungsschirm gewaehlte Musik.
                MusicId = setup.MusicId ?? string.Empty
            };

            AttachSession(session);
            session.Begin();
        }

        /// <summary>
        /// The networked session gets the tick driver, both ring buffers and the renderer directly;
        /// connection events are subscribed only here, so other modes never react to them.
        /// </summary>
        private void BeginNetworkedSession()
        {
            var session = new NetworkedGameSession(
                _networkManager, _connectionInfoProvider, _tickDriver, _stateData, _inputData, worldRenderer);
            session.HelloReceived += OnHelloReceived;
            _networked = true;

            // Verbindungsereignisse erst jetzt abonnieren.
            _networkManager.OnClientConnected += OnServerConnected;
            _networkManager.OnClientDisconnected += OnServerDisconnected;

            // If a loading screen is already up, this class takes it over and arms the connect
            // timeout from now; otherwise no connect deadline is set.
            if (_loadingScreen.IsVisible)
            {
                _loadingActive = true;
                _connectDeadline = Time.realtimeSinceStartup + ConnectTimeoutSeconds;
            }

            AttachSession(session);
            session.Begin();
        }

        /// <summary>
        /// Common wiring for every mode: WorldInitialized leads to Init, Started to OnStarted and
        /// GameOver to OnGameOver. Each caller attaches before calling Begin, so the handlers are
        /// in place for whatever Begin raises.
        /// </summary>
        private void AttachSession(IGameSession session)
        {
            _session = session;
            session.WorldInitialized += Init;
            session.Started += OnStarted;
            session.GameOver += OnGameOver;

            // Der Aufzeichner hoert auf die Schnappschuesse der Sitzung.
            session.SnapshotAvailable += OnSnapshotAvailable;
        }

        private void OnSnapshotAvailable(int tick, ReconcileData data)
        {
            _replayRecorder.Record(tick, data);
        }

        /// <summary>
        /// The tutorial director subscribes to WorldInitialized before AttachSession adds Init, so
        /// it is called with the world first.
        /// </summary>
        private void StartTutorial()
        {
            hud.ShowStartButton(false);
            hud.ShowInputDeviceText(false);

            _tutorial = new TutorialDirector(ingameHud);

            var session = new LocalGameSession(TutorialDirector.MapName, WeaponSetId.Classic, 1, false, false, TutorialDirector.MaxTicks);
            session.WorldInitialized += _tutorial.PrepareWorld;

            AttachSession(session);
            session.Begin();
        }

        /// <summary>
        /// The replay goes through the same AttachSession path as live matches; the replay bar
        /// starts visible.
        /// </summary>
        private void StartReplay(ReplayReader reader)
        {
            hud.ShowStartButton(false);
            hud.ShowInputDeviceText(false);

            _replay = new ReplaySession(reader);
            AttachSession(_replay);
            _replay.Begin();

            _replayBarHidden = false;
            ingameHud.ShowReplayBar(true);
        }

        // Hebel der Wiedergabe: Leertaste / Konsolen-Knopf Sued = Pause, Pfeilkreuz links/rechts =
        // ein paar Sekunden zurueck/vor, Pfeilkreuz hoch/runter = die naechste Stufe
        // der Geschwindigkeitsleiter, "." bzw. Konsolen-Knopf West = Einzelbild vor
        // (in der Pause). Taste oder Knopf genuegt. Taste
        // H bzw. Konsolen-Knopf Select = Hebelleiste weg und wieder her.
        private void UpdateReplayControls()
        {
            // Taste ODER Knopf, frisch in diesem Bild gedrückt.
            bool Pressed(ButtonControl key, ButtonControl pad) =>
                (key != null && key.wasPressedThisFrame) || (pad != null && pad.wasPressedThisFrame);

            if (!_started || ingameHud.PauseMenu.IsOpen)
            {
                // Hinter dem Pausenmenue stehen die Hebel still; der Zustand
                // wird trotzdem weiter gemeldet.
                if (_started)
                {
                    ingameHud.SetReplayState(_replayPaused, ReplaySpeeds[_replaySpeedIndex],
                        ReplaySecond(), ReplayLength(), _replay.IsAtEnd);
                }
                return;
            }

            Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
            Gamepad pad = UnityEngine.InputSystem.Gamepad.current;

            if (Pressed(keyboard?.spaceKey, pad?.buttonSouth))
            {
                // Am Ende beginnt die Wiedergabe von vorn.
                if (_replay.IsAtEnd)
                {
                    SeekReplay(_replay.FirstTick);
                }

                _replayPaused = !_replayPaused;
            }

            if (Pressed(keyboard?.leftArrowKey, pad?.dpad.left))
            {
                // Jumps ReplaySeekTicks back from the cursor; the value is passed to Seek as
                // computed, without clamping here.
                SeekReplay(_replay.CursorTick - ReplaySeekTicks);
            }

            if (Pressed(keyboard?.rightArrowKey, pad?.dpad.right))
            {
                SeekReplay(_replay.CursorTick + ReplaySeekTicks);
            }

            if (Pressed(keyboard?.upArrowKey, pad?.dpad.up))
            {
                // Speed steps clamp at both ends of ReplaySpeeds instead of wrapping.
                _replaySpeedIndex = Math.Min(ReplaySpeeds.Length - 1, _replaySpeedIndex + 1);
            }

            if (Pressed(keyboard?.downArrowKey, pad?.dpad.down))
            {
                _replaySpeedIndex = Math.Max(0, _replaySpeedIndex - 1);
            }

            // Einzelbild vor: nur in der Pause.
            if (_replayPaused && Pressed(keyboard?.periodKey, pad?.buttonWest))
            {
                StepReplayFrame();
            }

            if (Pressed(keyboard?.hKey, pad?.selectButton))
            {
                // Only the bar is toggled; the controls keep working while it is hidden.
                _replayBarHidden = !_replayBarHidden;
                ingameHud.ShowReplayBar(!_replayBarHidden);
            }

            // Beim Ende stehen bleiben -- weiterlaufen gäbe es nichts zu simulieren.
            if (_replay.IsAtEnd)
            {
                _replayPaused = true;
            }

            // Pause und Geschwindigkeit ueber den Zeitmassstab.
            Time.timeScale = _replayPaused ? 0f : ReplaySpeeds[_replaySpeedIndex];
            ingameHud.SetReplayState(_replayPaused, ReplaySpeeds[_replaySpeedIndex],
                ReplaySecond(), ReplayLength(), _replay.IsAtEnd);
        }

        /// <summary>
        /// Playback position in whole seconds from the first tick, with the cursor capped at the
        /// last tick and the result kept at 0 or more: first 100, last 6500, cursor 7000 at 64
        /// ticks per second gives 6400 / 64 = 100.
        /// </summary>
        private int ReplaySecond() =>
            Math.Max(0, Math.Min(_replay.CursorTick, _replay.LastTick) - _replay.FirstTick) / tickRate;

        /// <summary>
        /// Length of the recording in whole seconds, truncated.
        /// </summary>
        private int ReplayLength() => (_replay.LastTick - _replay.FirstTick) / tickRate;

        // Springt an den Tick; in der Pause wird das Bild neu gezeichnet.
        private void SeekReplay(int tick)
        {
            // While playing, the next regular tick shows the new position; while paused,
            // StepReplayFrame redraws it at once.
            _replay.Seek(tick);
            if (_replayPaused)
            {
                StepReplayFrame();
            }
        }

        // Fuehrt den letzten Tick erneut aus, damit das Bild den aktuellen Stand zeigt.
        private void StepReplayFrame()
        {
            // Re-runs OnTick for the tick before CurrentTick, which copies its source slot again
            // and steps it; nothing runs before tick 1.
            var lastTick = _tickDriver.CurrentTick - 1;
            if (lastTick < 1)
            {
                return;
            }

            OnTick(lastTick, _tickDriver.TickDelta);
        }

        // Wechselt in der Wiedergabe zum naechsten Spieler.
        private void FollowNextReplayPlayer()
        {
            // Cycles the followed base by changing the local player id itself: with 4 bases, 2
            // becomes 3 and 4 becomes 1. The spectated base is cleared and MatchData follows so
            // HUD lookups use the new base.
            World state = _stateData[(_tickDriver.CurrentTick + 1023) % 1024];
            var baseCount = state?._baseCount ?? 0;
            if (baseCount <= 0)
            {
                return;
            }

            _localPlayerId = _localPlayerId % baseCount + 1;
            _spectatedBaseId = 0;
            MatchData.Instance.LocalBaseId = (byte)_localPlayerId;
        }

        /// <summary>
        /// Builds a SendGameInitMessage from the world and lobby data, one InitPlayerData per base
        /// with ids 1 to baseCount, and starts the recorder with it and the local id.
        /// </summary>
        private void StartReplayRecording(World world, int playerId)
        {
            var initBaseStates = new InitPlayerData[world._baseCount];
            var allPlayerData = MatchData.Instance ? MatchData.Instance.PlayerData : null;
            for (var i = 0; i < initBaseStates.Length; i++)
            {
                // Lobby data is matched by id; a base without an entry, or a missing MatchData,
                // gets default values.
                var data = allPlayerData?.Find(p => p.Id == i + 1) ?? default;
                initBaseStates[i] = new InitPlayerData
                {
                    _id = (byte)(i + 1),
                    _team = world._teamOfBase[i + 1],
                    _isBot = data.IsBot,
                    _playerName = data.Name,
                    _helmetName = data.HelmetName,
                    _faceName = data.FaceName,
                    _bodyName = data.BodyName,
                    _legsName = data.LegsName,
                    _platformName = data.PlatformName,
                    _houseName = data.HouseName,
                };
            }

            var initMessage = new SendGameInitMessage(
                _session.MapName,
                initBaseStates,
                world._startElbevo,
                (byte)playerId,
                world._weaponSetId,
                world._maxTicks,
                world._friendlyFire,
                _session.MusicId);
            _replayRecorder.Start(initMessage, (byte)playerId);
        }

        /// <summary>
        /// The final state is drawn and the recording closed before ticking stops and the end
        /// screen appears; clearing _started halts the per-frame HUD updates in LateUpdate.
        /// </summary>
        private void OnGameOver(MatchResult result)
        {
            // Letzten Stand noch zeichnen, bevor der Endbildschirm erscheint.
            var final = _session.FlushFinalState();
            if (final != null)
            {
                worldRenderer.ApplyWorld(final);
            }

            _replayRecorder.Finish(result.WinnerId, result.Reason, result.Scores);

            _tutorial?.Complete(result);

            _tickDriver.SetRunning(false);
            _started = false;

            HideAim();

            endScreen.ShowResult(result, _localPlayerId);
        }

        private void OnHelloReceived()
        {
            hud.SwitchToStartButton();
        }

        /// <summary>
        /// Only records the request; the match starts once the local load is also complete.
        /// </summary>
        private void OnStarted()
        {
            _startRequested = true;
            TryStartMatch();
        }

        /// <summary>
        /// Needs both the session's start and the local load; whichever arrives second starts
        /// ticking, enables the Player action map and closes the loading screen as successful.
        /// _started makes repeated calls no-ops.
        /// </summary>
        private void TryStartMatch()
        {
            if (_started || !_startRequested || !_localLoadComplete)
            {
                return;
            }

            _tickDriver.SetRunning(true);
            _started = true;
            _inputHandler.PlayerInput?.actions.FindActionMap("Player", false)?.Enable();

            EndLoading(true);
        }

        /// <summary>
        /// Handler of the session's WorldInitialized; an exception from SetUpMatch still propagates
        /// after BeginLoading in the finally block has run.
        /// </summary>
        private void Init(World world, int playerId)
        {
            try
            {
                SetUpMatch(world, playerId);
            }
            finally
            {
                // Immer auf den Ladeschirm uebergehen -- auch wenn das Einrichten scheitert,
                // muss das Spiel schliessbar bleiben statt mit einem schwarzen Bild stehen.
                BeginLoading(world);
            }
        }

        /// <summary>
        /// Richtet die Partie ein: Simulationsspiegel, Aufzeichnung und Bildwelt.
        /// Ausgelagert, damit ein Fehler hier den Ladeschirm nicht haengen laesst.
        /// </summary>
        private void SetUpMatch(World world, int playerId)
        {
            // Set first because StartReplayRecording and IntentBuilder.Init read it.
            _localPlayerId = playerId;

            // Wiedergabe und Tutorial werden nicht aufgezeichnet.
            if (_replay == null && _tutorial == null)
            {
                StartReplayRecording(world, playerId);
            }

            MatchData.Instance.LocalBaseId = (byte)playerId;

            // Every slot gets its own clone up front so OnTick only copies into existing worlds;
            // each intent starts marked with tick -1.
            for (var i = 0; i < _stateData.Length; i++)
            {
                _stateData[i] = world.Clone(-1);
                _inputData[i] = new Intent { _tick = -1 };
            }

            worldRenderer.Init(world, _session.MapName, _session.MusicId);
            ingameHud.BuildMinimap(world);
            worldRenderer.ApplyWorld(world);

            // The HUD colour uses the 1-based player id as index id - 1.
            ingameHud.Init(MatchData.Instance.colors[playerId - 1],
                new int?[] { 100, 100, null, null }, 0);

            ingameHud.BuildWheel.SetWeaponSet(world._weaponSet);
            // IntentBuilder gets input, player id and build wheel here; its events and the pause
            // menu events are subscribed per match and removed in OnDestroy.
            _intentBuilder.Init(_inputHandler.PlayerInput, _localPlayerId, ingameHud.BuildWheel);
            _intentBuilder.MenuPressed += OnMenuPressed;
            _intentBuilder.SwitchHellmetPressed += OnSwitchHellmetPressed;
            ingameHud.PauseMenu.OpenStateChanged += OnPauseMenuOpenChanged;
            ingameHud.PauseMenu.LeaveConfirmed += Quit;
        }

        /// <summary>
        /// Spielwelt ist aufgebaut -- jetzt auf Kulisse und Netz warten,
        /// mit dem Ladeschirm ueber der noch nicht fertigen Karte.
        /// </summary>
        private void BeginLoading(World world)
        {
            // Resets the per-load flags so a repeated Init restarts loading; an earlier loading
            // coroutine is stopped before the new one starts.
            _worldInitialized = true;
            _localLoadComplete = false;
            _readyNotified = false;

            if (!_loadingScreen.IsVisible)
            {
                _loadingScreen.Show();
            }

            _loadingActive = true;
            _loadingScreen.SetMap(_session.MapName);
            _loadingScreen.SetPlayers(BuildLoadingScreenPlayers(world));
            ShowTrackOnLoadingScreen(_session.MapName, _session.MusicId);
            _loadingScreen.SetStatus(Localization.Get("loading.status.loadingmap"), 0.25f);

            if (_loadingRoutine != null)
            {
                StopCoroutine(_loadingRoutine);
            }

            _loadingRoutine = StartCoroutine(RunLoading(world));
        }

        /// <summary>
        /// Shows the chosen track at once if it loads; otherwise falls back to the map theme's
        /// default track, loaded asynchronously.
        /// </summary>
        private void ShowTrackOnLoadingScreen(string mapName, string musicId)
        {
            // Gewaehlte Musik bekannt? Dann sofort Titel und Komponist zeigen.
            MusicTrack chosenTrack = MusicTrack.Load(musicId);
            if (chosenTrack)
            {
                _loadingScreen.SetTrack(chosenTrack.Title, chosenTrack.Composer);
                return;
            }

            // Sonst die Standardmusik des Kartenthemas nachladen.
            var themeLoad = MapTheme.LoadAsync(mapName);
            if (themeLoad == null)
            {
                return;
            }

            // The callback can fire after loading ended or the map changed, so it checks both
            // before touching the loading screen.
            themeLoad.completed += _ =>
            {
                if (!_loadingActive || _session == null || _session.MapName != mapName)
                {
                    // Ladeschirm schon zu oder andere Karte -- nichts zu zeigen.
                    return;
                }

                var theme = themeLoad.asset as MapTheme;
                MusicTrack track = theme ? theme.DefaultTrack : null;
                if (track)
                {
                    _loadingScreen.SetTrack(track.Title, track.Composer);
                }
            };
        }

        /// <summary>
        /// Coroutine with three phases on the progress bar: map visuals from 0.25 to 0.65, warm-up
        /// frames from 0.65 to 0.8, and for networked matches waiting for players at 0.95. At the
        /// end the local load counts as complete, the session is told through NotifyLoaded and
        /// TryStartMatch runs.
        /// </summary>
        private IEnumerator RunLoading(World world)
        {
            var loadingMap = Localization.Get("loading.status.loadingmap");

            var mapDeadline = Time.realtimeSinceStartup + MapLoadTimeoutSeconds;
            while (!worldRenderer.MapVisualsReady && Time.realtimeSinceStartup < mapDeadline)
            {
                // Example: map progress 0.5 shows 0.45.
                _loadingScreen.SetStatus(loadingMap, Mathf.Lerp(0.25f, 0.65f, worldRenderer.MapVisualsProgress));
                yield return null;
            }

            // A timeout only logs; loading continues without finished visuals.
            if (!worldRenderer.MapVisualsReady)
            {
                Debug.LogWarning($"[GameSession] Die Kulisse ist nach {MapLoadTimeoutSeconds} s noch nicht geladen -- die Partie startet trotzdem.");
            }

            FocusCameraOnLocalHellmet(world);

            // Ein paar Bilder abwarten, bevor die erste Simulationsstufe laeuft.
            var preparing = Localization.Get("loading.status.preparing");
            for (var frame = 0; frame < WarmupFrames; frame++)
            {
                // Frame 0 shows 0.66875 and the last frame 0.8.
                _loadingScreen.SetStatus(preparing,
                    Mathf.Lerp(0.65f, 0.8f, (frame + 1f) / WarmupFrames));
                yield return null;
            }

            // Cleared here so a later EndLoading finds no coroutine to stop.
            _loadingRoutine = null;

            _localLoadComplete = true;
            _session.NotifyLoaded();

            if (_networked)
            {
                _readyNotified = true;
                // Arms the start timeout from now; CheckLoadingTimeouts fails the load if the
                // match has not started by then.
                _startDeadline = Time.realtimeSinceStartup + StartTimeoutSeconds;
                _loadingScreen.SetStatus(Localization.Get("loading.status.waitingplayers"), 0.95f);
            }

            TryStartMatch();
        }

        /// <summary>
        /// Points the camera at the local active hero before the first tick; does nothing without a
        /// camera manager, before the player id is set, or when the base has no active hero.
        /// </summary>
        private void FocusCameraOnLocalHellmet(World world)
        {
            if (!CameraManager.Instance || _localPlayerId == 0)
            {
                return;
            }

            BaseState localBase = default;
            world.GetBaseById((byte)_localPlayerId, ref localBase);

            if (localBase._activeHellmetIndex < 0 || localBase._hellmetIds == null)
            {
                return; // Kein aktiver Held.
            }

            CameraManager.Instance.SetObservingHellmet(localBase._hellmetIds[localBase._activeHellmetIndex]);
        }

        /// <summary>
        /// One entry per base, ids 1 to baseCount. Team falls back to the base id when _teamOfBase
        /// is missing or too short, a base counts as a bot if either the world or the lobby says
        /// so, and colours repeat by index: with 3 colours base 4 gets the first one.
        /// </summary>
        private List<LoadingScreenPlayer> BuildLoadingScreenPlayers(World world)
        {
            var players = new List<LoadingScreenPlayer>(world._baseCount);
            List<PlayerData> allPlayers = MatchData.Instance ? MatchData.Instance.PlayerData : null;
            Color[] colors = MatchData.Instance ? MatchData.Instance.colors : null;

            for (var i = 0; i < world._baseCount; i++)
            {
                var baseId = (byte)(i + 1);
                PlayerData data = FindPlayerData(allPlayers, baseId, i);

                players.Add(new LoadingScreenPlayer
                {
                    BaseId = baseId,
                    Name = data.Name,
                    Team = world._teamOfBase != null && baseId < world._teamOfBase.Length
                        ? world._teamOfBase[baseId]
                        : baseId,
                    IsBot = world.IsBot(baseId) || data.IsBot,
                    IsLocal = baseId == _localPlayerId,
                    Color = colors != null && colors.Length > 0 ? colors[i % colors.Length] : Color.white,
                });
            }

            return players;
        }

        /// <summary>
        /// Prefers the entry whose Id matches the base, then the entry at the same list position,
        /// then a default PlayerData.
        /// </summary>
        private static PlayerData FindPlayerData(List<PlayerData> playerData, byte baseId, int index)
        {
            if (playerData != null)
            {
                foreach (var data in playerData)
                {
                    if (data.Id == baseId)
                    {
                        return data;
                    }
                }

                if (index < playerData.Count)
                {
                    return playerData[index];
                }
            }

            return default;
        }

        /// <summary>
        /// Only updates the status while loading and before the world has arrived; later connects
        /// change nothing here.
        /// </summary>
        private void OnServerConnected(int connectionId)
        {
            if (!_loadingActive || _worldInitialized)
            {
                return;
            }

            _loadingScreen.SetStatus(Localization.Get("loading.status.waitingplayers"), 0.15f);
        }

        /// <summary>
        /// Has effect only while loading is active, because FailLoading returns otherwise.
        /// </summary>
        private void OnServerDisconnected(int connectionId)
        {
            FailLoading(Localization.Get("loading.error.disconnected"));
        }

        /// <summary>
        /// Only networked sessions that are loading and not yet started are timed. The connect
        /// deadline applies until the world arrives and only when armed; the start deadline only
        /// after RunLoading armed it.
        /// </summary>
        private void CheckLoadingTimeouts()
        {
            if (!_loadingActive || _started || !_networked)
            {
                return;
            }

            var now = Time.realtimeSinceStartup;

            if (!_worldInitialized && _connectDeadline > 0f && now > _connectDeadline)
            {
                FailLoading(Localization.Get("loading.error.timeout"));
                return;
            }

            if (_readyNotified && now > _startDeadline)
            {
                FailLoading(Localization.Get("loading.error.stuck"));
            }
        }

        /// <summary>
        /// Ends loading without success and shows an error box with Quit as its action; a second
        /// failure afterwards is ignored since loading is no longer active.
        /// </summary>
        private void FailLoading(string message)
        {
            if (!_loadingActive)
            {
                return;
            }

            Debug.LogWarning($"[GameSession] Laden abgebrochen: {message}");
            EndLoading(false);

            _confirmationBox.Show(
                Localization.Get("loading.error.title"),
                message,
                ConfirmationSeverity.Error,
                Quit,
                null,
                "OK",
                "CANCEL");
        }

        /// <summary>
        /// Always stops a running loading coroutine, even when loading is no longer active; the
        /// screen itself is hidden only once, guarded by _loadingActive, and on success the bar is
        /// set to full first.
        /// </summary>
        private void EndLoading(bool succeeded)
        {
            if (_loadingRoutine != null)
            {
                StopCoroutine(_loadingRoutine);
                _loadingRoutine = null;
            }

            if (!_loadingActive)
            {
                return;
            }

            _loadingActive = false;

            if (succeeded)
            {
                _loadingScreen.SetStatus(Localization.Get("loading.status.ready"), 1f);
            }

            _loadingScreen.Hide();
        }

        /// <summary>
        /// One simulation step: PreTick on the session, copy the previous slot into this tick's
        /// slot with the new tick number, collect local input from that world and the camera, let
        /// the session step it, store the intent in the same slot and hand the result to the
        /// renderer. StepReplayFrame also calls this directly to redraw a paused replay.
        /// </summary>
        public void OnTick(int tick, float deltaTime)
        {
            _session.PreTick(tick);

            World state = _stateData[(tick + 1023) % 1024];
            World newState = _stateData[tick % 1024];
            newState.CopyFrom(state, tick);

            Intent intent = _intentBuilder.CollectInput(newState, cam);
            _session.DoStep(newState, intent);
            _inputData[tick % 1024] = intent;

            worldRenderer.ApplyWorld(newState);
            worldRenderer.ExecuteOwnEvents(newState, _localPlayerId,
                _session is LocalGameSession || _session is ReplaySession);
        }

        /// <summary>
        /// Forwards the end of each tick to the session.
        /// </summary>
        public void PostTick(int tick, float deltaTime)
        {
            _session.PostTick(tick);
        }
    }
}
