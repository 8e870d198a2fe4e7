namespace Elbevo.UI.Screens
{
    /// <summary>Tabs of the lobby panel, 0..2 in tab order.</summary>
    public enum LobbyView
    {
        Players = 0,
        Rules = 1,
        Music = 2,
    }
}
