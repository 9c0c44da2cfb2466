using System;

namespace jalsaTix.Updater
{
    internal static class StartTimes
    {
        /// <summary>
        /// Время старта сравнивается с допуском в секунду, а не на точное равенство.
        /// </summary>
        public static bool Matches(long actualUtcTicks, long plannedUtcTicks)
        {
            // Example: with a one-second tolerance, start times 0.8 s apart match and 1.2 s apart
            // do not.
            return Math.Abs(actualUtcTicks - plannedUtcTicks) <= ToleranceTicks;
        }

        private static readonly long ToleranceTicks = TimeSpan.TicksPerSecond;
    }
}
