/*
 * Wraps the backend's lobby match endpoints under "matches". Each method builds a path from the
 * match id and forwards to IApiClient with the matching HTTP verb. Only CreateMatch unpacks a
 * result, the new match id, which the caller then passes to the other calls.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Local
{
    /// <summary>
    /// Lobby-Matches auf dem Backend (matches/...); der Ersteller ist sofort Mitspieler.
    /// </summary>
    public class MatchApiClient : IMatchApiClient
    {
        /// <summary>
        /// Path prefix shared by every match endpoint.
        /// </summary>
        private const string Root = "matches";

        private readonly IApiClient _apiClient;

        public MatchApiClient(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <summary>
        /// The settings are copied field for field into the request body; the returned id
        /// identifies the match in every later call.
        /// </summary>
        public async Task<Guid> CreateMatch(string mapName, int maxPlayers, byte weaponSet, int matchDurationMinutes, bool friendlyFire, int botCount)
        {
            var result = await _apiClient.Post<CreateMatchDto, CreateMatchResultDto>(Root, new CreateMatchDto
            {
                MapName = mapName,
                MaxPlayers = maxPlayers,
                WeaponSet = weaponSet,
                MatchDurationMinutes = matchDurationMinutes,
                FriendlyFire = friendlyFire,
                BotCount = botCount
            });
            return result.MatchId;
        }

        /// <summary>
        /// Sends an empty object as the body; no response value is returned.
        /// </summary>
        public Task JoinMatch(Guid matchId) => _apiClient.Post<object>($"{Root}/{matchId}/join", new { });

        /// <summary>
        /// Removes the "me" player entry through DELETE, so no player id is passed.
        /// </summary>
        public Task LeaveMatch(Guid matchId) => _apiClient.Delete($"{Root}/{matchId}/players/me");

        /// <summary>
        /// The team travels in the body, not in the path.
        /// </summary>
        public Task SetTeam(Guid matchId, byte team) => _apiClient.Post($"{Root}/{matchId}/team", new SetTeamDto { Team = team });

        /// <summary>
        /// The start settings are sent unchanged as the body.
        /// </summary>
        public Task StartMatch(Guid matchId, StartMatchDto start) => _apiClient.Post($"{Root}/{matchId}/start", start);

        public Task<MatchStatusDto> GetStatus(Guid matchId) => _apiClient.Get<MatchStatusDto>($"{Root}/{matchId}");
    }
}
