using System;

namespace Elbevo.Game
{
    /// <summary>
    /// A named place in a track, counted as in music: bar from 1, beat from 1 (fractions allowed).
    /// </summary>
    [Serializable]
    public struct MusicCue
    {
        public string name;
        public int bar;
        public float beat;
    }
}
