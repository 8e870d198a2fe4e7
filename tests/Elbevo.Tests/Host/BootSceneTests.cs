/*
 * Checks that the Boot scene is loaded exactly once, whether the host starts normally or the Game
 * scene is loaded first and Boot is added alongside it.
 */
using Elbevo.Boot;
using Elbevo.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Elbevo.Tests.Host
{
    [Collection("Engine")]
    public class BootSceneTests
    {
        [Fact]
        public void BootLoadedFirst_IsNotLoadedTwice()
        {
            HostRun.Start();

            Assert.True(SceneManager.GetSceneByName(Scenes.Boot).isLoaded);
            // A second EnsureBootLoaded would mean Boot had been loaded again on top of itself.
            Assert.Single(Object.FindObjectsByType<EnsureBootLoaded>(FindObjectsSortMode.None));
        }

        [Fact]
        public void GameSceneStartedDirectly_LoadsBootAdditively()
        {
            Driver.DataPath = System.IO.Directory.CreateTempSubdirectory("elbevo-run").FullName;
            // Runs the scene setup under an offline command line, as HostRun.Start does, but then
            // loads the Game scene itself instead of the host's first scene.
            HostRun.WithCommandLine(new[] { "--offline" }, () => { Scenes.Start(); return 0; });
            Driver.LoadFirstScene(Scenes.Game);
            Assert.False(SceneManager.GetSceneByName(Scenes.Boot).isLoaded);

            // A single frame is enough for Boot to be loaded additively, and Game stays the active
            // scene.
            Driver.Step();

            Assert.True(SceneManager.GetSceneByName(Scenes.Boot).isLoaded);
            Assert.Equal(Scenes.Game, SceneManager.GetActiveScene().name);
        }
    }
}
