using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Simulation;
using Elbevo.Game;
using Elbevo.Game.Gameplay;
using Elbevo.Game.Utils;
using Elbevo.Host;
using Elbevo.Networking;
using Elbevo.Replays;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.UI.Screens;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using World = Elbevo.Core.ECS.Entities.World;
using Xunit;
using static Elbevo.Tests.HostRun;

namespace Elbevo.Tests.Game
{
    /// <summary>
    /// The game scene through the host's scenes, entered as the player enters it: the lobby panel, the Help tab's
    /// tutorial, the Replays tab. Matches last the lobby's shortest duration and run at ten ticks a frame (Fast).
    /// Logs are captured; no exception may be logged.
    /// </summary>
    [Collection("Engine")]
    public class GameSceneTests : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        public GameSceneTests() => Console.SetOut(_log);

        public void Dispose()
        {
            Console.SetOut(_console);
            Time.timeScale = 1f;
        }

        private static void Fast(float gameSeconds) => Run(gameSeconds, 10f / 64f);

        private void AssertNoException()
        {
            var log = _log.ToString();
            var at = log.IndexOf("Exception:", StringComparison.Ordinal);
            Assert.True(at < 0, at < 0 ? null : log.Substring(at, Math.Min(1500, log.Length - at)));
        }

        /// <summary>Menu, lobby panel (Limbo, or the next map), three bots, start.</summary>
        private static void StartLocalMatch(bool nextMap = false)
        {
            StartToMenu();
            Click("hostButton", 3f);
            if (nextMap) Click("mapNextButton");
            Click("confirmCreateLobbyButton", 3f);
            Click("startGameButton", 0.05f);
        }

        private static Vector3 Observed()
        {
            Assert.True(CameraManager.Instance.TryGetObservedPosition(out var position));
            return position;
        }

        private static void InMenu()
        {
            Assert.True(Loaded(Scenes.MainMenu));
            Assert.False(Loaded(Scenes.Game));
            Run(3f);
            Shows("PLAY");
        }

        [Fact]
        public void LocalMatchVsBots_PlayerActs_EndScreen_ThenTheReplayIsWatchedFromTheReplaysTab()
        {
            StartLocalMatch();
            Shows("Preparing match");   // the loading screen: map, players, progress
            Shows("LIMBO");
            Run(1f);
            Assert.DoesNotContain("Preparing match", Text);
            Shows("Respawns");
            Assert.True(Loaded("Assets/Scenes/Maps/Limbo.unity"));

            // WorldRenderer.Init drew the map's terrain from its heights; the scenery's cut-out removed cells.
            byte[,] heights = Elbevo.Networking.Sessions.WorldFactory.Build("Limbo", 4, 1, WeaponSetId.Classic, -1)._heightMap;
            int width = heights.GetLength(0), depth = heights.GetLength(1);
            var terrain = UnityEngine.Object.FindFirstObjectByType<MapRenderer>().TerrainRenderer;
            Mesh mesh = terrain.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(width * depth, mesh.vertices.Length);
            Assert.Equal(heights[7, 5] / 8f, mesh.vertices[5 * width + 7].y);
            Assert.InRange(mesh.triangles.Length, 6, (width - 1) * (depth - 1) * 6 - 6);
            var block = new MaterialPropertyBlock();
            terrain.GetPropertyBlock(block);
            Assert.NotNull(block.GetTexture(Shader.PropertyToID("_WalkMask")));

            var music = UnityEngine.Object.FindFirstObjectByType<AudioPlayer>();
            Assert.True(music.MusicIsPlaying);

            // Moves: the camera follows the observed hellmet forward.
            var start = Observed();
            Driver.Press("<Keyboard>/w");
            Run(1f);
            Driver.Release("<Keyboard>/w");
            Assert.True(Observed().z > start.z + 1f);

            // Build wheel: held Shift opens it at the mouse, aiming up and releasing picks an order.
            Driver.SetValue("<Mouse>/position", 960, 540);
            Driver.Press("<Keyboard>/leftShift");
            Run(0.2f);
            Driver.SetValue("<Mouse>/position", 960, 300);
            Run(0.2f);
            Driver.Release("<Keyboard>/leftShift");
            Run(0.2f);
            Assert.DoesNotContain("No build order", Text);
            Key("<Mouse>/leftButton");

            // Bots play until one team is left or the clock runs out: the end screen with every player's score.
            Fast(300f);
            Shows("Spieler 2");
            Shows("Spieler 4");
            AssertNoException();
            Click("quitButton", 0.5f);
            InMenu();
            Assert.False(Loaded("Assets/Scenes/Maps/Limbo.unity"));

            // The Replays tab lists the match; Watch plays it with pause, frame step, seek and speed.
            Click("navReplaysButton", 3f);
            Shows("Limbo");
            Click("Watch", 1f);
            Assert.True(Loaded("Assets/Scenes/Maps/Limbo.unity"));
            Assert.Equal(1f, Time.timeScale);
            Key();
            Assert.Equal(0f, Time.timeScale);
            var paused = Text;
            Key("<Keyboard>/period");
            Key("<Keyboard>/rightArrow");
            Assert.NotEqual(paused, Text);
            Key();
            Key("<Keyboard>/upArrow");
            Assert.Equal(2f, Time.timeScale);
            AssertNoException();
        }

        /// <summary>
        /// The player's actions in a local match and what the HUD shows of them: the music volume from the settings
        /// slider on the mixer, crosshair, squad of two and hellmet switch, carry with the throw preview, the
        /// vehicle order on the build wheel with its ghost, the boxes thrown onto the platform and cashed in for a
        /// tank, entered, fired from; the minimap baked from the map, with its markers.
        /// </summary>
        [Fact]
        public void LocalMatch_PlayerCarriesThrowsOrdersBuildsATankEntersAndFires_HudShowsIt()
        {
            StartToMenu();
            Click("settingsButton", 3f);
            Click("navAudioButton");
            Assert.True(Driver.Set("musicVolumeSlider", "0.3"));
            Click("closeSettingsButton", 3f);
            Click("hostButton", 3f);
            Click("confirmCreateLobbyButton", 3f);
            Click("startGameButton", 1f);
            var mixer = typeof(AudioPlayer).GetField("mixer", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(UnityEngine.Object.FindFirstObjectByType<AudioPlayer>());
            var volumes = (System.Collections.Generic.Dictionary<string, float>)mixer.GetType()
                .GetField("_values", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(mixer);
            Assert.Equal(20f * Mathf.Log10(0.3f), volumes["music"], 3);

            Assert.False(Driver.Find("crosshair").ClassListContains("crosshair--hidden"));
            Assert.Equal(2, Driver.Find("state").Children().Count(c => c.resolvedStyle.display != UnityEngine.UIElements.DisplayStyle.None));
            Assert.NotNull(((UnityEngine.UIElements.Image)Driver.Find("minimapTerrain")).image);   // the map baked
            Assert.Contains(Driver.Find("minimapContent").Children(), m => m.ClassListContains("minimap-marker"));   // bases, boxes, players
            var first = Pilot.Me()._id;
            Key("<Keyboard>/tab");
            Assert.NotEqual(first, Pilot.Me()._id);

            Pilot.PickUpBox();
            Assert.True(ThrowPreviewShown, "no throw preview while carrying");
            Pilot.Order(BoxBuildType.Multishot);
            Assert.True(BuildGhostShown, "no build ghost for the open order");
            for (int i = 0; i < 8 && Pilot.Tank() == null; i++)
            {
                if (Pilot.Base(1).OrderComplete()) Pilot.CashIn();
                else
                {
                    if (Pilot.Me()._carryingBoxId == 0) Pilot.PickUpBox();
                    Pilot.ThrowOntoPlatform();
                }
            }
            Assert.NotNull(Pilot.Tank());

            Pilot.Walk(Pilot.Tank().Value, 1.5f);
            Key("<Keyboard>/r");
            var tank = Pilot.Me()._vehicleId;
            Assert.NotEqual(0, tank);
            Driver.Press("<Mouse>/leftButton");
            Pilot.Until(() => Pilot.World()._hitScanEvents.Any(e => e._sourceVehicleId == tank), 3f, 1f / 64f);   // every tick
            Driver.Release("<Mouse>/leftButton");
            AssertNoException();
        }

        [Fact]
        public void PauseMenu_ContinueSettingsAndLeaveWithConfirmation()
        {
            StartLocalMatch(nextMap: true);
            Run(1f);
            Key("<Keyboard>/escape");
            Shows("Leave game");
            Click("continueButton");
            Assert.DoesNotContain("Leave game", Text);

            Key("<Keyboard>/escape");
            Click("pauseSettingsButton");
            Click("closePauseSettingsButton");
            Click("leaveGameButton");
            Key("<Keyboard>/enter");                                        // the dialog's focused Leave
            Run(0.5f);
            InMenu();
            AssertNoException();
        }

        [Fact]
        public void Tutorial_FromTheHelpTab_PlayedThroughAllSteps_IsKeptAsCompleted()
        {
            var dataPath = StartToMenu();
            Click("navHelpButton", 3f);
            Click("Start tutorial", 1f);
            Assert.True(Loaded("Assets/Scenes/Maps/Tutorial.unity"));
            Assert.Equal("Step 1 of 14", StepLabel);
            Pilot.Walk(new Vector2(16f, 16f), 0.5f);                       // Move
            Key("<Keyboard>/q");                                            // Camera
            Pilot.PickUpBox();                                              // Pickup: the throw preview shows the arc
            Assert.True(ThrowPreviewShown, "no throw preview while carrying");
            Pilot.Order(BoxBuildType.Box);                                  // Order: the ghost shows the open slot
            Assert.True(BuildGhostShown, "no build ghost for the open order");
            Pilot.ThrowOntoPlatform();                                      // Place
            Pilot.CashIn();                                                 // Smash
            Pilot.Walk(Pilot.Item(), 0.3f);                                 // Weapon
            Shows("40");                                                    // the rifle's ammo in the HUD
            Pilot.Order(BoxBuildType.Shield);                               // SquadOrder
            Pilot.PickUpBox();                                              // SquadBuild: two boxes and the cash-in
            Pilot.ThrowOntoPlatform();
            Pilot.PickUpBox();
            Pilot.ThrowOntoPlatform();
            Pilot.CashIn();
            Assert.Equal(2, Pilot.Base(1)._hellmetCount);
            Pilot.Order(BoxBuildType.Box);                                  // Arm: the squad member builds and arms itself
            Pilot.Walk(new Vector2(20f, 24f), 0.5f);
            Pilot.Until(() => Pilot.AllArmed(), 40f);
            var first = Pilot.Me()._id;
            Key("<Keyboard>/tab");                                          // Switch
            Assert.NotEqual(first, Pilot.Me()._id);
            Pilot.Shoot(() => Pilot.Enemy(), () => Pilot.Base(1)._kills >= 1); // Target
            Assert.True(UnityEngine.Object.FindFirstObjectByType<AudioPlayer>().MusicIntensity > 0f, "the music took no heat from the fight");
            Pilot.Walk(new Vector2(30f, 13f), 0.5f);                        // House
            Pilot.Shoot(() => new Vector2(43f, 16f), () => !Pilot.Base(2).HasStandingHouse);
            Pilot.Shoot(() => Pilot.Enemy(), () => Loaded(Scenes.Game) && Text.Contains("SIEG!")); // Finish
            Assert.Equal(1, PlayerPrefs.GetInt("tutorial.completed"));
            Shows("Tutorial complete");
            AssertNoException();

            // Kept: a new start on the same data no longer offers the tutorial.
            Click("quitButton", 0.5f);
            InMenu();
            Start(dataPath);
            Key();
            Run(3f);
            Assert.Equal(1, PlayerPrefs.GetInt("tutorial.completed"));
            Assert.DoesNotContain("NO", Text.Split('\n'));
            Shows("PLAY");
        }

        private static string StepLabel => ((UnityEngine.UIElements.Label)Driver.Find("tutorialStepLabel")).text;

        private static bool ThrowPreviewShown => UnityEngine.Object.FindObjectsByType<BoxThrowPreview>(FindObjectsSortMode.None)
            .Any(p => p.GetComponentsInChildren<Transform>().Length > 1);

        private static bool BuildGhostShown => UnityEngine.Object.FindObjectsByType<BuildOrderGhost>(FindObjectsSortMode.None)
            .Any(g => g.GetComponentsInChildren<Transform>().Length > 1);

        [Fact]
        public void DebugHud_StartsLocalDevMatch()
        {
            Start(null, "--offline", "--scene", Scenes.Game);
            Key();
            Click("startButton", 1f);
            Shows("Respawns");
            Assert.True(Loaded("Assets/Scenes/Maps/Limbo.unity"));
            AssertNoException();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Scenery_AnimatesItsObjects(bool dunes)
        {
            StartLocalMatch(dunes);
            var path = $"Assets/Scenes/Maps/{(dunes ? "Dunes" : "Limbo")}.unity";
            for (int i = 0; i < 60 && !Loaded(path); i++) Driver.Step();
            var behaviours = UnityEngine.SceneManagement.SceneManager.GetSceneByPath(path).GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(true))
                .Where(b => b.GetType().Namespace == "Elbevo.Game" && b is not ColossusFootfall && b is not MapThemeProvider && b is not TerrainCutoutArea && b is not TerrainCutoutCells).ToList();
            // ColossusFootfall is left out: its dust goes through ParticleSystem.Emit, which the stand-in does not draw.
            var before = behaviours.Select(Look).ToList();
            var still = behaviours.ToList();
            for (int i = 0; i < 160 && still.Count > 0; i++)   // 40 s, looked at four times a second
            {
                Run(0.25f);
                still.RemoveAll(b => Look(b) != before[behaviours.IndexOf(b)]);
            }
            Assert.True(still.Count == 0, string.Join(", ", still.Select(b => b.GetType().Name)) + " showed no change");
            if (!dunes)
            {
                // The rift funnel's wall faces in and up, toward the camera that looks down into it.
                Vector3 rimNormal = UnityEngine.Object.FindFirstObjectByType<RiftFunnel>().GetComponent<MeshFilter>().sharedMesh.normals[0];
                Assert.True(rimNormal.x < 0f && rimNormal.y > 0f, $"rim normal {rimNormal}");
            }
            AssertNoException();
        }

        /// <summary>What a scenery script changes below it: poses, activity, meshes, lights, renderer switches and colours.</summary>
        private static string Look(MonoBehaviour behaviour)
        {
            var parts = behaviour.GetComponentsInChildren<Transform>(true)
                .Select(t => $"{t.localPosition}{t.localRotation}{t.localScale}{t.gameObject.activeSelf}")
                .Concat(behaviour.GetComponentsInChildren<MeshFilter>(true).Select(f => $"{(f.sharedMesh ? f.sharedMesh.vertices.Length : -1)}"))
                .Concat(behaviour.GetComponentsInChildren<Light>(true).Select(l => $"{l.intensity}{l.color}{l.enabled}"))
                .Concat(behaviour.GetComponentsInChildren<Renderer>(true).Select(r => $"{r.enabled}{Block(r)}"));
            // Scripts whose work lies outside their own objects: shader globals, the demon they direct.
            if (behaviour is RiftEvent) parts = parts.Append($"{Shader.GetGlobalFloat(Shader.PropertyToID("_RiftIntensity"))}");
            if (behaviour is GroundFog) parts = parts.Append($"{Shader.GetGlobalFloat(Shader.PropertyToID("_FogHoleCount"))}");
            if (behaviour is ColossusDrummer) parts = parts.Append(Look(UnityEngine.Object.FindFirstObjectByType<ColossusDemon>()));
            return string.Join("|", parts);
        }

        private static string Block(Renderer renderer)
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            var values = (System.Collections.IDictionary)typeof(MaterialPropertyBlock).GetField("_values", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(block);
            return string.Join(",", values.Values.Cast<object>());
        }

        /// <summary>A match allocated on a server that never answers: the connect timeout ends the loading with an
        /// error box whose OK returns to the menu.</summary>
        [Fact]
        public void DisconnectWhileLoading_ShowsErrorWhoseConfirmReturnsToTheMenu()
        {
            StartToMenu();
            Service<IConnectionInfoProvider>().SetGameServerInfo(new GameServerInfo { Ip = "127.0.0.1", Port = 1 });
            Service<ILoadingScreen>().Show();   // as UIManager.EnterGame does for an allocated game
            UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(Scenes.Game, UnityEngine.SceneManagement.LoadSceneMode.Additive);
            Run(46f, 0.5f);
            Assert.False(Service<ILoadingScreen>().IsVisible);
            Shows("Connection lost");
            Click("OK", 0.5f);
            InMenu();
        }

        /// <summary>A replay of a map this build does not know: the loading ends with an error box, OK returns.</summary>
        [Fact]
        public void UnreadableReplayAndUnknownMap_AreRefusedBeforeAnyMatchRuns()
        {
            StartLocalMatch();
            Fast(300f);
            Click("quitButton", 3f);
            var replay = ReplayLibrary.List().Single().replayPath;
            var bytes = File.ReadAllBytes(replay);

            // Unreadable after it was listed: the Replays tab refuses it with an error box.
            Click("navReplaysButton", 3f);
            File.WriteAllBytes(replay, new byte[0]);
            Click("Watch", 1f);
            Shows("This replay cannot be played.");
            Click("OK", 0.5f);
            Assert.False(Loaded(Scenes.Game));

            // A map this build does not ship: WorldFactory refuses the name before any world is built.
            var at = bytes.AsSpan().IndexOf(Encoding.UTF8.GetBytes("Limbo"));
            Encoding.UTF8.GetBytes("Limbx").CopyTo(bytes, at);
            File.WriteAllBytes(replay, bytes);
            Click("Watch", 1f);
            Assert.Contains("Unbekannte Karte 'Limbx'", _log.ToString());
            Assert.False(Loaded("Assets/Scenes/Maps/Limbo.unity"));
            Assert.DoesNotContain("Respawns", Text);
        }
    }

    /// <summary>
    /// Plays the local base with the keyboard and mouse as a player does: reads the world the match loop holds
    /// (its newest tick), steers with W/A/S/D against the camera's yaw and aims the mouse at screen points of the
    /// game camera. Two ticks a frame.
    /// </summary>
    internal static class Pilot
    {
        private const float Dt = 2f / 64f;
        private static readonly string[] s_moveKeys = { "<Keyboard>/w", "<Keyboard>/a", "<Keyboard>/s", "<Keyboard>/d" };

        public static World World()
        {
            var session = UnityEngine.Object.FindFirstObjectByType<GameSessionController>();
            var driver = (TickDriver)Field(session, "_tickDriver");
            return ((World[])Field(session, "_stateData"))[(driver.CurrentTick + 1023) % 1024];
        }

        private static object Field(object o, string name) =>
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        public static BaseState Base(byte id)
        {
            BaseState b = default;
            World().GetBaseById(id, ref b);
            return b;
        }

        public static HellmetState Me() => Active(1);

        private static HellmetState Active(byte baseId)
        {
            var b = Base(baseId);
            HellmetState h = default;
            if (b._activeHellmetIndex >= 0) World().GetHellmetById(b._hellmetIds[b._activeHellmetIndex], ref h);
            return h;
        }

        private static Vector2 Flat(System.Numerics.Vector3 v) => new Vector2(v.X, v.Z);

        private static Vector2 Surface => new Vector2(Base(1)._constructionSurface._x, Base(1)._constructionSurface._y);

        public static Vector2 Enemy() => Flat(Active(2)._position);

        /// <summary>The tank beside the own platform, if one stands there.</summary>
        public static Vector2? Tank()
        {
            var w = World();
            return Enumerable.Range(0, w._vehicleCount).Select(i => Flat(w._vehicles[i]._position))
                .Where(v => (v - Surface).magnitude < 10f).Select(v => (Vector2?)v).FirstOrDefault();
        }

        public static Vector2 Item() => Flat(World()._items[0]._position);

        public static bool AllArmed()
        {
            var w = World();
            var b = Base(1);
            for (int i = 0; i < b._hellmetCount; i++)
            {
                HellmetState h = default;
                if (w.GetHellmetById(b._hellmetIds[i], ref h) >= 0 && h._weaponType == WeaponType.None) return false;
            }
            return true;
        }

        public static void Until(Func<bool> done, float seconds, float dt = Dt)
        {
            for (float t = 0; !done(); t += dt)
            {
                Assert.True(t < seconds, $"not reached in {seconds} s; step: {((UnityEngine.UIElements.Label)Driver.Find("tutorialStepLabel")).text}");
                Driver.Step(dt);
            }
        }

        /// <summary>Holds the W/A/S/D keys nearest to the world direction (none for zero).</summary>
        private static void Steer(Vector2 direction)
        {
            float yaw = CameraManager.Instance.GameCamera.transform.eulerAngles.y * Mathf.Deg2Rad;
            var d = direction.normalized;
            var stick = new Vector2(d.x * Mathf.Cos(yaw) - d.y * Mathf.Sin(yaw), d.x * Mathf.Sin(yaw) + d.y * Mathf.Cos(yaw));
            bool[] held = { stick.y > 0.38f, stick.x < -0.38f, stick.y < -0.38f, stick.x > 0.38f };
            for (int i = 0; i < 4; i++) Driver.SetValue(s_moveKeys[i], held[i] ? 1f : 0f);
        }

        public static void Walk(Vector2 goal, float within)
        {
            Until(() =>
            {
                var way = goal - Flat(Me()._position);
                Steer(way.magnitude <= within ? Vector2.zero : way);
                return way.magnitude <= within;
            }, 20f);
            Driver.Step(Dt);
        }

        /// <summary>Points the mouse at a ground point (on the aim plane one unit above the feet).</summary>
        private static void Aim(Vector2 at)
        {
            var screen = CameraManager.Instance.GameCamera.WorldToScreenPoint(new Vector3(at.x, Me()._position.Y + 1f, at.y));
            Driver.SetValue("<Mouse>/position", screen.x, screen.y);
        }

        public static void PickUpBox()
        {
            Until(() =>
            {
                var w = World();
                var me = Flat(Me()._position);
                var box = Enumerable.Range(0, w._boxCount).Select(i => w._boxes[i])
                    .Where(b => b._isGrounded && b._hellmetId == 0 && b._baseId == 0)
                    .OrderBy(b => (Flat(b._position) - me).sqrMagnitude).Select(b => (Vector2?)Flat(b._position)).FirstOrDefault();
                if (box == null) { Steer(Vector2.zero); return false; }
                var way = box.Value - me;
                Steer(way.magnitude < 0.8f ? Vector2.zero : way);
                return way.magnitude < 0.8f;
            }, 20f);
            Driver.Step(Dt);
            Key("<Keyboard>/f");
            Assert.NotEqual(0, Me()._carryingBoxId);
        }

        /// <summary>From the throwing distance (5.6) east of the platform, aimed at its centre.</summary>
        public static void ThrowOntoPlatform()
        {
            Walk(Surface + new Vector2(5.6f, 0f), 0.25f);
            Aim(Surface);
            Run(0.1f);
            Key("<Keyboard>/f");
            Run(0.8f);
        }

        public static void CashIn()
        {
            Walk(Surface + new Vector2(2.5f, 0f), 0.5f);
            Key("<Mouse>/rightButton");
            Run(0.5f);
        }

        /// <summary>The build wheel: held Shift, the mouse moved from the anchor towards the order's segment, released.</summary>
        public static void Order(BoxBuildType order)
        {
            var segments = new[] { BoxBuildType.High_Damage, BoxBuildType.BouncyShot, BoxBuildType.Fast_KD, BoxBuildType.High_KD, BoxBuildType.Multishot, BoxBuildType.Defensive };
            float angle = (90f - Array.IndexOf(segments, order) * 60f) * Mathf.Deg2Rad;
            Driver.SetValue("<Mouse>/position", 960, 540);
            Driver.Press("<Keyboard>/leftShift");
            Run(0.1f);
            Driver.SetValue("<Mouse>/position", 960 + Mathf.Cos(angle) * 200f, 540 + Mathf.Sin(angle) * 200f);
            Run(0.1f);
            Driver.Release("<Keyboard>/leftShift");
            Run(0.1f);
            Assert.Equal(order, Base(1)._boxOrderType);
        }

        /// <summary>Aims at the target and holds the fire button until done.</summary>
        public static void Shoot(Func<Vector2> target, Func<bool> done)
        {
            Until(() =>
            {
                if (done()) return true;
                var way = target() - Flat(Me()._position);
                Steer(way.magnitude > 16f ? way : Vector2.zero);
                Aim(target());
                Driver.SetValue("<Mouse>/leftButton", way.magnitude <= 18f ? 1f : 0f);
                return false;
            }, 40f);
            Driver.Release("<Mouse>/leftButton");
            Steer(Vector2.zero);
        }
    }
}
