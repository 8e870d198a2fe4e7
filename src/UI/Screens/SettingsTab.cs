/*
 * Three settings tabs, Graphics, Audio and Credits, numbered 0 to 2.
 */
namespace Elbevo.UI.Screens
{
    public enum SettingsTab
    {
        Graphics,
        Audio,
        Credits,
    }
}
