/*
 * Reads the shop offer with GET and buys an item with POST, sending only the item id in the body;
 * errors surface as whatever IApiClient throws.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Local
{
    /// <summary>
    /// GET shop und POST shop/purchase (404 unbekanntes Angebot, 409 Guthaben zu niedrig).
    /// </summary>
    public class ShopApiClient : IShopApiClient
    {
        private readonly IApiClient _apiClient;

        public ShopApiClient(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public Task<ShopOfferDto> GetOffer() => _apiClient.Get<ShopOfferDto>("shop");

        /// <summary>
        /// Only the item id is sent; the result reports what was bought.
        /// </summary>
        public Task<PurchaseResultDto> Purchase(Guid shopItemId)
            => _apiClient.Post<PurchaseDto, PurchaseResultDto>("shop/purchase", new PurchaseDto { ShopItemId = shopItemId });
    }
}
