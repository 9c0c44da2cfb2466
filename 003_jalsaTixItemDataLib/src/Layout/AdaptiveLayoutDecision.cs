using System;

namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Resolves the adaptive layout tier (rail band + pane count) from viewport
/// width only.
///
/// This only chooses structure. Business behavior, item fetching,
/// persistence and account handling stay in the ViewModel layer.
/// </summary>
public static class AdaptiveLayoutDecision
{
    // Hysteresis bands, in device-independent pixels (the same unit the
    // platform reports as the window/display size). Each tier has a "grow"
    // line it must cross to get in and a lower "shrink" line it must fall
    // below to get out, so a window hovering right at a tier boundary
    // doesn't flip the layout back and forth (visible jitter / reflow loops).
    // The gap is the hysteresis band: 24px on every boundary.
    //
    // Tier order, widest to narrowest (grow/shrink):
    //     -> ContentPaneCount.Triple (1560/1536)
    //     -> NavRailState.LabeledRail (1200/1176)
    //     -> ContentPaneCount.Dual    (904/880)
    //     -> NavRailState.IconsRail   (720/696)
    //     -> BottomTabs / Single      (below those)
    private const double WidestGrow = 1200;
    private const double WidestShrink = 1176;
    private const double RailGrow = 904;
    private const double RailShrink = 880;
    private const double PanesGrow = 1560;
    private const double PanesShrink = 1536;
    private const double CompactGrow = 720;
    private const double CompactShrink = 696;

    /// <summary>
    /// Resolves the steady-state tier from the window width alone.
    ///
    /// <paramref name="previous"/> carries the prior tier so hysteresis applies:
    /// a window sitting between a tier's grow and shrink lines resolves to
    /// whichever tier it was already in. Passing null (first resolution)
    /// applies hard thresholds.
    /// </summary>
    public static AdaptiveLayout Resolve(double windowWidthDip, AdaptiveLayout? previous)
    {
        // Rail and panes are resolved independently, each against its own previous value, so one
        // can change tier while the other holds.
        var railBand = ResolveRailBand(windowWidthDip, previous?.RailBand);
        var panes = ResolvePanes(windowWidthDip, previous?.Panes);
        return new AdaptiveLayout(railBand, panes);
    }

    /// <summary>
    /// Resolves the effective rail band for a given width, applying
    /// hysteresis bands to prevent layout reflow loops. Thresholds are
    /// expressed in device-independent pixels: 1200 grow / 1176 shrink
    /// for the labeled tier, 720 grow / 696 shrink for icons.
    /// </summary>
    /// <param name="width">Window width in pixels.</param>
    /// <param name="previousBand">
    /// The tier that this window was previously in; hysteresis bands keep
    /// a window hovering at the threshold from reflowing unnecessarily.
    /// </param>
    /// <returns>The tier this window should be in.</returns>
    private static NavRailState ResolveRailBand(double width, NavRailState? previousBand)
    {
        // When we're at LabeledRail, require width to drop to the shrink line
        // before moving down. Without a previous band, the icons rail needs
        // the full grow line. This prevents jitter.
        var shrinkLine = previousBand == NavRailState.LabeledRail ? WidestShrink : WidestGrow;
        // Leaving BottomTabs (or starting fresh) needs the full 720 grow line; any rail state
        // already showing holds down to 696. Example: 710 stays IconsRail from IconsRail but
        // resolves BottomTabs from null.
        var growLine = previousBand is null or NavRailState.BottomTabs ? CompactGrow : CompactShrink;

        if (width >= shrinkLine) return NavRailState.LabeledRail;
        if (width >= growLine) return NavRailState.IconsRail;
        return NavRailState.BottomTabs;
    }

    /// <summary>
    /// Resolves the effective panes count for a given width, applying
    /// hysteresis bands to prevent layout reflow loops. Thresholds are
    /// expressed in device-independent pixels: 1560 grow / 1536 shrink
    /// for the triple tier, 904 grow / 880 shrink for dual.
    /// </summary>
    /// <param name="width">Window width in pixels.</param>
    /// <param name="previousPanes">
    /// The pane count this window was previously in; hysteresis bands keep
    /// a window hovering at the threshold from reflowing unnecessarily.
    /// </param>
    /// <returns>The pane count this window should use.</returns>
    private static ContentPaneCount ResolvePanes(double width, ContentPaneCount? previousPanes)
    {
        // Triple holds down to 1536 once in; from Dual or Single it needs 1560. Example: 1550
        // stays Triple from Triple, is Dual from Dual.
        var shrinkLine = previousPanes == ContentPaneCount.Triple ? PanesShrink : PanesGrow;
        // Only Single (or no previous) must reach 904 to become Dual; Dual or Triple falling back
        // holds Dual down to 880.
        var growLine = previousPanes is null or ContentPaneCount.Single
            ? RailGrow
            : RailShrink;

        if (width >= shrinkLine) return ContentPaneCount.Triple;
        if (width >= growLine) return ContentPaneCount.Dual;
        return ContentPaneCount.Single;
    }

    /// <summary>
    /// Resolves the effective rail band, applying any user collapse
    /// preference. If the rail is labeled and the user has collapsed it,
    /// downgrade to icons-only rail.
    /// </summary>
    /// <param name="railBand">
    /// The tier determined by window width alone (without user preference).
    /// </param>
    /// <param name="railCollapsedByUser">
    /// Whether the user has explicitly collapsed the labeled rail into
    /// icons-only form.
    /// </param>
    /// <returns>
    /// The effective rail band after applying the user preference.
    /// </returns>
    public static NavRailState ResolveEffectiveRail(NavRailState railBand, bool railCollapsedByUser)
    {
        // If the rail is labeled and the user's preference is to
        // collapse it, downgrade to icons rail.
        if (railBand == NavRailState.LabeledRail && railCollapsedByUser)
        {
            // The collapse preference only affects the labeled tier; IconsRail and BottomTabs pass
            // through unchanged.
            return NavRailState.IconsRail;
        }

        return railBand;
    }

    /// <summary>
    /// Clamps the resolved width to the platform minimum. A minimum that
    /// is not positive (unknown) leaves the width unchanged.
    /// </summary>
    /// <param name="windowWidthDip">The resolved window width in pixels.</param>
    /// <param name="platformMinimumWidthDip">The platform's minimum width tier, or 0 if unknown.</param>
    /// <returns>
    /// The clamped window width, at least the platform minimum when one is known.
    /// </returns>
    public static double ClampToPlatformMinimum(double windowWidthDip, double platformMinimumWidthDip)
    {
        // The negated comparison also treats NaN as unknown, since NaN > 0 is false, so the width
        // is returned as is.
        if (!(platformMinimumWidthDip > 0)) return windowWidthDip;
        return Math.Max(windowWidthDip, platformMinimumWidthDip);
    }
}
