using Elbevo.Core.ECS.Types;

namespace Elbevo.Core.ECS.Entities
{
    /// <summary>An entity state: server id (0 = predicted, not yet confirmed) and prediction id.</summary>
    public interface IEntity
    {
        byte _id { get; }
        PredictionId _predictionId { get; }
    }

    /// <summary>Marks a per-tick event of a snapshot.</summary>
    public interface IEvent
    {
    }
}
