namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Resolves the login/signup layout tier (<see cref="AuthLayout"/>) from
/// the window width alone. Heights belong to the platform; this carries
/// no footer floor.
///
/// Structural tier choice only: it selects layout, forms, backdrop and
/// palette. The auth implementation (pending marker, cancel semantics,
/// error handling) is not part of this tier policy.
/// </summary>
public static class AuthLayoutDecision
{
    /// <summary>The brand panel's fixed desktop width.</summary>
    public const double BrandPanelWidth = 520;

    /// <summary>The single column's fixed width.</summary>
    public const double ColumnWidth = 440;

    /// <summary>The column's horizontal padding, each side.</summary>
    public const double ColumnHorizontalPadding = 48;

    /*
     * The two-column and compact boundaries, with hysteresis bands for
     * hovering at the boundary.
     */
    public const double TwoColumnMinWidth = 1056;
    private const double DesktopShrink = 1032;
    public const double CompactMaxWidth = 720;
    private const double CompactShrink = 696;

    /// <summary>
    /// <paramref name="previous"/> carries the prior tier so the 1056
    /// boundary hysteresis band applies: a window that was shown as
    /// TwoColumn holds it down to 1032 before falling to SingleColumn,
    /// and a window that was pulled to SingleColumn only rejoins
    /// TwoColumn at the full 1056. Null (first resolution) applies
    /// hard thresholds — no band to cross from. A NaN or non-positive
    /// width keeps the previous tier (the default tier when there is none).
    /// </summary>
    public static AuthLayout Resolve(double widthDip, AuthLayout? previous = null)
    {
        // Zero or NaN widths come from unmeasured windows; GetValueOrDefault yields the enum's
        // zero value when there is no previous tier.
        if (double.IsNaN(widthDip) || widthDip <= 0)
        {
            return previous.GetValueOrDefault();
        }

        if (widthDip >= TwoColumnMinWidth)
        {
            return AuthLayout.TwoColumn;
        }

        // Hysteresis: TwoColumn holds down to 1032, so 1040 stays TwoColumn only when already in
        // it.
        if (previous == AuthLayout.TwoColumn && widthDip >= DesktopShrink)
        {
            return AuthLayout.TwoColumn;
        }

        if (widthDip >= CompactMaxWidth)
        {
            return AuthLayout.SingleColumn;
        }

        // SingleColumn holds down to 696; from Compact or null the full 720 is required, so 700
        // from Compact stays Compact.
        if (previous == AuthLayout.SingleColumn && widthDip >= CompactShrink)
        {
            return AuthLayout.SingleColumn;
        }

        return AuthLayout.Compact;
    }
}
