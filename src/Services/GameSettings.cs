/*
 * Keeps graphics and volume choices in PlayerPrefs and pushes them to Unity and the audio manager.
 * Graphics setters save and apply at once, while volume setters only save. ApplyAll, run at
 * startup, applies everything. Getters with no saved key fall back to the engine's current state,
 * and volumes fall back to 1.
 */
using Elbevo.Services.Interfaces;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Elbevo.Services
{
    /// <summary>
    /// Persisted settings.
    /// </summary>
    public static class GameSettings
    {
        private const string QualityKey = "settings.quality";
        private const string FullscreenKey = "settings.fullscreen";
        private const string VSyncKey = "settings.vsync";
        private const string RenderScaleKey = "settings.renderscale";

        private const string MasterVolumeKey = "settings.volume.master";
        private const string MusicVolumeKey = "settings.volume.music";
        private const string SoundsVolumeKey = "settings.volume.sounds";

        public static int QualityIndex
        {
            // The clamp keeps a stale index valid; for example, a saved 5 with three quality
            // levels reads as 2.
            get => Mathf.Clamp(PlayerPrefs.GetInt(QualityKey, QualitySettings.GetQualityLevel()), 0, QualitySettings.names.Length - 1);
            // Render scale is applied again because a quality level can bring its own URP asset.
            // A saved vSync is applied again because a quality level can bring its own vSync count.
            set { PlayerPrefs.SetInt(QualityKey, value); QualitySettings.SetQualityLevel(value, applyExpensiveChanges: true); if (PlayerPrefs.HasKey(VSyncKey)) QualitySettings.vSyncCount = VSync ? 1 : 0; ApplyRenderScale(RenderScale); }
        }

        public static bool Fullscreen
        {
            get => PlayerPrefs.GetInt(FullscreenKey, Screen.fullScreen ? 1 : 0) != 0;
            set { PlayerPrefs.SetInt(FullscreenKey, value ? 1 : 0); Screen.fullScreen = value; }
        }

        public static bool VSync
        {
            get => PlayerPrefs.GetInt(VSyncKey, QualitySettings.vSyncCount > 0 ? 1 : 0) != 0;
            set { PlayerPrefs.SetInt(VSyncKey, value ? 1 : 0); QualitySettings.vSyncCount = value ? 1 : 0; }
        }

        /// <summary>Applied to the active URP asset.</summary>
        public static float RenderScale
        {
            get => PlayerPrefs.GetFloat(RenderScaleKey, 1f);
            set { PlayerPrefs.SetFloat(RenderScaleKey, value); ApplyRenderScale(value); }
        }

        /// <summary>
        /// Does nothing when the active pipeline is not a URP asset.
        /// </summary>
        private static void ApplyRenderScale(float value)
        {
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipeline)
                pipeline.renderScale = value;
        }

        /// <summary>
        /// The value is only saved here; the audio manager gets it through ApplyAll.
        /// </summary>
        public static float MasterVolume
        {
            get => PlayerPrefs.GetFloat(MasterVolumeKey, 1f);
            set { PlayerPrefs.SetFloat(MasterVolumeKey, value); }
        }

        public static float MusicVolume
        {
            get => PlayerPrefs.GetFloat(MusicVolumeKey, 1f);
            set { PlayerPrefs.SetFloat(MusicVolumeKey, value); }
        }

        public static float SoundsVolume
        {
            get => PlayerPrefs.GetFloat(SoundsVolumeKey, 1f);
            set { PlayerPrefs.SetFloat(SoundsVolumeKey, value); }
        }

        /// <summary>Called once at startup so a previous session's choices survive a restart.</summary>
        public static void ApplyAll(IAudioManager audioManager)
        {
            // Quality is set first because the vSync default read on the next line follows the new
            // level's own count. Any count above 0 becomes 1, so a count of 2 is written back as
            // 1.
            QualitySettings.SetQualityLevel(QualityIndex, applyExpensiveChanges: true);
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            // Fullscreen is only forced when a value was saved; otherwise the window mode the game
            // launched with is kept.
            if (PlayerPrefs.HasKey(FullscreenKey))
                Screen.fullScreen = Fullscreen;
            // Render scale is applied last, after the quality level may have swapped the URP
            // asset.
            ApplyRenderScale(RenderScale);

            audioManager.SetMasterVolume(MasterVolume);
            audioManager.SetMusicVolume(MusicVolume);
            audioManager.SetSoundsVolume(SoundsVolume);
        }
    }
}
