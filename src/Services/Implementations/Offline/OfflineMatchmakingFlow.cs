using System;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Offline
{
    /// IMatchmakingFlow ohne Backend: der "Schnellmatch" ist im Offline-Modus
    /// nicht verfuegbar; Starten und Abbrechen tun nichts.
    public class OfflineMatchmakingFlow : IMatchmakingFlow
    {
        /// <summary>
        /// Never raised. StartAsync completes without searching, so IsSearching stays false and no
        /// game is ever allocated.
        /// </summary>
        public event Action<MatchmakingProgress> OnProgress;
        public event Action<GameServerInfo, string> OnGameAllocated;
        public event Action<string> OnFailed;

        public bool IsAvailable => false;
        public bool IsSearching => false;

        public Task StartAsync(MatchmakingMode mode) => Task.CompletedTask;
        public Task CancelAsync() => Task.CompletedTask;
    }
}
