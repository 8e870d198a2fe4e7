namespace Elbevo.UI.Screens
{
    /// <summary>One value per main-menu surface.</summary>
    public enum MenuTab
    {
        Play,
        Loadout,
        Shop,
        Stats,
        Replays,
        Help,
    }
}
