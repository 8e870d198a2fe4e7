namespace Elbevo.Core.Networking.Types.Types
{
    /// <summary>The first part of a predicted world found to differ from a server snapshot.</summary>
    public enum DivergenceReason
    {
        None,
        Match,
        Bases,
        Hellmets,
        Boxes,
        Items,
        Projectiles,
        Vehicles,
        Towers,
    }
}
