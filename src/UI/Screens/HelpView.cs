namespace Elbevo.UI.Screens
{
    /// <summary>Views of the help tab. Q/E cycling needs the values 0..count-1 without gaps.</summary>
    public enum HelpView
    {
        Tutorial = 0,
        Build = 1,
        Rules = 2,
        Controls = 3,
    }
}
