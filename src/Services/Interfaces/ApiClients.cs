using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Anmeldung beim Backend: Bearer-Token und Profil des angemeldeten Spielers.
    /// </summary>
    public interface IPlatformApiClient
    {
        Task<string> GetAccessTokenAsync();
        Task<Models.Platform.PlayerDto> GetProfile();
    }

    /// <summary>
    /// JSON ueber HTTP gegen das Backend; Pfade ohne fuehrenden Schraegstrich.
    /// </summary>
    public interface IApiClient
    {
        Task<T> Get<T>(string path);
        Task<T> Post<TBody, T>(string path, TBody body);
        Task<T> Post<T>(string path);
        Task Post<TBody>(string path, TBody body);
        Task Delete(string path);
    }

    /// <summary>
    /// Verbindung zu den Spieldiensten und Spielerdaten. Die Daten kommen ueber OnPlayerDataLoaded.
    /// </summary>
    public interface IGameApiClient
    {
        event Action OnConnectedToServices;
        event Action<InitPlayerData> OnPlayerDataLoaded;
        bool IsInitialized { get; }
        Task Init();
        Task Stop();
        Task GetInitPlayerData();
        Task<SkinDataDto> SetSkin(SkinDataDto skinData);
    }

    public interface IShopApiClient
    {
        Task<ShopOfferDto> GetOffer();
        Task<PurchaseResultDto> Purchase(Guid shopItemId);
    }

    public interface IStatsApiClient
    {
        Task<PlayerProfileDto> GetMyProfile();
        Task<List<MatchSummaryDto>> GetRecentMatches(Guid playerId, int limit);
    }

    public interface IMatchApiClient
    {
        Task<Guid> CreateMatch(string mapName, int maxPlayers, byte weaponSet, int matchDurationMinutes, bool friendlyFire, int botCount);
        Task JoinMatch(Guid matchId);
        Task LeaveMatch(Guid matchId);
        Task SetTeam(Guid matchId, byte team);
        Task StartMatch(Guid matchId, StartMatchDto start);
        Task<MatchStatusDto> GetStatus(Guid matchId);
    }

    public interface IMatchmakingApiClient
    {
        Task<QueueStatusDto> Enqueue(MatchmakingMode mode);
        Task<QueueStatusDto> GetStatus();
        Task Cancel();
    }

    public interface ICurrencyPurchaseApiClient
    {
        Task<InitPurchaseResultDto> InitTestPurchase();
        Task<CurrencyPurchaseResultDto> ConfirmPurchase(long orderId, bool authorized);
    }

    /// <summary>
    /// Kauf des Muenz-Testprodukts; liefert den neuen Kontostand.
    /// </summary>
    public interface ICurrencyPurchaseFlow
    {
        Task<CurrencyPurchaseResultDto> BuyTestProductAsync();
    }

    public interface IConnectionInfoProvider
    {
        GameServerInfo GetGameServerInfo();
        void SetGameServerInfo(GameServerInfo gameServerInfo);
    }

    /// <summary>
    /// Uebergabe des lokalen Match-Setups vom Menue an die Spielszene (einmalig abholbar).
    /// </summary>
    public interface ILocalMatchSetup
    {
        void Set(LocalMatchSetup setup);
        bool TryTake(out LocalMatchSetup setup);
    }
}
