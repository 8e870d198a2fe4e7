using System;

namespace Elbevo.Core.ECS.Types
{
    /// <summary>Names a locally predicted spawn before the server gives it an id: tick, counter per owner, owner.</summary>
    public struct PredictionId : IEquatable<PredictionId>
    {
        public int _tick;
        public byte _predictionId;
        public byte? _ownerId;

        public bool Equals(PredictionId other) =>
            _tick == other._tick && _predictionId == other._predictionId && _ownerId == other._ownerId;

        public override bool Equals(object obj) => obj is PredictionId other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_tick, _predictionId, _ownerId);

        public static bool operator ==(PredictionId a, PredictionId b) => a.Equals(b);
        public static bool operator !=(PredictionId a, PredictionId b) => !a.Equals(b);
    }
}
