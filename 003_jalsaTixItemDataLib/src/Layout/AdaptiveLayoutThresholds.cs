/*
 * Ascending width breakpoints 720, 904, 1200 and 1560, with a hysteresis margin of 24 and a
 * debounce of 150 ms.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public static class AdaptiveLayoutThresholds
    {
        public const double RailIcons = 720;
        public const double DualPane = 904;
        public const double RailLabeled = 1200;
        public const double TriplePane = 1560;
        public const double Hysteresis = 24;

        public const int DebounceMs = 150;
    }
}
