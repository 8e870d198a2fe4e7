/*
 * Starts and confirms a currency purchase on the game API through IApiClient. Both calls are POSTs
 * under the relative root "purchases". Confirmation sends back an order ID together with an
 * authorized flag.
 */
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Local
{
    /// POST /purchases/init und POST /purchases/confirm auf der GameApi.
    /// </summary>
    public class CurrencyPurchaseApiClient : ICurrencyPurchaseApiClient
    {
        private const string Root = "purchases";

        private readonly IApiClient _apiClient;

        public CurrencyPurchaseApiClient(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <summary>
        /// No body is passed, so IApiClient's single-argument Post sends an empty JSON object.
        /// </summary>
        public Task<InitPurchaseResultDto> InitTestPurchase()
            => _apiClient.Post<InitPurchaseResultDto>(Root + "/init");

        /// <summary>
        /// orderId and authorized are packed into a ConfirmPurchaseDto, which becomes the JSON
        /// request body.
        /// </summary>
        public Task<CurrencyPurchaseResultDto> ConfirmPurchase(long orderId, bool authorized)
            => _apiClient.Post<ConfirmPurchaseDto, CurrencyPurchaseResultDto>(
                Root + "/confirm", new ConfirmPurchaseDto { OrderId = orderId, Authorized = authorized });
    }
}
