using System.Numerics;
using Elbevo.Core.ECS.Ai;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>
    /// One hellmet. _position is the feet; _yaw in radians, 0 = +Z, forward = (sin, cos). _cooldownTicks blocks
    /// the next shot; _lastHitBaseId is credited with the kill.
    /// </summary>
    public struct HellmetState : IEntity
    {
        public byte _id;
        public PredictionId _predictionId;
        public byte _baseId;
        public Vector3 _position;
        public Vector3 _linearVelocity;
        public Vector3 _externalVelocity;
        public float _yaw;
        public short _health;
        public short _maxHealth;
        public int _ammo;
        public WeaponType _weaponType;
        public bool _isSuper;
        public bool _isCrushed;
        public byte _vehicleId;
        public byte _carryingBoxId;
        public byte _boxInRangeId;
        public int _cooldownTicks;
        public byte _lastHitBaseId;
        public HellmetAi _hellmetAi;

        byte IEntity._id => _id;
        PredictionId IEntity._predictionId => _predictionId;
    }
}
