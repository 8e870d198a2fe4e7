/*
 * Holds one skin id per loadout slot, reachable either as named properties or through Get and Set
 * keyed by LoadoutSlot. Uniform builds an instance with one id in every listed slot, and Clone
 * gives an independent copy.
 */
namespace Elbevo.Services.Models.GameApi
{
    /// <summary>Der gewählte Skin je Ausrüstungsteil.</summary>
    public class SkinDataDto
    {
        public string Helmet { get; set; } = string.Empty;
        public string Face { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public string Legs { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string House { get; set; } = string.Empty;

        /// <summary>Liest den Wert eines Slots.</summary>
        public string Get(LoadoutSlot slot) => slot switch
        {
            LoadoutSlot.Helmet   => Helmet,
            LoadoutSlot.Face     => Face,
            LoadoutSlot.Body     => Body,
            LoadoutSlot.Legs     => Legs,
            LoadoutSlot.Platform => Platform,
            LoadoutSlot.House    => House,
            _ => throw new System.ArgumentOutOfRangeException(nameof(slot), slot, null),
        };

        /// <summary>Setzt den Wert eines Slots.</summary>
        public void Set(LoadoutSlot slot, string skinId)
        {
            // Any LoadoutSlot value without a case here throws ArgumentOutOfRangeException, in Set
            // as in Get, instead of being ignored.
            switch (slot)
            {
                case LoadoutSlot.Helmet:   Helmet = skinId; break;
                case LoadoutSlot.Face:     Face = skinId; break;
                case LoadoutSlot.Body:     Body = skinId; break;
                case LoadoutSlot.Legs:     Legs = skinId; break;
                case LoadoutSlot.Platform: Platform = skinId; break;
                case LoadoutSlot.House:    House = skinId; break;
                default: throw new System.ArgumentOutOfRangeException(nameof(slot), slot, null);
            }
        }

        /// <summary>Alle Slots auf denselben Wert.</summary>
        public static SkinDataDto Uniform(string skinId)
        {
            var dto = new SkinDataDto();
            // Only slots listed in LoadoutSlotExtensions.All are set; any other slot keeps
            // string.Empty.
            foreach (var slot in LoadoutSlotExtensions.All) dto.Set(slot, skinId);
            return dto;
        }

        /// <summary>
        /// MemberwiseClone copies the six string references; strings are immutable, so changing a
        /// slot on the copy leaves the original as it was.
        /// </summary>
        public SkinDataDto Clone() => (SkinDataDto)MemberwiseClone();
    }
}
