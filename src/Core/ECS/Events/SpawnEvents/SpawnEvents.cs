/*
 * Requests that the simulation appends to world._spawnEvents instead of creating entities itself:
 * each carries a start position plus what its kind needs, such as item, vehicle or projectile
 * type, initial velocity, owning base, and super or respawn flags.
 */
using System.Numerics;
using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Events.SpawnEvents
{
    /// <summary>A spawn the simulation asks for; the id provider gives it an id.</summary>
    public abstract class SpawnEvent
    {
        public Vector3 Position { get; set; }
    }

    public sealed class ItemSpawnEvent : SpawnEvent
    {
        public ItemType Type { get; set; }
        public Vector3 LinearVelocity { get; set; }
    }

    public sealed class VehicleSpawnEvent : SpawnEvent
    {
        public VehicleType Type { get; set; }
    }

    public sealed class HellmetSpawnEvent : SpawnEvent
    {
        public byte PlayerId { get; set; }
        public bool IsSuperHellmet { get; set; }
        public bool IsRespawn { get; set; }
    }

    public sealed class ProjectileSpawnEvent : SpawnEvent
    {
        public Vector3 LinearVelocity { get; set; }
        public ProjectileType Type { get; set; }
        /// <summary>
        /// Filled with the base id of the shooting hellmet, or with the tower owner's id for tower
        /// shots.
        /// </summary>
        public byte? PlayerId { get; set; }
        public bool OwnerIsSuper { get; set; }
        public bool FromTower { get; set; }
    }

    public sealed class BoxSpawnEvent : SpawnEvent
    {
    }
}
