/*
 * Obtains a bearer token for the game backend by requesting a Steam auth session ticket, waiting
 * for Steam's callback to confirm it, and posting the ticket in hex to the backend's auth/steam
 * endpoint. The returned token is cached together with its expiry, and the login response is kept
 * for GetProfile. The token fields are guarded by _tokenLock, while the ticket fields are written
 * by LoginWithSteamAsync and read by the Steam callback OnTicketResponse.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.Platform;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

namespace Elbevo.Services.Implementations.Steam
{
    public class PlatformAuthClient : IPlatformApiClient
    {
        /// <summary>
        /// Size of the buffer Steam writes the ticket into; only the first ticketSize bytes are
        /// sent.
        /// </summary>
        private const int TicketBufferSize = 1024;

        // Der Token traegt eine Ablaufzeit; fuenf Minuten vorher tauschen wir
        // proaktiv, sonst koennte ein Request mit dem soeben veralteten
        // Token zurueckgewiesen werden.
        private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Upper bound on the wait for Steam's ticket confirmation before the attempt is abandoned.
        /// </summary>
        private static readonly TimeSpan TicketTimeout = TimeSpan.FromSeconds(15);
        private readonly string _baseUrl;

        private Callback<GetAuthSessionTicketResponse_t> _ticketResponse;
        /// <summary>
        /// Completed by OnTicketResponse, with true only when Steam reports OK for the pending
        /// handle.
        /// </summary>
        private TaskCompletionSource<bool> _pendingTicket;

        // Der Austausch laeuft genau einmal: parallele Requests warten auf
        // denselben Task statt jeweils ein eigenes Ticket zu ziehen.
        private string _cachedToken;
        private DateTime _cachedTokenExpiresAt;
        private Task<string> _pendingToken;
        private AccessTokenDto _lastLogin;
        private readonly object _tokenLock = new object();

        /// <summary>
        /// Handle of the ticket awaiting confirmation; the callback compares against it to ignore
        /// responses for other tickets.
        /// </summary>
        private HAuthTicket _pendingHandle = HAuthTicket.Invalid;

        public PlatformAuthClient(string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        // Bearer-Token fuer das Spiel-Backend; muss vom Main-Thread aufgerufen
        // werden (Steam-Auth-API).
        public Task<string> GetAccessTokenAsync()
        {
            lock (_tokenLock)
            {
                // For example, with ExpiresIn 3600 the token is served from cache for 55 minutes
                // after login, and the next call after that starts a refresh.
                if (_cachedToken != null && DateTime.UtcNow < _cachedTokenExpiresAt - RefreshMargin)
                {
                    return Task.FromResult(_cachedToken);
                }
                // Inside the lock, a running refresh is reused and only the first caller starts
                // RefreshAsync.
                return _pendingToken ??= RefreshAsync();
            }
        }

        public async Task<PlayerDto> GetProfile()
        {
            // Awaited only so that _lastLogin is filled; a failed login propagates from here.
            await GetAccessTokenAsync();
            var login = _lastLogin;
            return new PlayerDto
            {
                Subject = login?.PlayerId.ToString() ?? string.Empty,
                Name = login?.PlayerName,
                Roles = new System.Collections.Generic.List<string> { "User" }
            };
        }

        private async Task<string> RefreshAsync()
        {
            try
            {
                var login = SteamManager.Initialized
                    ? await LoginWithSteamAsync()
                    : await FailWithoutSteamAsync();

                // Token, expiry and login are written together under the lock, so a reader never
                // sees a token paired with another login's expiry.
                lock (_tokenLock)
                {
                    _lastLogin = login;
                    _cachedToken = login.AccessToken;
                    _cachedTokenExpiresAt = DateTime.UtcNow.AddSeconds(login.ExpiresIn);
                }
                return login.AccessToken;
            }
            finally
            {
                // Cleared on success and on failure, so a failed login is not kept and the next
                // caller retries.
                lock (_tokenLock)
                {
                    _pendingToken = null;
                }
            }
        }

        private async Task<AccessTokenDto> LoginWithSteamAsync()
        {
            var buffer = new byte[TicketBufferSize];
            var steamId = new SteamNetworkingIdentity();

            // The callback is registered once and reused for later logins.
            _ticketResponse ??= Callback<GetAuthSessionTicketResponse_t>.Create(OnTicketResponse);
            // RunContinuationsAsynchronously keeps the code after the await from running inline
            // inside Steam's callback dispatch.
            _pendingTicket = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            _pendingHandle = SteamUser.GetAuthSessionTicket(buffer, buffer.Length, out var ticketSize, ref steamId);
            // An invalid handle or a zero size means Steam issued nothing, so there is no callback
            // to wait for.
            if (_pendingHandle == HAuthTicket.Invalid || ticketSize == 0)
            {
                throw new InvalidOperationException("Steam hat kein Auth-Ticket ausgestellt.");
            }

            // Whichever finishes first wins, and either a timeout or a non-OK result cancels the
            // ticket with Steam and aborts the login.
            var completed = await Task.WhenAny(_pendingTicket.Task, Task.Delay(TicketTimeout));
            if (completed != _pendingTicket.Task || !_pendingTicket.Task.Result)
            {
                CancelPendingTicket();
                throw new InvalidOperationException("Steam hat das Auth-Ticket nicht bestaetigt.");
            }

            // BitConverter yields dash-separated pairs, and removing the dashes gives plain
            // uppercase hex; for example, bytes 0x0A and 0xFF become 0AFF.
            var hex = BitConverter.ToString(buffer, 0, (int)ticketSize).Replace("-", string.Empty);
            try
            {
                return await PostAsync<AccessTokenDto>("auth/steam", new { ticket = hex });
            }
            catch (Exception e)
            {
                // The failure is logged with the endpoint and rethrown, so RefreshAsync's finally
                // still clears the pending task.
                Debug.LogError($"[PlatformAuth] Steam-Login fehlgeschlagen ({_baseUrl}/auth/steam): {e.Message}");
                throw;
            }
        }

        private void OnTicketResponse(GetAuthSessionTicketResponse_t response)
        {
            // Responses for any handle other than the pending one are ignored.
            if (response.m_hAuthTicket != _pendingHandle)
            {
                return;
            }
            _pendingTicket?.TrySetResult(response.m_eResult == EResult.k_EResultOK);
        }

        private void CancelPendingTicket()
        {
            // Nothing is cancelled when no ticket is pending, and afterwards the handle is reset
            // so a late callback no longer matches.
            if (_pendingHandle == HAuthTicket.Invalid)
            {
                return;
            }
            SteamUser.CancelAuthTicket(_pendingHandle);
            _pendingHandle = HAuthTicket.Invalid;
        }

        private Task<AccessTokenDto> FailWithoutSteamAsync()
        {
            throw new InvalidOperationException("Steam laeuft nicht. Starte das Spiel ueber Steam.");
        }

        private Task<T> PostAsync<T>(string path, object body)
        {
            return UnityMainThread.Run(async () =>
            {
                // The body is serialized by Json.NET and sent as application/json, for example
                // {"ticket":"0AFF"}.
                using var request = UnityWebRequest.Post(_baseUrl + path, JsonConvert.SerializeObject(body), "application/json");
                await request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    var detail = request.downloadHandler?.text;
                    // The error text prefers the response body over UnityWebRequest's error and
                    // appends the path so the failing call can be identified.
                    throw new Exception(string.IsNullOrWhiteSpace(detail)
                        ? request.error + " (" + path + ")"
                        : detail + " (" + path + ")");
                }
                // Json.NET's default case-insensitive property matching fills the DTO from the
                // response body.
                return JsonConvert.DeserializeObject<T>(request.downloadHandler.text);
            });
        }

        private class AccessTokenDto
        {
            public string AccessToken { get; set; }
            /// <summary>
            /// Lifetime in seconds, added to the current UTC time to get the cache expiry.
            /// </summary>
            public int ExpiresIn { get; set; }
            public Guid PlayerId { get; set; }
            public string PlayerName { get; set; }
        }
    }
}
