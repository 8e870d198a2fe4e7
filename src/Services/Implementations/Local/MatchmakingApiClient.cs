/*
 * Drives the matchmaking queue through a single path, "matchmaking/queue", told apart only by HTTP
 * method: POST joins with a mode, GET polls the status and DELETE leaves.
 */
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Local
{
    /// <summary>
    /// Die Matchmaking-Warteschlange: POST, GET und DELETE matchmaking/queue.
    /// </summary>
    public class MatchmakingApiClient : IMatchmakingApiClient
    {
        private const string Queue = "matchmaking/queue";

        private readonly IApiClient _apiClient;

        public MatchmakingApiClient(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <summary>
        /// The mode goes out as its enum name, so MatchmakingMode.Ranked1v1 is sent as "Ranked1v1".
        /// </summary>
        public Task<QueueStatusDto> Enqueue(MatchmakingMode mode)
            => _apiClient.Post<EnqueueDto, QueueStatusDto>(Queue, new EnqueueDto { Mode = mode.ToString() });

        public Task<QueueStatusDto> GetStatus() => _apiClient.Get<QueueStatusDto>(Queue);

        public Task Cancel() => _apiClient.Delete(Queue);
    }
}
