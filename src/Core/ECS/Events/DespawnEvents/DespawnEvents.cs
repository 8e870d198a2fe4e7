namespace Elbevo.Core.ECS.Events.DespawnEvents
{
    /// <summary>A despawn the simulation asks for; the id provider removes the entity.</summary>
    public abstract class DespawnEvent
    {
        public byte EntityId { get; set; }
    }

    public sealed class ItemDespawnEvent : DespawnEvent { }
    public sealed class VehicleDespawnEvent : DespawnEvent { }
    public sealed class HellmetDespawnEvent : DespawnEvent { }
    public sealed class ProjectileDespawnEvent : DespawnEvent { }
    public sealed class BoxDespawnEvent : DespawnEvent { }
    public sealed class TowerDespawnEvent : DespawnEvent { }
}
