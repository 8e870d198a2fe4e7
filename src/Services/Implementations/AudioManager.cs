/*
 * Wraps an AudioPlayer set through SetAudioPlayer and forwards sound, music, preview and volume
 * calls to it. Playback and volume calls use the player without a null check, so SetAudioPlayer
 * must run before them. The preview calls and music-state queries fall back to null, zero or false
 * while no player is set. CurrentTrack is kept here rather than read from the player.
 */
using Elbevo.Game;
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    public class AudioManager : IAudioManager
    {
        /// <summary>
        /// Stays null until SetAudioPlayer is called; nothing in this class creates it.
        /// </summary>
        AudioPlayer _audioPlayer = null;

        public void SetAudioPlayer(AudioPlayer audioPlayer) => _audioPlayer = audioPlayer;

        // -------------------------------------------------------------
        // --- Music & Sounds
        // -------------------------------------------------------------
        public void PlaySFX(UnityEngine.Audio.AudioResource clip, Vector3 position, float volume = 1f) => _audioPlayer.PlaySFX(clip, position, volume);

        public void PlaySFX(AudioClip clip, Vector3 position, float volume = 1f) => _audioPlayer.PlaySFX(clip, position, volume);

        public void PlayMusic(MusicTrack track)
        {
            // A null track, or one without a BaseClip, is ignored, so CurrentTrack and the playing
            // music stay as they were.
            if (track == null || track.BaseClip == null)
                return;

            // Recorded here so CurrentTrack reports the last accepted track without asking the
            // player.
            CurrentTrack = track;
            _audioPlayer.PlayMusic(track);
        }

        public void StopMusic()
        {
            CurrentTrack = null;
            _audioPlayer.StopMusic();
        }

        /// <summary>
        /// Changes only through PlayMusic and StopMusic; previews started with StartPreview leave
        /// it untouched.
        /// </summary>
        public MusicTrack CurrentTrack { get; private set; }

        /// <inheritdoc />
        public void StartPreview(MusicTrack track, float? startTime = null)
        {
            if (_audioPlayer)
                _audioPlayer.StartPreview(track, startTime);
        }

        /// <inheritdoc />
        public void StopPreview()
        {
            if (_audioPlayer)
                _audioPlayer.StopPreview();
        }

        /// <inheritdoc />
        public MusicTrack PreviewTrack => _audioPlayer != null ? _audioPlayer.PreviewTrack : null;

        /// <summary>
        /// Returns 0 while no player is set, so a missing player looks the same as music at its
        /// start.
        /// </summary>
        public float MusicTime => _audioPlayer != null ? _audioPlayer.MusicTime : 0f;

        public bool MusicIsPlaying => _audioPlayer && _audioPlayer.MusicIsPlaying;

        public float MusicEnergy => _audioPlayer != null ? _audioPlayer.MusicEnergy : 0f;

        public float MusicMood => _audioPlayer != null ? _audioPlayer.MusicMood : 0f;

        public bool HasMusicMood => _audioPlayer && _audioPlayer.HasMusicMood;

        public float MusicIntensity => _audioPlayer != null ? _audioPlayer.MusicIntensity : 0f;

        // -------------------------------------------------------------
        // --- Control
        // -------------------------------------------------------------
        public void SetMasterVolume(float linear01) => _audioPlayer.SetMasterVolume(linear01);

        public void SetMusicVolume(float linear01) => _audioPlayer.SetMusicVolume(linear01);

        public void SetSoundsVolume(float linear01) => _audioPlayer.SetSoundsVolume(linear01);
    }
}
