/*
 * Provides the platform client when there is no back end. Every call returns the same fixed token
 * string, and a new profile with a fixed subject and the single role "User".
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.Platform;

namespace Elbevo.Services.Implementations.Offline
{
    /// IPlatformApiClient ohne Backend: festes Token und festes Profil.
    public class OfflinePlatformApiClient : IPlatformApiClient
    {
        private readonly OfflineState _state;

        public OfflinePlatformApiClient(OfflineState state)
        {
            _state = state;
        }

        /// <summary>
        /// The token is the same constant on every call, and the task has already completed.
        /// </summary>
        public Task<string> GetAccessTokenAsync() => Task.FromResult("offline-mock-token");

        /// <summary>
        /// A new PlayerDto is built on each call, so changing one instance does not affect later
        /// calls.
        /// </summary>
        public Task<PlayerDto> GetProfile() => Task.FromResult(new PlayerDto
        {
            Subject = "offline-player",
            Roles = new List<string> { "User" }
        });
    }
}
