// Stand-in for UnityEngine audio (AudioSource, AudioClip, AudioListener, AudioSettings) and UnityEngine.Audio
// (AudioResource, AudioMixer, AudioMixerGroup). Nothing is heard: a source keeps its settings and a play
// position that runs on the unscaled clock until Stop or the end of its clip.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioResource : Object
    {
    }

    public class AudioMixerGroup : Object
    {
    }

    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _values = new();

        // Every parameter counts as exposed.
        public bool SetFloat(string name, float value)
        {
            _values[name] = value;
            return true;
        }
    }
}

namespace UnityEngine
{
    public class AudioClip : AudioResource
    {
        internal AudioClip() { }

        public int samples { get; internal set; }
        public int frequency { get; internal set; } = 44100;
        public int channels { get; internal set; } = 2;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; internal set; } = AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool UnloadAudioData()
        {
            loadState = AudioDataLoadState.Unloaded;
            return true;
        }

        // Silence: the sample data is not shipped.
        public bool GetData(float[] data, int offsetSamples)
        {
            System.Array.Clear(data, 0, data.Length);
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
    }

    public sealed class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 here; Unity reports the rate of the actual audio output device.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public class AudioSource : Behaviour
    {
        private AudioResource _resource;
        private bool _playing;
        private float _offset, _startedAt, _oneShotEnd;

        private static float Now => Time.unscaledTime;
        private float Length => clip ? clip.length : 0f;
        private float Elapsed => _offset + (Now - _startedAt) * pitch;

        public AudioClip clip { get => _resource as AudioClip; set => _resource = value; }
        public AudioResource resource { get => _resource; set => _resource = value; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;

        public bool isPlaying => _playing && (loop ? Length > 0f : Elapsed < Length) || Now < _oneShotEnd;

        public float time
        {
            get
            {
                if (!_playing) return _offset;
                float length = Length;
                if (length <= 0f) return 0f;
                return loop ? Mathf.Repeat(Elapsed, length) : Mathf.Min(Elapsed, length);
            }
            set
            {
                _offset = value;
                _startedAt = Now;
            }
        }

        public void Play()
        {
            _playing = true;
            _startedAt = Now;
        }

        public void Stop()
        {
            _playing = false;
            _offset = 0f;
            _oneShotEnd = 0f;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            // volumeScale is ignored; only the clip's end time is kept, so isPlaying stays true
            // until then, while Unity mixes the clip in at that volume.
            if (clip) _oneShotEnd = Mathf.Max(_oneShotEnd, Now + clip.length);
        }

        /// <summary>
        /// Does nothing here; Unity applies the curve to the source, for example as a custom
        /// rolloff.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }

        // Silence.
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => System.Array.Clear(samples, 0, samples.Length);
    }

    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2 }
    public enum AudioClipLoadType { DecompressOnLoad = 0 }
    public enum AudioRolloffMode { Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0 }
    public enum FFTWindow { BlackmanHarris = 5 }
}
