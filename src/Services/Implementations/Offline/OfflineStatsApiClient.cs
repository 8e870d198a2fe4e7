/*
 * Provides an empty stats profile when there is no back end: a fixed display name and no match
 * history.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Offline
{
    /// IStatsApiClient ohne Backend: ein leerer Lebenslauf.
    public class OfflineStatsApiClient : IStatsApiClient
    {
        /// <summary>
        /// MemberSince is the current UTC time at each call, not a stored date.
        /// </summary>
        public Task<PlayerProfileDto> GetMyProfile() => Task.FromResult(new PlayerProfileDto
        {
            DisplayName = "Offline",
            MemberSince = DateTime.UtcNow
        });

        /// <summary>
        /// playerId and limit are ignored, and the result is always an empty list.
        /// </summary>
        public Task<List<MatchSummaryDto>> GetRecentMatches(Guid playerId, int limit)
            => Task.FromResult(new List<MatchSummaryDto>());
    }
}
