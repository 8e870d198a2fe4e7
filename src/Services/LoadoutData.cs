using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// What the player currently has equipped, one item id per slot, kept in PlayerPrefs.
    /// A slot that was never set reads as "none".
    /// </summary>
    public static class LoadoutData
    {
        private const string KeyPrefix = "loadout.";
        private const string DefaultItemId = "none";

        public static string GetEquippedItemId(LoadoutSlot slot)
        {
            // The key is the prefix plus the enum name. Example: Helmet becomes "loadout.Helmet".
            // Renaming a member loses the saved choice.
            return PlayerPrefs.GetString(KeyPrefix + slot.ToString(), DefaultItemId);
        }

        public static void SetEquippedItemId(LoadoutSlot slot, string itemId)
        {
            PlayerPrefs.SetString(KeyPrefix + slot.ToString(), itemId);
        }
    }
}
