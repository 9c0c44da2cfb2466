/*
 * A popup for picking a color: it starts from a given color, or gray when none is given, and
 * copies each picked change into the preview border. Select sets IsColorSelected and raises
 * ColorSelected with the current color, while Cancel clears IsColorSelected, and both then close
 * through one guarded helper. A static flag marks the popup as open from construction until Closed
 * fires.
 */
using System;
using System.Threading.Tasks;

using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;

using Maui.ColorPicker;

namespace jalsaTix.Views.Popups;

public partial class ColorPickerPopup : Popup
{
    /// <summary>
    /// Static, so with several instances it shows only the last open or close, not a count.
    /// </summary>
    private static bool s_isVisible;
    private bool _isClosing;

    public static bool IsVisiblePage => s_isVisible;
    public event EventHandler<Color> ColorSelected;
    public Color SelectedColor { get; private set; }
    public bool IsColorSelected { get; private set; }

    public ColorPickerPopup(Color initialColor = null)
    {
        InitializeComponent();
        s_isVisible = true;

        SelectedColor = initialColor ?? Colors.Gray;

        MainColorPicker.PickedColor = SelectedColor;
        PreviewColorBorder.BackgroundColor = SelectedColor;

        Closed += OnClosed;
    }

    private void OnClosed(object sender, EventArgs e)
    {
        s_isVisible = false;
        // Dropping subscribers here means the closed popup keeps no references to them.
        ColorSelected = null;
    }

    private void OnPickedColorChanged(object sender, PickedColorChangedEventArgs e)
    {
        SelectedColor = MainColorPicker.PickedColor;
        PreviewColorBorder.BackgroundColor = SelectedColor;
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        IsColorSelected = false;
        await CloseSafelyAsync();
    }

    private async void OnSelectClicked(object sender, EventArgs e)
    {
        IsColorSelected = true;

        if (ColorSelected != null)
        {
            ColorSelected?.Invoke(this, SelectedColor);
            await CloseSafelyAsync();
        }
        else
        {
            await CloseSafelyAsync();
        }
    }

    private async Task CloseSafelyAsync()
    {
        // Blocks a second tap from starting another close while one is running; the finally block
        // resets it.
        if (_isClosing)
            return;

        _isClosing = true;

        try
        {
            // CloseAsync is awaited directly on the UI thread and marshalled there otherwise.
            if (!MainThread.IsMainThread)
                await MainThread.InvokeOnMainThreadAsync(async () => await CloseAsync());
            else
                await CloseAsync();
        }
        catch (Exception ex)
        {
            // IgnoruojamÄ… popup dismissal error
            string name = ex.GetType().FullName ?? ex.GetType().Name;
            // The check matches by type name, including any namespace ending in
            // PopupNotFoundException.
            if (name is "CommunityToolkit.Maui.Views.PopupNotFoundException" || name.EndsWith(".PopupNotFoundException"))
                return;
        }
        finally
        {
            _isClosing = false;
        }
    }
}
