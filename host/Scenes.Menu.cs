// Boot and MainMenu, composed as their scene files would hold them.
using Elbevo.Boot;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Elbevo.Host
{
    public static partial class Scenes
    {
        static void RegisterMenu()
        {
            Driver.RegisterScene(Boot, BuildBoot);
        }

        static void BuildBoot(Scene scene)
        {
            new GameObject("EnsureBootLoaded").AddComponent<EnsureBootLoaded>();
        }
    }
}
