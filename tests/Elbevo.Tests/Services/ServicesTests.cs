/*
 * Builds the root services container from RootInstaller under a chosen command line, then checks
 * what that container hands out. One test checks which implementation each interface gets with and
 * without "--offline". The other tests drive the offline game API, shop and match flow, and the
 * input handler, through their events and return values. Tests in the shared "Services" xUnit
 * collection do not run in parallel with each other, and each test builds the containers it needs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Elbevo.Core.Maps;
using Elbevo.Services.Exceptions;
using Elbevo.Services.Implementations;
using Elbevo.Services.Implementations.Local;
using Elbevo.Services.Implementations.Offline;
using Elbevo.Services.Implementations.Steam;
using Elbevo.Services.Installers;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;
using Reflex.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Elbevo.Tests.Services
{
    /// <summary>
    /// The services as RootInstaller registers them, resolved through the Reflex stand-in. The command
    /// line that RootInstaller reads is replaced for the duration of a test.
    /// </summary>
    [Collection("Services")]
    public class ServicesTests
    {
        /// <summary>
        /// Each call starts the Driver and creates a new GameObject carrying a RootInstaller, so
        /// every call yields its own container.
        /// </summary>
        private static Container Root(params string[] args)
        {
            Driver.Start(typeof(RootInstaller).Assembly, typeof(Driver).Assembly);
            // The replaced command line only holds while the lambda runs, so RootInstaller has to
            // read it during ProjectScope.Init.
            return HostRun.WithCommandLine(args, () => ProjectScope.Init(new GameObject("Root").AddComponent<RootInstaller>()));
        }

        [Fact]
        public void RootInstallerGivesOfflineOrOnlineServicesByCommandLine()
        {
            var offline = Root("--offline");
            // Anything other than "--offline" selects the online branch; here the only argument
            // given is an API URL.
            var online = Root("--api-url", "http://127.0.0.1:1/");

            Assert.IsType<OfflinePlatformApiClient>(offline.Resolve<IPlatformApiClient>());
            Assert.IsType<OfflineLobbyService>(offline.Resolve<ILobbyService>());
            Assert.IsType<OfflineGameApiClient>(offline.Resolve<IGameApiClient>());
            Assert.IsType<OfflineShopApiClient>(offline.Resolve<IShopApiClient>());
            Assert.IsType<OfflineStatsApiClient>(offline.Resolve<IStatsApiClient>());
            Assert.IsType<OfflineCurrencyPurchaseFlow>(offline.Resolve<ICurrencyPurchaseFlow>());
            Assert.IsType<OfflineMatchFlow>(offline.Resolve<IMatchFlow>());
            Assert.IsType<OfflineMatchmakingFlow>(offline.Resolve<IMatchmakingFlow>());
            Assert.IsType<OfflineDiscordService>(offline.Resolve<IDiscordService>());

            Assert.IsType<PlatformAuthClient>(online.Resolve<IPlatformApiClient>());
            Assert.IsType<SteamLobbyService>(online.Resolve<ILobbyService>());
            Assert.IsType<GameApiClient>(online.Resolve<IGameApiClient>());
            Assert.IsType<ShopApiClient>(online.Resolve<IShopApiClient>());
            Assert.IsType<StatsApiClient>(online.Resolve<IStatsApiClient>());
            Assert.IsType<SteamCurrencyPurchaseFlow>(online.Resolve<ICurrencyPurchaseFlow>());
            Assert.IsType<MatchFlowService>(online.Resolve<IMatchFlow>());
            Assert.IsType<MatchmakingFlowService>(online.Resolve<IMatchmakingFlow>());
            Assert.IsType<DiscordService>(online.Resolve<IDiscordService>());
            // These four interfaces are checked only on the online container, so this test says
            // nothing about how the offline branch binds them.
            Assert.IsType<ApiClient>(online.Resolve<IApiClient>());
            Assert.IsType<MatchApiClient>(online.Resolve<IMatchApiClient>());
            Assert.IsType<MatchmakingApiClient>(online.Resolve<IMatchmakingApiClient>());
            Assert.IsType<CurrencyPurchaseApiClient>(online.Resolve<ICurrencyPurchaseApiClient>());

            // Shared by both branches, one instance per container.
            Assert.IsType<InputHandler>(online.Resolve<IInputHandler>());
            // Two resolves from one container give the same object, while the two containers give
            // different ones, so IAudioManager is one instance per container.
            Assert.Same(online.Resolve<IAudioManager>(), online.Resolve<IAudioManager>());
            Assert.NotSame(online.Resolve<IAudioManager>(), offline.Resolve<IAudioManager>());
        }

        [Fact]
        public async Task OfflinePlayerDataArrivesThroughTheEvent()
        {
            var api = Root("--offline").Resolve<IGameApiClient>();
            InitPlayerData data = null;
            int connected = 0;
            api.OnConnectedToServices += () => connected++;
            api.OnPlayerDataLoaded += d => data = d;

            await api.Init();
            // Init runs twice, yet the connected count must stay at 1, so a repeated Init must not
            // raise OnConnectedToServices again.
            await api.Init();
            await api.GetInitPlayerData();
            // The assertions follow one Driver.Step, so the player data event may be raised on a
            // later tick rather than inside GetInitPlayerData.
            Driver.Step();

            Assert.Equal(1, connected);
            Assert.Equal("Offline", data.PlayerName);
            Assert.Equal(5000, data.Balance);
            Assert.Contains("Prototype", data.AvailableSkins);
            // Maps are compared by name and in order, so the offline data must list every
            // MapCatalog entry in catalog order.
            Assert.Equal(MapCatalog.Names, data.AvailableMaps.Select(m => m.Name));
        }

        [Fact]
        public async Task OfflineShopSellsItsOfferAndRefusesUnknownItems()
        {
            var shop = Root("--offline").Resolve<IShopApiClient>();

            var offer = await shop.GetOffer();
            var item = Assert.Single(offer.Items);
            var bought = await shop.Purchase(item.Id);
            // A random Guid matches no offered item, so Purchase must throw an ApiException
            // carrying status 404.
            var refused = await Assert.ThrowsAsync<ApiException>(() => shop.Purchase(Guid.NewGuid()));

            // The offline player starts owning the offered skin, so it is not charged again.
            Assert.True(item.Owned);
            Assert.Equal(item.SkinName, bought.SkinName);
            // The balance after buying equals the balance in the offer, because the item was
            // already owned and nothing was charged.
            Assert.Equal(offer.Balance, bought.Balance);
            Assert.Equal(404, refused.StatusCode);
        }

        [Fact]
        public async Task OfflineMatchStartHandsTheSetupOverOnce()
        {
            var root = Root("--offline");
            var flow = root.Resolve<IMatchFlow>();
            bool allocated = false;
            // The flag turns true only when OnGameAllocated is raised with a null server.
            flow.OnGameAllocated += server => allocated = server == null;

            await flow.HostAsync("Map", 3);
            // After hosting with 3 and closing slot 2, the expected setup has one bot team with
            // value 2 and a StartElbevo of 2.
            await flow.SetSlotAsync(2, LobbySlotType.Closed, 0);
            await flow.StartAsync();

            var setup = root.Resolve<ILocalMatchSetup>();
            Assert.True(allocated);
            Assert.True(setup.TryTake(out var taken));
            // The second TryTake must fail, so StartAsync stores one setup that is removed when
            // taken.
            Assert.False(setup.TryTake(out _));
            Assert.Equal("Map", taken.MapName);
            Assert.Equal(new byte[] { 2 }, taken.BotTeams);
            Assert.Equal(2, taken.StartElbevo);
        }

        [Fact]
        public void InputHandlerJoinsTheFirstDeviceOnlyWhileAccepting()
        {
            HostRun.Start();   // Boot's Bootstrap hands the input handler its PlayerInputManager
            var input = HostRun.Service<IInputHandler>();
            int connected = 0;
            input.OnInputConnected += () => connected++;

            input.SetAcceptInput(false);
            Driver.Press("<Keyboard>/space");
            Driver.Step();
            Driver.Release("<Keyboard>/space");
            Driver.Step();
            // PlayerInput is tested as a Unity object, so false means no player exists; the press
            // and release while not accepting must not join one.
            Assert.False(input.PlayerInput);

            input.SetAcceptInput(true);
            Driver.Press("<Gamepad>/buttonSouth");
            Driver.Step();
            var player = input.PlayerInput;
            // The gamepad press joins a player that holds that gamepad as its only device.
            Assert.IsAssignableFrom<Gamepad>(Assert.Single(player.devices));

            // Joined: a second device does not join another player.
            input.SetAcceptInput(true);
            Driver.Press("<Keyboard>/space");
            Driver.Step();
            // Accepting again and pressing a keyboard key still leaves one connection event, the
            // same player, and one PlayerInput in the scene.
            Assert.Equal(1, connected);
            Assert.Same(player, input.PlayerInput);
            Assert.Single(PlayerInput.all);
        }
    }
}
