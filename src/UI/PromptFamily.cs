namespace Elbevo.UI
{
    /// <summary>
    /// Button-icon families. The name is the folder under Resources/InputPrompts.
    /// </summary>
    public enum PromptFamily
    {
        Keyboard,
        Xbox,
        PlayStation,
        SteamDeck,
    }
}
