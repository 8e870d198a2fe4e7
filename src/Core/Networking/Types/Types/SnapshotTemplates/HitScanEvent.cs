using System.Numerics;
using Elbevo.Core.ECS.Entities;

namespace Elbevo.Core.Networking.Types.Types.SnapshotTemplates
{
    /// <summary>One hitscan shot of a tick (origin, direction, length, pellets).</summary>
    public struct HitScanEvent : IEvent
    {
        public byte _ownerId;
        public Vector3 _origin;
        public Vector3 _direction;
        public float _length;
        public byte _pelletCount;
        public bool _isHit;
        public bool _isSurfaceHit;
        public byte _sourceVehicleId;
    }
}
