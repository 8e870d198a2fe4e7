using UnityEngine;
using UnityEngine.SceneManagement;

namespace Elbevo.Boot
{
    /// <summary>
    /// Laedt die Boot-Szene additiv nach, falls sie noch nicht geladen ist.
    /// </summary>
    [DefaultExecutionOrder(-2_000_000_000)]
    public class EnsureBootLoaded : MonoBehaviour
    {
        const string BootSceneName = "Boot";

        void Awake()
        {
            // Skipping an already loaded Boot scene prevents a second copy; additive loading keeps
            // the current scene.
            if (SceneManager.GetSceneByName(BootSceneName).isLoaded) return;
            SceneManager.LoadScene(BootSceneName, LoadSceneMode.Additive);
        }
    }
}
