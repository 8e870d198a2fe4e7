using System;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// An extra track mixed over the base clip. Its volume fades in linearly across
    /// intensityRange (combat intensity); a zero-width range acts as a switch.
    /// </summary>
    [Serializable]
    public class MusicLayer
    {
        public AudioClip clip;
        public Vector2 intensityRange = new(0.5f, 1f);
    }
}
