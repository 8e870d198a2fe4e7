using Elbevo.Core.ECS.Entities;

namespace Elbevo.Core.ECS.Types
{
    /// <summary>Turns the world's spawn and despawn events into entities.</summary>
    public interface IIdProvider
    {
        void ProcessSpawnsAndDespawns(World world);
    }

    /// <summary>Applies outside events to a world within a simulation step.</summary>
    public interface ITickEventSource
    {
        void ApplyEvents(World world);
    }
}
