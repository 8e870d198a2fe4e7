namespace Elbevo.UI.MenuCamera
{
    /// <summary>
    /// Camera stations of the main menu. Scenes store them by number, so the values stay fixed.
    /// Options is the settings station.
    /// </summary>
    public enum MenuStation
    {
        Splash = 0,
        Main = 1,
        Lobby = 2,
        Credits = 3,
        Options = 4,
        Play = 5,
        Shop = 6,
        Loadout = 7,
        LoadoutCharacter = 8,
        LoadoutBase = 9,
    }
}
