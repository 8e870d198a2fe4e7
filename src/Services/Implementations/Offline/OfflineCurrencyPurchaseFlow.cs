/*
 * Simulates a coin purchase without a store or server. It adds a fixed grant to the shared
 * OfflineState balance and returns the new balance in an already completed task.
 */
using System.Threading.Tasks;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Offline
{
    /// <inheritdoc cref="ICurrencyPurchaseFlow"/>
    public class OfflineCurrencyPurchaseFlow : ICurrencyPurchaseFlow
    {
        private const int TestCoinsGranted = 500;

        private readonly OfflineState _state;

        public OfflineCurrencyPurchaseFlow(OfflineState state)
        {
            _state = state;
        }

        public Task<CurrencyPurchaseResultDto> BuyTestProductAsync()
        {
            // Each call adds 500, so a balance of 100 reads 600 after one call and 1100 after two.
            _state.Balance += TestCoinsGranted;

            return Task.FromResult(new CurrencyPurchaseResultDto
            {
                Balance = _state.Balance
            });
        }
    }
}
