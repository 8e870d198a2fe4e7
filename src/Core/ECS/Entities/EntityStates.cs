using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>A box; _position is its centre. _hellmetId = carrier, _baseId = base it is built into.</summary>
    public struct BoxState : IEntity
    {
        public byte _id;
        public PredictionId _predictionId;
        public Vector3 _position;
        public Vector3 _linearVelocity;
        public bool _isGrounded;
        public byte _hellmetId;
        public byte _baseId;
        public bool _sizeX;
        public bool _sizeY;
        public bool _sizeZ;

        byte IEntity._id => _id;
        PredictionId IEntity._predictionId => _predictionId;
    }

    public struct ItemState : IEntity
    {
        public byte _id;
        public PredictionId _predictionId;
        public Vector3 _position;
        public Vector3 _linearVelocity;
        public ItemType _itemType;
        public int _spawnTick;

        byte IEntity._id => _id;
        PredictionId IEntity._predictionId => _predictionId;
    }

    /// <summary>_ownerId is the firing base (for a tower shot the tower's owner).</summary>
    public struct ProjectileState : IEntity
    {
        public byte _id;
        public PredictionId _predictionId;
        public Vector3 _position;
        public Vector3 _linearVelocity;
        public ProjectileType _projectileType;
        public byte _ownerId;
        public bool _ownerIsSuper;
        public bool _fromTower;
        public int _spawnTick;

        byte IEntity._id => _id;
        PredictionId IEntity._predictionId => _predictionId;
    }

    /// <summary>Hull yaw in degrees (0 = +Z); _rotationTop.X turret yaw relative to the hull, .Y aim.</summary>
    public struct VehicleState : IEntity
    {
        public byte _id;
        public PredictionId _predictionId;
        public VehicleType _vehicleType;
        public Vector3 _position;
        public float _rotationBottom;
        public Vector2 _rotationTop;
        public float _throttle;
        public float _steering;
        public byte _hellmetId;
        public short _health;
        public int _cooldownTicks;

        byte IEntity._id => _id;
        PredictionId IEntity._predictionId => _predictionId;
    }

    /// <summary>A defence tower or a field beacon; _ownerId is a base id, 0 = neutral.</summary>
    public struct TowerState : IEntity
    {
        public byte _id;
        public PredictionId _predictionId;
        public Vector3 _position;
        public byte _ownerId;
        public short _health;
        public int _lastFireTick;

        byte IEntity._id => _id;
        PredictionId IEntity._predictionId => _predictionId;
    }
}
