using Elbevo.Services.Interfaces;

namespace Elbevo.Game
{
    /// <summary>
    /// A scenery component that plays sound. WorldRenderer hands it the AudioManager once the
    /// map's scenery scene is loaded.
    /// </summary>
    public interface IMapAudioUser
    {
        void Init(IAudioManager audioManager);
    }
}
