/*
 * Gets player data from the backend. Init fetches an access token once through the platform client
 * and marks the client initialized; Stop clears the flag so the next Init fetches a token again.
 * The player data and the connected notice are not returned to the caller; they are raised as
 * events through UnityMainThread.Post.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Local
{
    /// <summary>
    /// Spielerdaten vom Backend: GET player/init, POST player/skin. Init meldet sich ueber den
    /// IPlatformApiClient an und wirft, wenn das scheitert.
    /// </summary>
    public class GameApiClient : IGameApiClient
    {
        private readonly IPlatformApiClient _platformApiClient;
        private readonly IApiClient _apiClient;

        public event Action OnConnectedToServices;
        public event Action<InitPlayerData> OnPlayerDataLoaded;

        public GameApiClient(IPlatformApiClient platformApiClient, IApiClient apiClient)
        {
            _platformApiClient = platformApiClient;
            _apiClient = apiClient;
        }

        public bool IsInitialized { get; private set; }

        public async Task Init()
        {
            // Repeat calls return at once until Stop resets the flag.
            if (IsInitialized) return;

            // If getting the token throws, IsInitialized stays false and no event is raised.
            await _platformApiClient.GetAccessTokenAsync();
            IsInitialized = true;
            UnityMainThread.Post(() => OnConnectedToServices?.Invoke());
        }

        public Task Stop()
        {
            IsInitialized = false;
            return Task.CompletedTask;
        }

        public async Task GetInitPlayerData()
        {
            var data = await _apiClient.Get<InitPlayerData>("player/init");
            // The task completes without a result; the data reaches listeners only through
            // OnPlayerDataLoaded.
            UnityMainThread.Post(() => OnPlayerDataLoaded?.Invoke(data));
        }

        /// <summary>
        /// Returns the skin data as the server sends it back.
        /// </summary>
        public Task<SkinDataDto> SetSkin(SkinDataDto skinData)
            => _apiClient.Post<SkinDataDto, SkinDataDto>("player/skin", skinData);
    }
}
