using System.Numerics;

namespace Elbevo.Core.Networking.Types.Types.SnapshotTemplates
{
    public enum GameEventType : byte
    {
        BoxDestroyed,
        BoxCrushed,
        BoxCombined,
        HellmetDied,
    }

    /// <summary>
    /// A game event without its own object. _vector is the box size for box events, the hit direction for a death.
    /// </summary>
    public struct GameEvent
    {
        public byte _ownerId;
        public GameEventType _type;
        public Vector3 _position;
        public Vector3 _vector;

        public Vector3 BoxSize => _vector;
        public Vector3 Direction => _vector;
    }
}
