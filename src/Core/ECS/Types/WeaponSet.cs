/*
 * Maps each build order to the reward it yields. A WeaponSet holds its rewards in a dictionary
 * keyed by order. GetReward turns a missing key into a plain ammo item instead of failing.
 * WeaponSets keeps the known sets in a static array. Lookups by id search it linearly, and
 * GetOrStandard falls back to the first entry. BoxReward is an immutable value that carries every
 * field a reward kind might use.
 */
using System;
using System.Collections.Generic;

namespace Elbevo.Core.ECS.Types
{
    public enum WeaponSetId : byte
    {
        /// <summary>
        /// Only one id exists, and the sole set in WeaponSets.All uses it.
        /// </summary>
        Classic,
    }

    /// <summary>
    /// What a finished build order gives. Either picks Item or RareItem; a Hellmet reward gives Item instead when
    /// the base is full.
    /// </summary>
    public readonly struct BoxReward
    {
        /// <summary>
        /// Rare item, super flag and vehicle have defaults, so plain item rewards name only their
        /// kind and item.
        /// </summary>
        public BoxReward(BoxRewardKind kind, ItemType item, ItemType rareItem = ItemType.Ammo, bool isSuperHellmet = false,
            VehicleType vehicle = VehicleType.Tank)
        {
            Kind = kind;
            Item = item;
            RareItem = rareItem;
            IsSuperHellmet = isSuperHellmet;
            Vehicle = vehicle;
        }

        public BoxRewardKind Kind { get; }
        public ItemType Item { get; }
        public ItemType RareItem { get; }
        public bool IsSuperHellmet { get; }
        public VehicleType Vehicle { get; }
    }

    /// <summary>The rewards of every build order.</summary>
    public sealed class WeaponSet
    {
        /// <summary>
        /// Kept as the reference passed in; the class itself never changes it.
        /// </summary>
        private readonly Dictionary<BoxBuildType, BoxReward> _rewards;

        public WeaponSet(WeaponSetId id, string displayName, Dictionary<BoxBuildType, BoxReward> rewards)
        {
            Id = id;
            DisplayName = displayName;
            _rewards = rewards;
        }

        public WeaponSetId Id { get; }
        public string DisplayName { get; }

        /// <summary>None and unknown orders give an ammo item, so the call never throws.</summary>
        public BoxReward GetReward(BoxBuildType order)
        {
            // Build orders absent from the dictionary, including None, get an Item reward of Ammo.
            return _rewards.TryGetValue(order, out var reward) ? reward : new BoxReward(BoxRewardKind.Item, ItemType.Ammo);
        }
    }

    public static class WeaponSets
    {
        /// <summary>
        /// High_Damage yields ItemType.Rifle, the same value as Minigun. Multishot gives a vehicle,
        /// and InnerCorner a super hellmet.
        /// </summary>
        public static WeaponSet[] All { get; } =
        {
            new WeaponSet(WeaponSetId.Classic, "Classic", new Dictionary<BoxBuildType, BoxReward>
            {
                { BoxBuildType.High_Damage, new BoxReward(BoxRewardKind.Item, ItemType.Rifle) },
                { BoxBuildType.BouncyShot, new BoxReward(BoxRewardKind.Either, ItemType.Granade, ItemType.Bazooka) },
                { BoxBuildType.Fast_KD, new BoxReward(BoxRewardKind.Item, ItemType.Shotgun) },
                { BoxBuildType.High_KD, new BoxReward(BoxRewardKind.Either, ItemType.Mortar, ItemType.Bazooka) },
                { BoxBuildType.Multishot, new BoxReward(BoxRewardKind.Vehicle, ItemType.Ammo) },
                { BoxBuildType.Defensive, new BoxReward(BoxRewardKind.Hellmet, ItemType.HealthKit) },
                { BoxBuildType.Ramp, new BoxReward(BoxRewardKind.Item, ItemType.Ammo) },
                { BoxBuildType.Wall, new BoxReward(BoxRewardKind.Item, ItemType.HealthKit) },
                { BoxBuildType.Corner, new BoxReward(BoxRewardKind.Item, ItemType.Pistole) },
                { BoxBuildType.InnerCorner, new BoxReward(BoxRewardKind.Hellmet, ItemType.BigHeart, isSuperHellmet: true) },
                { BoxBuildType.OutCorner, new BoxReward(BoxRewardKind.Either, ItemType.Shotgun, ItemType.Granade) },
                { BoxBuildType.TinyCorner, new BoxReward(BoxRewardKind.Item, ItemType.Granade) },
                { BoxBuildType.Stair1, new BoxReward(BoxRewardKind.Item, ItemType.BigHeart) },
            }),
        };

        /// <summary>
        /// Linear search by id; true if any set matches.
        /// </summary>
        public static bool Exists(WeaponSetId id) => Array.Exists(All, s => s.Id == id);

        /// <summary>Unknown ids give the first (standard) set.</summary>
        public static WeaponSet GetOrStandard(WeaponSetId id) => Array.Find(All, s => s.Id == id) ?? All[0];
    }
}
