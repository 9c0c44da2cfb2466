namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// The structural state the main window's layout is in, resolved from its
/// width. <see cref="RailBand"/> is the rail the window <i>can</i> show;
/// the user's collapse preference is applied on top of it separately.
///
/// Plain data, no platform references, deliberately not hardware-gated —
/// these describe the window, never the runner, so it builds and tests
/// headless.
/// </summary>
public readonly record struct AdaptiveLayout(
    NavRailState RailBand,
    ContentPaneCount Panes)
{
    /// <summary>True when the labeled expander can collapse to icons.</summary>
    public bool IsRailCollapsible => RailBand == NavRailState.LabeledRail;

    /// <summary>True on the compact tier (bottom tabs, single pane).</summary>
    public bool IsCompact => RailBand == NavRailState.BottomTabs;
}
