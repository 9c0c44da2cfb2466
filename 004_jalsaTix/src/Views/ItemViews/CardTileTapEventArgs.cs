using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.Views.ItemViews;

/// <summary>
/// Event args for tapping a discount 'card' in the UI.
/// </summary>
public sealed class CardTileTapEventArgs : EventArgs
{
    /// <summary>
    /// Inner object of the 'card'. {<see cref="jalsaTix.Views.ItemViews.CardTile"/> : a View tile and <see cref="jalsaTix.ItemDataLib.Models.DiscountCard"/> : an inner reference}.
    /// </summary>
    public DiscountCard Card { get; }

    /// <summary>
    /// Timestamp of the tap in milliseconds.
    /// </summary>
    public long TimestampMs { get; }

    /// <summary>
    /// The X coordinate of where the tap occurred (relative to this control).
    /// </summary>
    public double X { get; }

    /// <summary>
    /// The Y coordinate of where the tap occurred (relative to this control).
    /// </summary>
    public double Y { get; }

    /// <summary>
    /// Creates new args for a control tap event.
    /// </summary>
    public CardTileTapEventArgs(DiscountCard card, long timestampMs, double x, double y)
    {
        // These get-only properties are assigned only here, so every handler sees the same values
        // for the lifetime of the args. Card holds the same reference that was passed in.
        Card = card;
        // The timestamp is stored exactly as given. Its origin and clock are set by whoever raises
        // the event.
        TimestampMs = timestampMs;
        // The coordinates are stored unchanged, with no clamping to the control's size.
        X = x;
        Y = y;
    }
}
