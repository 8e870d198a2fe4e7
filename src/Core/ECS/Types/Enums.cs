namespace Elbevo.Core.ECS.Types
{
    /// <summary>
    /// Pickups. Several spellings share one value (old renames); the nine distinct values are Ammo, HealthKit,
    /// BigHeart, Pistole, Bazooka, Granade, Minigun, Mortar and Shotgun.
    /// </summary>
    public enum ItemType : byte
    {
        Ammo,
        HealthKit,
        SimpleHealth = HealthKit,
        FirstAid = HealthKit,
        BigHeart,
        Pistole,
        Pistol = Pistole,
        Bazooka,
        Granade,
        Granades = Granade,
        Minigun,
        Rifle = Minigun,
        Rifle1 = Minigun,
        Rifle5 = Minigun,
        Mortar,
        Shotgun,
        Shottgun1 = Shotgun,
        Shottgun5 = Shotgun,
    }

    public enum WeaponType : byte
    {
        None,
        GunShot,
        Rifle,
        Bazooka,
        Mortar,
        Shotgun,
        Granade,
    }

    public enum VehicleType : byte
    {
        Tank,
    }

    public enum ProjectileType : byte
    {
        Granades,
        Rockets,
        Mortar,
    }

    /// <summary>
    /// Build orders. The tutorial's Box and Shield are the wheel's High_Damage and Defensive.
    /// </summary>
    public enum BoxBuildType : byte
    {
        None,
        High_Damage,
        Box = High_Damage,
        BouncyShot,
        Fast_KD,
        High_KD,
        Multishot,
        Defensive,
        Shield = Defensive,
        Ramp,
        Wall,
        Corner,
        InnerCorner,
        OutCorner,
        TinyCorner,
        Stair1,
    }

    /// <summary>Either/ItemMix and Hellmet/Elbevo are the same kinds under two names.</summary>
    public enum BoxRewardKind : byte
    {
        Item,
        Either,
        ItemMix = Either,
        Hellmet,
        Elbevo = Hellmet,
        Vehicle,
    }
}
