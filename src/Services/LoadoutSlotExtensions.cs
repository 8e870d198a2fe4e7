using Elbevo.Core.Networking.Types;

namespace Elbevo.Services
{
    /// <summary>
    /// Helpers for loadout slots. <see cref="All"/> lists every slot in a fixed order.
    ///
    /// Platform/House are not character parts (<see cref="IsCharacterPart"/>).
    /// </summary>
    public static class LoadoutSlotExtensions
    {
        /// <summary>
        /// A new slot counts as no character part unless it is added here.
        /// </summary>
        public static bool IsCharacterPart(this LoadoutSlot slot)
        {
            return slot == LoadoutSlot.Helmet || slot == LoadoutSlot.Face ||
                   slot == LoadoutSlot.Body || slot == LoadoutSlot.Legs;
        }

        /// <summary>
        /// A new LoadoutSlot member must be added here too, or code looping over All skips it.
        /// </summary>
        public static readonly LoadoutSlot[] All =
        {
            LoadoutSlot.Helmet, LoadoutSlot.Face, LoadoutSlot.Body, LoadoutSlot.Legs,
            LoadoutSlot.Platform, LoadoutSlot.House
        };
    }
}
