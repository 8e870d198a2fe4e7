// Stand-in for the Steamworks.NET SteamManager script (global namespace): created on first use, signs in
// through SteamAPI.Init and pumps SteamAPI.RunCallbacks every frame.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    private static SteamManager s_instance;
    private static bool s_initialized;

    public static bool Initialized
    {
        get
        {
            if (!s_instance)
            {
                var go = new GameObject("SteamManager");
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<SteamManager>();
                s_initialized = SteamAPI.Init();
            }
            return s_initialized;
        }
    }

    private void Update() => SteamAPI.RunCallbacks();

    private void OnDestroy()
    {
        if (s_instance != this) return;
        SteamAPI.Shutdown();
        s_initialized = false;
    }
}
