/*
 * Registers the app-wide services in the Reflex container, each one as a singleton. UI, input,
 * audio, skin and match-setup services are always registered. The command line then decides
 * between offline implementations that share one OfflineState object and online clients built
 * around one ApiClient for the host URL. Lazy registrations are created on first resolve and eager
 * ones when the container is built, which also creates any lazy services their factories resolve.
 */
using Elbevo.Boot;
using Elbevo.Services.Implementations;
using Elbevo.Services.Implementations.Local;
using Elbevo.Services.Implementations.Offline;
using Elbevo.Services.Implementations.Steam;
using Elbevo.Services.Interfaces;
using Reflex.Core;
using Reflex.Enums;
using UnityEngine;

namespace Elbevo.Services.Installers
{
    public class RootInstaller : MonoBehaviour, IInstaller
    {
        /// <summary>
        /// Basis-URL des API-Hosts.
        /// </summary>
        private static string GetIp()
        {
            // Returns the argument after "--api-url", so "--api-url X" gives X; if the flag is
            // absent or is the last argument, the built-in default is used.
            string[] args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "--api-url");
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : "https://api.gameservice.example/";
        }

        /// <summary>
        /// Offline-Modus: kein Steam, kein Backend — lokale Ersatz-Implementierungen je API-Schnittstelle.
        /// </summary>
        private static bool IsOfflineMode()
        {
            // Only the presence of "--offline" anywhere in the arguments counts; the flag takes no
            // value.
            return System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "--offline") >= 0;
        }

        public void InstallBindings(ContainerBuilder builder)
        {
            ulong discordAppId = 0UL;
            // Both values are read once per InstallBindings call; the offline branch never uses
            // ip.
            string ip = GetIp();
            bool offline = IsOfflineMode();

            // RegisterType leaves construction of these services, including their constructor
            // arguments, to the container.
            builder.RegisterType(typeof(ConnectionInfoProvider), new[] { typeof(IConnectionInfoProvider) }, Lifetime.Singleton, Resolution.Lazy);
            builder.RegisterType(typeof(InputHandler), new[] { typeof(IInputHandler) }, Lifetime.Singleton, Resolution.Lazy);
            builder.RegisterType(typeof(AudioManager), new[] { typeof(IAudioManager) }, Lifetime.Singleton, Resolution.Lazy);
            builder.RegisterType(typeof(ConfirmationBoxService), new[] { typeof(IConfirmationBox) }, Lifetime.Singleton, Resolution.Lazy);
            builder.RegisterType(typeof(ProgressIndicatorService), new[] { typeof(IProgressIndicator) }, Lifetime.Singleton, Resolution.Lazy);
            builder.RegisterType(typeof(LoadingScreenService), new[] { typeof(ILoadingScreen) }, Lifetime.Singleton, Resolution.Lazy);
            builder.RegisterType(typeof(ResourcesSkinProvider), new[] { typeof(ISkinProvider) }, Lifetime.Singleton, Resolution.Lazy);
            builder.RegisterType(typeof(LocalMatchSetupHolder), new[] { typeof(ILocalMatchSetup) }, Lifetime.Singleton, Resolution.Lazy);

            if (offline)
            {
                // The platform, game, shop and purchase-flow factories all capture this one
                // object, so they share the same OfflineState instance.
                OfflineState state = new OfflineState();
                builder.RegisterFactory(c => (IPlatformApiClient)new OfflinePlatformApiClient(state), Lifetime.Singleton, Resolution.Eager);
                builder.RegisterFactory(c => (IDiscordService)new OfflineDiscordService(), Lifetime.Singleton, Resolution.Lazy);
                builder.RegisterFactory(c => (ILobbyService)new OfflineLobbyService(), Lifetime.Singleton, Resolution.Eager);
                builder.RegisterFactory(c => (IGameApiClient)new OfflineGameApiClient(state), Lifetime.Singleton, Resolution.Lazy);
                builder.RegisterFactory(c => (IShopApiClient)new OfflineShopApiClient(state), Lifetime.Singleton, Resolution.Lazy);
                builder.RegisterFactory(c => (IStatsApiClient)new OfflineStatsApiClient(), Lifetime.Singleton, Resolution.Eager);
                builder.RegisterFactory(c => (ICurrencyPurchaseFlow)new OfflineCurrencyPurchaseFlow(state), Lifetime.Singleton, Resolution.Eager);
                // Resolves the shared ILocalMatchSetup singleton, so match settings stored there
                // reach the offline match flow.
                builder.RegisterFactory(c => (IMatchFlow)new OfflineMatchFlow(c.Resolve<ILocalMatchSetup>(), null, false), Lifetime.Singleton, Resolution.Eager);
                builder.RegisterFactory(c => (IMatchmakingFlow)new OfflineMatchmakingFlow(), Lifetime.Singleton, Resolution.Eager);
            }
            else
            {
                builder.RegisterFactory(c => (IPlatformApiClient)new PlatformAuthClient(ip), Lifetime.Singleton, Resolution.Eager);
                // Registered by type, so its constructor dependencies come from the container.
                builder.RegisterType(typeof(SteamLobbyService), new[] { typeof(ILobbyService) }, Lifetime.Singleton, Resolution.Eager);

                builder.RegisterFactory(c => (IDiscordService)new DiscordService(discordAppId), Lifetime.Singleton, Resolution.Lazy);
                // Resolves IApiClient, which is registered on the next line; factories run only at
                // resolve time, so this order works.
                builder.RegisterFactory(c => (IGameApiClient)new GameApiClient(c.Resolve<IPlatformApiClient>(), c.Resolve<IApiClient>()), Lifetime.Singleton, Resolution.Lazy);
                // This single ApiClient shares the host URL and the platform client, and every
                // online API client below resolves this same instance.
                builder.RegisterFactory(c => (IApiClient)new ApiClient(ip, c.Resolve<IPlatformApiClient>()), Lifetime.Singleton, Resolution.Lazy);
                builder.RegisterFactory(c => (IMatchApiClient)new MatchApiClient(c.Resolve<IApiClient>()), Lifetime.Singleton, Resolution.Lazy);
                builder.RegisterFactory(c => (IShopApiClient)new ShopApiClient(c.Resolve<IApiClient>()), Lifetime.Singleton, Resolution.Lazy);
                builder.RegisterFactory(c => (IStatsApiClient)new StatsApiClient(c.Resolve<IApiClient>()), Lifetime.Singleton, Resolution.Eager);
                builder.RegisterFactory(c => (ICurrencyPurchaseApiClient)new CurrencyPurchaseApiClient(c.Resolve<IApiClient>()), Lifetime.Singleton, Resolution.Lazy);
                builder.RegisterFactory(c => (ICurrencyPurchaseFlow)new SteamCurrencyPurchaseFlow(c.Resolve<ICurrencyPurchaseApiClient>()), Lifetime.Singleton, Resolution.Eager);

                // Because it is eager, this factory also creates the lazy match API client,
                // ApiClient and DiscordService when the container is built.
                builder.RegisterFactory(c => (IMatchFlow)new MatchFlowService(c.Resolve<ILobbyService>(), c.Resolve<IMatchApiClient>(), c.Resolve<IDiscordService>()), Lifetime.Singleton, Resolution.Eager);
                builder.RegisterFactory(c => (IMatchmakingApiClient)new MatchmakingApiClient(c.Resolve<IApiClient>()), Lifetime.Singleton, Resolution.Eager);
                // Resolves the same IMatchApiClient instance as MatchFlowService.
                builder.RegisterFactory(c => (IMatchmakingFlow)new MatchmakingFlowService(c.Resolve<IMatchmakingApiClient>(), c.Resolve<IMatchApiClient>()), Lifetime.Singleton, Resolution.Eager);
            }
        }
    }
}
