namespace Elbevo.UI.Screens
{
    /// <summary>The four states of the lobby panel.</summary>
    public enum CurrentLobbyConfig
    {
        None,
        Host,
        Join,
        HostStarted,
    }
}
