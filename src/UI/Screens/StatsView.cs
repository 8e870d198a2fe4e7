/*
 * Two stats views, Overview and Matches, numbered 0 and 1.
 */
namespace Elbevo.UI.Screens
{
    public enum StatsView
    {
        Overview,
        Matches,
    }
}
