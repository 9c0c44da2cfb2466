using jalsaTix.Services.Layout;
using jalsaTix.Views.ItemViews;

namespace jalsaTix.Views.Panes;

/// <summary>2FA-Codes pane.</summary>
public partial class TotpPaneView : ContentView, IPaneView
{
    /// <summary>Creates the item template for a compact TOTP row; tapping a row is handled by the pane.</summary>
    private DataTemplate CreateCompactRowTemplate()
    {
        // The factory runs for each row the list creates, so every row gets its own tap
        // subscription routed to the pane.
        return new DataTemplate(() =>
        {
            var row = new TotpRowCompactView();
            row.RowTapped += OnCompactRowTapped;
            return row;
        });
    }
}

/// <summary>Event arguments for a dropped TOTP QR code.</summary>
public sealed class CodeImageDropEventArgs : EventArgs
{
    /// <summary>Creates the event arguments.</summary>
    /// <param name="image">The dropped image bytes.</param>
    public CodeImageDropEventArgs(byte[] image)
    {
        Image = image;
    }

    /// <summary>Gets the dropped image bytes.</summary>
    public byte[] Image { get; }
}
