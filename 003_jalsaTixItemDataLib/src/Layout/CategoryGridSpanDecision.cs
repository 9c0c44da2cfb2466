using System;

namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Decides how many cards the category browse grid packs per row, and
/// the matching card/grid geometry, from the available content width:
/// the span is the width divided by a 250 target (2–6 columns), and the
/// cards share the width within a 190–360 range. When even the minimum
/// card width does not fit, the cards take whatever share is left.
/// The grid's vertical extent still grows with the number of rows, so
/// its ScrollViewer keeps scrolling.
/// </summary>
public static class CategoryGridSpanDecision
{
    /// <summary>Target card width used to pick the span, device-independent pixels.</summary>
    public const double TargetCardWidth = 250;

    /// <summary>Narrowest a card is clamped to while the span still fits at this width.</summary>
    public const double MinCardWidth = 190;

    /// <summary>Widest a card may become. A content width that would push cards past this
    /// leaves the extra width as margin and the grid hugs its cards left.</summary>
    public const double MaxCardWidth = 360;

    /// <summary>Constant card and row gap, device-independent pixels (the web tile's <c>gap-2</c>).</summary>
    public const double Spacing = 8;

    public const int MinSpan = 2;
    public const int MaxSpan = 6;

    /// <summary>
    /// Span and card geometry for a category grid at a content width.
    /// Pure: the adaptive rules are checkable here, the XAML only binds
    /// the result.
    /// </summary>
    public static CategoryGridMetrics Resolve(double contentWidth)
    {
        // Rounding is to the nearest whole span, midpoint up: 625/250 = 2.5 gives 3.
        var span = (int)Math.Round(
            contentWidth / TargetCardWidth,
            MidpointRounding.AwayFromZero);
        span = Math.Clamp(span, MinSpan, MaxSpan);
        var availableCardWidth = (contentWidth - Spacing * (span - 1)) / span;
        var minimumCardWidth = MinCardWidth;
        // When the span cannot fit 190-wide cards, the minimum is dropped and cards shrink to the
        // share left. Example: 500 wide, span 2 fits 2×190+8 = 388, so cards get 246.
        var cardWidth = span * minimumCardWidth + Spacing * (span - 1) > contentWidth
            ? availableCardWidth
            : Math.Clamp(availableCardWidth, minimumCardWidth, MaxCardWidth);
        var gridWidth = span * cardWidth + Spacing * (span - 1);
        // Tested on the unclamped share, so it is true exactly when cards were capped at 360 and
        // margin remains.
        var isLeftAligned = availableCardWidth > MaxCardWidth;
        return new CategoryGridMetrics(span, cardWidth, gridWidth, isLeftAligned);
    }
}
