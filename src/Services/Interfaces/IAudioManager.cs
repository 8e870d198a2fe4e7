/*
 * The game's audio contract. Playback goes through the AudioPlayer handed in with SetAudioPlayer.
 * Music and preview are tracked apart, as CurrentTrack and PreviewTrack, each with its own start
 * and stop calls. The music's time, playing state, energy, mood and intensity can be read back,
 * and volumes are set as linear levels.
 */
using Elbevo.Game;
using UnityEngine;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Musik, Vorhoer-Titel, Soundeffekte und Lautstaerken des Spiels.
    /// </summary>
    public interface IAudioManager
    {
        void SetAudioPlayer(AudioPlayer audioPlayer);
        /// <summary>
        /// Two overloads play an effect at a world position, one from an AudioResource and one from
        /// an AudioClip, both at full volume unless one is given.
        /// </summary>
        void PlaySFX(UnityEngine.Audio.AudioResource clip, Vector3 position, float volume = 1f);
        void PlaySFX(AudioClip clip, Vector3 position, float volume = 1f);
        void PlayMusic(MusicTrack track);
        void StopMusic();
        MusicTrack CurrentTrack { get; }
        /// <summary>
        /// A null startTime leaves the start point to the implementation.
        /// </summary>
        void StartPreview(MusicTrack track, float? startTime = null);
        void StopPreview();
        MusicTrack PreviewTrack { get; }
        float MusicTime { get; }
        bool MusicIsPlaying { get; }
        float MusicEnergy { get; }
        float MusicMood { get; }
        bool HasMusicMood { get; }
        float MusicIntensity { get; }
        /// <summary>
        /// Each takes a linear level, from 0 to 1 as the parameter name says.
        /// </summary>
        void SetMasterVolume(float linear01);
        void SetMusicVolume(float linear01);
        void SetSoundsVolume(float linear01);
    }
}
