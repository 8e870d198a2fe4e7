/*
 * Shapes for the shop offer, a single shop entry, and a purchase request and its result; entries
 * and results share an int Kind that IsMusic compares with ShopItemKind.Music.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Services.Models.GameApi
{
    /// <summary>
    /// Das Shop-Angebot mit dem Kontostand des Spielers.
    /// </summary>
    public class ShopOfferDto
    {
        public int Balance { get; set; }
        public List<ShopEntryDto> Items { get; set; } = new();
    }

    public class ShopEntryDto
    {
        public Guid Id { get; set; }

        /// <summary>1 Musik, sonst Skin.</summary>
        public int Kind { get; set; }
        /// <summary>
        /// True only when Kind equals ShopItemKind.Music; any other value is read as a skin.
        /// </summary>
        public bool IsMusic => Kind == ShopItemKind.Music;

        public string SkinName { get; set; } = string.Empty;

        public int Price { get; set; }
        public bool Owned { get; set; }

        public DateTime? AvailableTo { get; set; }
    }

    public class PurchaseDto
    {
        /// <summary>
        /// Matches the Id of a ShopEntryDto.
        /// </summary>
        public Guid ShopItemId { get; set; }
    }

    public class PurchaseResultDto
    {
        public string SkinName { get; set; } = string.Empty;

        /// <summary>Art des gekauften Artikels, wie <see cref="ShopEntryDto.Kind"/>.</summary>
        public int Kind { get; set; }

        public int Balance { get; set; }
    }
}
