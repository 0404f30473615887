using Ascent.Entities;
using Dec;

namespace AshWealth
{
    // Tunables the player's settings feed.
    internal static class WealthTunables
    {
        /// <summary>
        /// These starting values match the setting defaults, so they hold before Apply first runs.
        /// </summary>
        public static int MaxConcurrent = 4;
        public static double StayDays = 3;
        /// <summary>
        /// Larger means a longer wait between caravans.
        /// </summary>
        public static double ArrivalGapMul = 1.0;   // the frequency choice, as a multiplier
        public static bool Ambushes = true;
        public static bool Convoys = true;

        public static float UiScale = 1f;
    }
}
