using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Elbevo.Game;
using Elbevo.Game.Utils;
using Elbevo.Host;
using Elbevo.Replays;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Elbevo.UI.Screens;
using UnityEngine;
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
            Driver.Submit();
            Run(0.5f);
            InMenu();
            AssertNoException();
        }

        [Fact]
        public void Tutorial_FromTheHelpTab_StepsFollowThePlayer()
        {
            StartToMenu();
            Click("navHelpButton", 3f);
            Click("Start tutorial", 1f);
            Assert.True(Loaded("Assets/Scenes/Maps/Tutorial.unity"));
            var first = ((UnityEngine.UIElements.Label)Driver.Find("tutorialStepLabel")).text;
            Driver.Press("<Keyboard>/w");
            Run(2f);
            Driver.Release("<Keyboard>/w");
            Run(0.5f);
            Assert.NotEqual(first, ((UnityEngine.UIElements.Label)Driver.Find("tutorialStepLabel")).text);
            AssertNoException();
        }

        [Fact]
        public void DebugHud_StartsLocalDevMatch()
        {
            Start();
            Driver.LoadFirstScene(Scenes.Game);
            Run(0.05f);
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
        public void UnknownMap_IsRefusedBeforeAnyMatchRuns()
        {
            StartLocalMatch();
            Fast(300f);
            Click("quitButton", 3f);
            var replay = ReplayLibrary.List().Single().replayPath;
            var bytes = File.ReadAllBytes(replay);
            var map = Encoding.UTF8.GetBytes("Limbo");
            var at = bytes.AsSpan().IndexOf(map);
            Encoding.UTF8.GetBytes("Limbx").CopyTo(bytes, at);
            File.WriteAllBytes(replay, bytes);

            Click("navReplaysButton", 3f);
            Click("Watch", 1f);

            // WorldFactory refuses the name before any world is built: no scenery, no match.
            Assert.Contains("Unbekannte Karte 'Limbx'", _log.ToString());
            Assert.False(Loaded("Assets/Scenes/Maps/Limbo.unity"));
            Assert.DoesNotContain("Respawns", Text);
        }
    }
}
