using System.IO;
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
        static void StartEngine()
        {
            Driver.DataPath = Path.Combine(Path.GetTempPath(), "elbevo-tests-" + Path.GetRandomFileName());
            Scenes.Start();
        }

        [Fact]
        public void BootLoadedFirst_IsNotLoadedTwice()
        {
            StartEngine();
            Driver.LoadFirstScene(Scenes.Boot);
            for (int i = 0; i < 3; i++) Driver.Step();

            Assert.True(SceneManager.GetSceneByName(Scenes.Boot).isLoaded);
            Assert.Single(Object.FindObjectsByType<EnsureBootLoaded>(FindObjectsSortMode.None));
        }

        [Fact]
        public void SceneStartedDirectly_LoadsBootAdditively()
        {
            StartEngine();
            Driver.RegisterScene("Direct", _ => new GameObject("Guard").AddComponent<EnsureBootLoaded>());
            Driver.LoadFirstScene("Direct");
            Assert.False(SceneManager.GetSceneByName(Scenes.Boot).isLoaded);

            Driver.Step();

            Assert.True(SceneManager.GetSceneByName(Scenes.Boot).isLoaded);
            Assert.Equal("Direct", SceneManager.GetActiveScene().name);
        }
    }
}
