using Elbevo.Core.ECS.Entities;

namespace Elbevo.Game
{
    /// <summary>
    /// A pooled view of one simulated entity. Init runs once per spawn, SetState on every later
    /// snapshot (and alone when a predicted object is confirmed under its server id), Reset before
    /// the object goes back into the pool.
    /// </summary>
    public interface IPoolObject<TState>
    {
        void Init(TState state, World world);
        void SetState(TState state);
        void Reset();
    }
}
