namespace Elbevo.Tutorial
{
    /// <summary>Carries the menu choice into the next scene; the request is taken once.</summary>
    public static class TutorialLaunch
    {
        private static bool s_pending;

        public static void Request() => s_pending = true;

        /// <summary>
        /// Taking clears the flag, so a second call returns false until Request is called again.
        /// </summary>
        public static bool TryTake()
        {
            bool value = s_pending;
            s_pending = false;
            return value;
        }
    }
}
