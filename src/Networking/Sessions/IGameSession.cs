using System;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking.Types.Types;

namespace Elbevo.Networking.Sessions
{
    /// <summary>
    /// Where a match's worlds come from: a local simulation, a game server or a replay. Callers
    /// attach every handler before Begin; WorldInitialized always fires before Started.
    /// </summary>
    public interface IGameSession
    {
        event Action<World, int> WorldInitialized;
        event Action Started;
        event Action<MatchResult> GameOver;
        event Action<int, ReconcileData> SnapshotAvailable;

        string MapName { get; }
        string MusicId { get; }
        int LocalPlayerId { get; }
        IIdProvider IdProvider { get; }

        void Begin();
        void NotifyLoaded();
        void PreTick(int tick);
        void DoStep(World world, Intent input);
        void PostTick(int tick);

        /// <summary>The last state not yet drawn, or null when nothing is pending.</summary>
        World FlushFinalState();
    }
}
