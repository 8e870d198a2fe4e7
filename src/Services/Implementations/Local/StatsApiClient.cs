/*
 * Reads the signed-in player's profile and another player's recent matches, each with one GET
 * through IApiClient.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Local
{
    /// <summary>
    /// GET stats/me und GET stats/players/{id}/matches?limit=N.
    /// </summary>
    public class StatsApiClient : IStatsApiClient
    {
        private readonly IApiClient _apiClient;

        public StatsApiClient(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public Task<PlayerProfileDto> GetMyProfile() => _apiClient.Get<PlayerProfileDto>("stats/me");

        /// <summary>
        /// The limit goes into the query string unchecked; limit 10 gives
        /// stats/players/{id}/matches?limit=10.
        /// </summary>
        public Task<List<MatchSummaryDto>> GetRecentMatches(Guid playerId, int limit)
            => _apiClient.Get<List<MatchSummaryDto>>($"stats/players/{playerId}/matches?limit={limit}");
    }
}
