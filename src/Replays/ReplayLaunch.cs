namespace Elbevo.Replays
{
    /// <summary>Carries the chosen replay from the menu into the game scene; the request is taken once.</summary>
    public static class ReplayLaunch
    {
        private static ReplayReader s_pending;

        public static void Request(ReplayReader reader) => s_pending = reader;

        public static bool TryTake(out ReplayReader reader)
        {
            reader = s_pending;
            s_pending = null;
            return reader != null;
        }
    }
}
