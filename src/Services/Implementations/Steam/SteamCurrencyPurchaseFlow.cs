using System;
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Steamworks;

namespace Elbevo.Services.Implementations.Steam
{
    /// <summary>
    /// Steam-Variante des Muenzkaufs: die Server-API legt zuerst eine Bestellung
    /// an (<see cref="ICurrencyPurchaseApiClient.InitTestPurchase"/>). Steam holt
    /// den Nutzer per MicroTxn-Overlay die Zahlung ein und meldet das Ergebnis
    /// per <c>MicroTxnAuthorizationResponse_t</c>. Erst danach wird die
    /// Bestellung bestaetigt (<see cref="ICurrencyPurchaseApiClient.ConfirmPurchase"/>).
    /// </summary>
    public class SteamCurrencyPurchaseFlow : ICurrencyPurchaseFlow
    {
        private readonly ICurrencyPurchaseApiClient _purchaseApi;
        private Callback<MicroTxnAuthorizationResponse_t> _authorizationResponse;

        private TaskCompletionSource<bool> _pendingAuthorization;
        private long _pendingOrderId;

        // Steam kennt kein Abbrechen per Event, falls der Callback ausbleibt,
        // darf der Knopf nicht auf ewig gesperrt bleiben.
        private static readonly TimeSpan AuthorizationTimeout = TimeSpan.FromMinutes(2);

        public SteamCurrencyPurchaseFlow(ICurrencyPurchaseApiClient purchaseApi)
        {
            _purchaseApi = purchaseApi;
        }

        public async Task<Services.Models.GameApi.CurrencyPurchaseResultDto> BuyTestProductAsync()
        {
            // 1) Bestellung beim Backend anlegen -> OrderId, die Steam kennen muss.
            var init = await _purchaseApi.InitTestPurchase();

            // 2) Auf das Steam-Ergebnis warten.
            if (_authorizationResponse == null)
            {
                // The callback is created on the first purchase and then kept for later ones.
                // Creating a new one on each call would register another handler for the same
                // Steam response.
                _authorizationResponse = Callback<MicroTxnAuthorizationResponse_t>
                    .Create(OnAuthorizationResponse);
            }

            // The order id and the waiting task are set before the await, so the Steam response
            // can be matched to this order and complete it.
            _pendingOrderId = init.OrderId;
            _pendingAuthorization = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // If two minutes pass with no response, the purchase counts as not authorized.
            // ConfirmPurchase still runs, with false.
            var responded = await Task.WhenAny(
                _pendingAuthorization.Task,
                Task.Delay(AuthorizationTimeout));

            // Gewonnen hat das Timeout -> wie eine Ablehnung behandeln.
            var authorized = responded == _pendingAuthorization.Task
                             && _pendingAuthorization.Task.Result;

            // 3) Bestaetigung (oder Ablehnung) ans Backend melden.
            return await _purchaseApi.ConfirmPurchase(init.OrderId, authorized);
        }

        /// <summary>
        /// Steam reports the order id as ulong and the backend's OrderId is a long. Responses for
        /// any other order are ignored.
        /// </summary>
        private void OnAuthorizationResponse(MicroTxnAuthorizationResponse_t response)
        {
            // Nur die Antwort zur eigenen (laufenden) Bestellung auswerten.
            if ((long)response.m_ulOrderID != _pendingOrderId) return;

            // TrySetResult does nothing if the task is already complete, so a late or repeated
            // response cannot throw. Any non-zero m_bAuthorized means approved.
            _pendingAuthorization?.TrySetResult(response.m_bAuthorized != 0);
        }
    }
}
