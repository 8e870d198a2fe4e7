/*
 * Runs a matchmaking search. StartAsync enqueues the player for a mode, reports the first queue
 * status, and then hands off to a background loop. That loop polls the queue once per second until
 * a match id arrives, then polls that match until a game server is ready, the match fails or two
 * minutes pass. Progress, the allocated server with its map name, or a failure text are pushed out
 * through the three events. The CancellationTokenSource in _search is the only state that marks an
 * active search, and Stop clearing it both ends the loop and lets a new StartAsync begin.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Elbevo.Services.Exceptions;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    public class MatchmakingFlowService : IMatchmakingFlow
    {
        private readonly IMatchmakingApiClient _queueApi;
        private readonly IMatchApiClient _matchApi;

        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan AllocationTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Non-null exactly while a search runs; IsSearching reads it, and Stop cancels and nulls
        /// it.
        /// </summary>
        private CancellationTokenSource _search;
        /// <summary>
        /// Kept so the loop can re-enqueue into the same mode and tag every progress report with
        /// it.
        /// </summary>
        private MatchmakingMode _mode;

        public MatchmakingFlowService(IMatchmakingApiClient queueApi, IMatchApiClient matchApi)
        {
            _queueApi = queueApi;
            _matchApi = matchApi;
        }

        public bool IsAvailable => true;
        public bool IsSearching => _search != null;

        public event Action<MatchmakingProgress> OnProgress;
        public event Action<GameServerInfo, string> OnGameAllocated;
        public event Action<string> OnFailed;

        public async Task StartAsync(MatchmakingMode mode)
        {
            // A second start during a search is ignored rather than queued, so the first search's
            // mode stays in effect.
            if (IsSearching)
            {
                return;
            }

            _mode = mode;
            _search = new CancellationTokenSource();
            // The token is captured here so the loop keeps watching this search's source even
            // after Stop has nulled the field.
            var token = _search.Token;

            try
            {
                Report(await _queueApi.Enqueue(mode), found: false);
            }
            catch
            {
                // If enqueueing throws, the search state is cleared before rethrowing, so
                // IsSearching is false and a retry can start.
                Stop();
                throw;
            }

            // Fire-and-forget: StartAsync returns once enqueued, and the loop's own catch blocks
            // route its errors to OnFailed.
            _ = SearchLoop(token);
        }

        public async Task CancelAsync()
        {
            if (!IsSearching)
            {
                return;
            }

            // Local state is cleared before the server call, so the loop stops even if cancelling
            // on the server fails or takes long.
            Stop();
            try
            {
                await _queueApi.Cancel();
            }
            catch (Exception e)
            {
                // Der lokale Sucher ist bereits beendet.
                Debug.LogWarning($"[Matchmaking] Abbrechen: {e.Message}");
            }
        }

        private async Task SearchLoop(CancellationToken token)
        {
            try
            {
                Guid matchId;
                while (true)
                {
                    // The delay comes first, so the first status after StartAsync's report is
                    // fetched one second later.
                    await Task.Delay(PollInterval, token);
                    var status = await _queueApi.GetStatus();
                    // GetStatus takes no token, so a cancellation during the call is only noticed
                    // here, before anything is reported.
                    token.ThrowIfCancellationRequested();

                    // A Matched state without a match id is treated like any other waiting state
                    // and keeps polling.
                    if (status.State == "Matched" && status.MatchId is { } found)
                    {
                        Report(status, found: true);
                        matchId = found;
                        break;
                    }

                    if (status.State == "None")
                    {
                        // The status returned by this enqueue call replaces the lost one, so the
                        // report below reflects the fresh queue entry.
                        status = await _queueApi.Enqueue(_mode); // neu einreihen, wenn der Server uns verloren hat
                    }
                    Report(status, found: false);
                }

                // The two-minute allocation budget starts once the match is found; with one-second
                // polls, at most about 120 status checks fit before the timeout.
                var deadline = DateTime.UtcNow + AllocationTimeout;
                while (true)
                {
                    // The first match status is requested right after the match is found, because
                    // this loop's delay sits at its end.
                    var match = await _matchApi.GetStatus(matchId);
                    token.ThrowIfCancellationRequested();

                    if (match.State == MatchState.Failed)
                    {
                        Fail(match.FailureReason ?? "Es konnte kein Spielserver zugeteilt werden.");
                        return;
                    }
                    // Ready alone is not enough: the loop keeps waiting until an IP is present.
                    if (match.State == MatchState.Ready && !string.IsNullOrEmpty(match.Ip))
                    {
                        // Stop runs before the event, so handlers already see IsSearching false
                        // and may start a new search.
                        Stop();
                        OnGameAllocated?.Invoke(new GameServerInfo
                        {
                            Ip = match.Ip,
                            Port = match.Port ?? 0,
                            JoinTicket = match.JoinTicket ?? string.Empty
                        }, match.MapName);
                        return;
                    }
                    // Checked after Failed and Ready, so a final status that arrives just past the
                    // deadline still takes precedence over the timeout.
                    if (DateTime.UtcNow > deadline)
                    {
                        Fail("Die Zuteilung hat zu lange gedauert.");
                        return;
                    }

                    await Task.Delay(PollInterval, token);
                }
            }
            catch (OperationCanceledException)
            {
                // CancelAsync hat den Zustand schon zurueckgesetzt.
            }
            catch (ApiException e)
            {
                // ApiException messages reach listeners unchanged; any other exception is logged
                // in full and replaced by a generic connection message.
                Fail(e.Message);
            }
            catch (Exception e)
            {
                Debug.LogError($"[Matchmaking] Suche fehlgeschlagen: {e}");
                Fail("Die Verbindung zu den Spieldiensten ist abgerissen.");
            }
        }

        /// <summary>
        /// Found comes from the caller because only the loop knows whether this status ended the
        /// queue phase.
        /// </summary>
        private void Report(QueueStatusDto status, bool found) => OnProgress?.Invoke(
            new MatchmakingProgress
            {
                Mode = _mode,
                WaitedSeconds = status.WaitedSeconds,
                PlayersSearching = status.PlayersSearching,
                Found = found
            });

        private void Fail(string reason)
        {
            // Stop precedes OnFailed, so a handler that immediately restarts the search is not
            // rejected by IsSearching.
            Stop();
            OnFailed?.Invoke(reason);
        }

        private void Stop()
        {
            // Cancel before Dispose wakes any pending Task.Delay in the loop, and the
            // null-conditional calls make a repeated Stop harmless.
            _search?.Cancel();
            _search?.Dispose();
            _search = null;
        }
    }
}
