/*
 * Answers the game API from the in-memory OfflineState instead of a server. Init sets the
 * initialized flag and posts OnConnectedToServices to the Unity main thread. GetInitPlayerData
 * builds a snapshot of the name, owned skins, current skin, balance and map catalog, then posts
 * OnPlayerDataLoaded the same way. In both cases the returned task is already complete before
 * listeners hear anything. SetSkin writes a sanitized skin set back into the state, which later
 * GetInitPlayerData calls then report.
 */
using System.Linq;
using System.Threading.Tasks;
using Elbevo.Core.Maps;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Offline
{
    /// <inheritdoc cref="IGameApiClient"/>
    public class OfflineGameApiClient : IGameApiClient
    {
        private readonly OfflineState _state;
        /// <summary>
        /// Makes Init idempotent, so repeated calls post only one connected event. Stop resets it
        /// so a later Init posts again.
        /// </summary>
        private bool _initialized;

        public event System.Action OnConnectedToServices;
        public event System.Action<InitPlayerData> OnPlayerDataLoaded;

        public OfflineGameApiClient(OfflineState state)
        {
            _state = state;
        }

        public bool IsInitialized => _initialized;

        public Task Init()
        {
            if (_initialized) return Task.CompletedTask;

            _initialized = true;

            // asynchron weitergeben, nicht aus Awake/Start heraus -- der Aufrufer
            // soll denselben Ablauf erwarten wie gegen den echten Server.
            UnityMainThread.Post(() => OnConnectedToServices?.Invoke());
            return Task.CompletedTask;
        }

        public Task Stop()
        {
            _initialized = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The returned task is complete at once; the data reaches callers only when the posted
        /// callback runs, so they should wait for OnPlayerDataLoaded, not the task.
        /// </summary>
        public Task GetInitPlayerData()
        {
            // ToList builds new lists, so this snapshot does not follow later changes to the
            // state's owned skins.
            var data = new InitPlayerData
            {
                WonGames = 0,
                PlayerName = _state.PlayerName,
                AvailableSkins = _state.OwnedSkins.ToList(),
                CurrentSkin = _state.CurrentSkin,
                Balance = _state.Balance,
                AvailableMaps = MapCatalog.Names.Select(name =>
                    {
                        // Falls back to the catalog name when the map cannot be built or its
                        // display name is empty or whitespace. A map whose DisplayName is blank is
                        // therefore listed under its Name.
                        var displayName = MapCatalog.TryBuild(name, out var map) &&
                                          !string.IsNullOrWhiteSpace(map.DisplayName)
                                              ? map.DisplayName
                                              : name;

                        return new MapInfoDto
                        {
                            Name = name,
                            DisplayName = displayName
                        };
                    })
                    .ToList()
            };

            UnityMainThread.Post(() => OnPlayerDataLoaded?.Invoke(data));
            return Task.CompletedTask;
        }

        public Task<SkinDataDto> SetSkin(SkinDataDto skinData)
        {
            // Ein Slot ohne Skin fiele im Menü auf den nackten Platzhalter zurück
            // – also wie der Server: unbekannte oder fehlende Namen auf den Standard.
            string Allowed(string requested) =>
                !string.IsNullOrWhiteSpace(requested) && _state.OwnedSkins.Contains(requested)
                    ? requested
                    : "Hellmet";

            // Each slot is checked on its own, so one unowned name resets only that slot. A null
            // skinData sets all six slots to "Hellmet".
            _state.CurrentSkin = new SkinDataDto
            {
                Helmet = Allowed(skinData?.Helmet),
                Face = Allowed(skinData?.Face),
                Body = Allowed(skinData?.Body),
                Legs = Allowed(skinData?.Legs),
                Platform = Allowed(skinData?.Platform),
                House = Allowed(skinData?.House)
            };

            // Returns the object now stored in the state, so the caller sees which requested names
            // were replaced.
            return Task.FromResult(_state.CurrentSkin);
        }
    }
}
