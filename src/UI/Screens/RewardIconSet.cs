/*
 * Holds designer-assigned sprites for box rewards and maps a reward to one of them. Item and
 * item-mix rewards look up their item type, hellmet rewards pick the normal or the super sprite,
 * vehicle rewards look up their vehicle type, and every other kind gets null. Lookups scan the
 * arrays in order, so the first matching entry wins and a type with no entry yields null.
 */
using System;
using Elbevo.Core.ECS.Types;
using UnityEngine;

namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Designer-editierbare Icons fuer den Bauauftrags-Radial: Elbevo sowie jeden
    /// Gegenstands- und Fahrzeugtyp, einfach im Inspektor zuweisen.
    /// </summary>
    [CreateAssetMenu(menuName = "Elbevo/Reward Icon Set", fileName = "RewardIconSet")]
    public class RewardIconSet : ScriptableObject
    {
        [Header("Elbevo")]
        [Tooltip("Belohnung 'ein weiterer Hellmet fuer die Basis'.")]
        [SerializeField] private Sprite hellmetIcon;

        [Tooltip("Dasselbe, aber fuer den staerkeren Super-Hellmet.")]
        [SerializeField] private Sprite superHellmetIcon;

        [Header("Gegenstaende")]
        [Tooltip("Deckt Item- und ItemMix-Belohnungen ab sowie den Ersatz, den es gibt, wenn eine Basis ihre Elbevo schon voll hat.")]
        [SerializeField] private ItemIcon[] itemIcons = Array.Empty<ItemIcon>();

        [Header("Fahrzeuge")]
        [SerializeField] private VehicleIcon[] vehicleIcons = Array.Empty<VehicleIcon>();

        [Header("Bedienung")]
        [Tooltip("Mitte des Bauauftrags-Rads: loslassen, ohne sich fuer etwas zu entscheiden.")]
        [SerializeField] private Sprite cancelIcon;

        public Sprite CancelIcon => cancelIcon;

        [Serializable]
        public struct ItemIcon
        {
            public ItemType item;
            public Sprite icon;
        }

        [Serializable]
        public struct VehicleIcon
        {
            public VehicleType vehicle;
            public Sprite icon;
        }

        public Sprite Resolve(BoxReward reward)
        {
            switch (reward.Kind)
            {
                case BoxRewardKind.Item:
                // An ItemMix resolves through reward.Item, exactly like a single item.
                case BoxRewardKind.ItemMix:
                    return FindItemIcon(reward.Item);
                case BoxRewardKind.Elbevo:
                    return reward.IsSuperHellmet ? superHellmetIcon : hellmetIcon;
                case BoxRewardKind.Vehicle:
                    return FindVehicleIcon(reward.Vehicle);
                default:
                    return null;
            }
        }

        private Sprite FindItemIcon(ItemType item)
        {
            for (int i = 0; i < itemIcons.Length; i++)
            {
                // If a type appears twice, the first entry wins; an entry with no sprite assigned
                // returns null.
                if (itemIcons[i].item == item)
                    return itemIcons[i].icon;
            }

            return null;
        }

        private Sprite FindVehicleIcon(VehicleType vehicle)
        {
            for (int i = 0; i < vehicleIcons.Length; i++)
            {
                // Uses the same first-match rule as the item lookup.
                if (vehicleIcons[i].vehicle == vehicle)
                    return vehicleIcons[i].icon;
            }

            return null;
        }
    }
}
