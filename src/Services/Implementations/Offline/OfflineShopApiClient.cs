/*
 * Simulates the shop against the shared OfflineState. There is one offer with a fixed ID, skin and
 * price of 500. Its Owned flag and the balance are read from the state on each call. Purchase
 * checks the ID, then ownership, then funds, and only then deducts the price and records the skin.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Services.Exceptions;
using Elbevo.Services.Interfaces;
using Elbevo.Services.Models.GameApi;

namespace Elbevo.Services.Implementations.Offline
{
    /// IShopApiClient ohne Backend: ein einziges Testangebot fuer 500 - lokale
    /// Muenzen (OfflineState.Balance) werden abgezogen, der Skin gilt danach
    /// als gekauft.
    public class OfflineShopApiClient : IShopApiClient
    {
        private const string TestSkinName = "Prototype";
        private const int TestPrice = 500;
        private static readonly Guid TestEntryId = new Guid("11111111-1111-1111-1111-111111111111");

        private readonly OfflineState _state;

        public OfflineShopApiClient(OfflineState state)
        {
            _state = state;
        }

        /// <summary>
        /// The balance and ownership are read at call time, so an offer fetched after a purchase
        /// reflects it.
        /// </summary>
        public Task<ShopOfferDto> GetOffer() => Task.FromResult(new ShopOfferDto
        {
            Balance = _state.Balance,
            Items = new System.Collections.Generic.List<ShopEntryDto>
            {
                new ShopEntryDto
                {
                    Id = TestEntryId,
                    SkinName = TestSkinName,
                    Price = TestPrice,
                    Owned = _state.OwnedSkins.Contains(TestSkinName)
                }
            }
        });

        public Task<PurchaseResultDto> Purchase(Guid shopItemId)
        {
            // The checks throw directly from the method rather than returning a faulted task.
            // ApiException carries the HTTP-style codes 404 and 409.
            if (shopItemId != TestEntryId)
                throw new ApiException("Dieses Angebot gibt es nicht mehr.", 404, "shop/purchase");
            // Buying a skin that is already owned charges nothing and returns the current balance,
            // so repeating the purchase has no further effect.
            if (_state.OwnedSkins.Contains(TestSkinName))
                return Task.FromResult(new PurchaseResultDto { Balance = _state.Balance, SkinName = TestSkinName });
            // With the default balance of 5000, a purchase leaves 4500. A balance of 400 fails
            // with 409 and leaves the state unchanged.
            if (_state.Balance < TestPrice)
                throw new ApiException("Dafuer reicht dein Guthaben nicht.", 409, "shop/purchase");

            _state.Balance -= TestPrice;
            _state.OwnedSkins.Add(TestSkinName);
            return Task.FromResult(new PurchaseResultDto { Balance = _state.Balance, SkinName = TestSkinName });
        }
    }
}
