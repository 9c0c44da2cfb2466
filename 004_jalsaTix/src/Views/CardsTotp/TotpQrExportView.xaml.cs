using System.Diagnostics.CodeAnalysis;
using jalsaTix.Resources;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.Vault;
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Views.CardsTotp;

// Displays a migration QR for one TOTP secret. Screenshot suppression is
// applied by the caller while this view is on screen.
public partial class TotpQrExportView : ContentView
{
    private byte[]? _png;
    private IDisposable? _captureGuard;
    private bool _isReleased;

    public TotpQrExportView()
    {
        InitializeComponent();
        AutomationNameHelper.SetName(CloseButton, AppResource.CloseButton);
    }

    // Lets a host apply a presentation wider than the view's fixed width.
    public void UseFlexibleWidth()
    {
        // -1 clears the fixed 420 request so Fill can apply, while MaximumWidthRequest keeps 420
        // as the upper bound.
        WindowBorder.WidthRequest = -1;
        WindowBorder.MaximumWidthRequest = 420;
        WindowBorder.HorizontalOptions = LayoutOptions.Fill;
    }

    public event EventHandler? CloseRequested;

    public Button FocusTarget => CloseButton;

    // png is zeroed and cleared by Release; the caller must not reuse it.
    public void Show(string issuer, string account, byte[] png, IDisposable captureGuard)
    {
        ArgumentNullException.ThrowIfNull(png);
        ArgumentNullException.ThrowIfNull(captureGuard);

        _png = png;
        _captureGuard = captureGuard;

        TitleLabel.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResource.TotpExportTitle, issuer);
        AccountLabel.Text = account;
        // An empty account hides the label, so no blank row is left under the title.
        AccountLabel.IsVisible = !string.IsNullOrEmpty(account);

        // A fresh stream per display: the MAUI image may outlive any one.
        QrImage.Source = ImageSource.FromStream(() => new MemoryStream(_png ?? Array.Empty<byte>(), writable: false));
        AutomationNameHelper.SetName(QrImage, TitleLabel.Text);

        // Locked appears to be a static event, so this subscription holds the view until Release
        // unsubscribes it.
        VaultLockService.Locked += OnVaultLocked;
    }

    // Idempotent; also runs on vault lock.
    public void Release()
    {
        if (_isReleased)
        {
            return;
        }
        _isReleased = true;

        VaultLockService.Locked -= OnVaultLocked;

        // Detach the PNG stream object only; the image itself is not disposed here.
        QrImage.Source = null;
        if (_png is { } png)
        {
            // Zeroed in place before the reference is dropped; after this the stream factory
            // yields an empty array.
            Array.Clear(png);
            _png = null;
        }

        // Last: the guard's dispose is what lifts the screenshot
        // suppression, which must be the final step of tearing down a view
        // that displayed the migration secret.
        _captureGuard?.Dispose();
        _captureGuard = null;
    }

    /// <summary>
    /// Locked may be raised off the UI thread, and Release touches QrImage.
    /// </summary>
    private void OnVaultLocked(object? sender, LockReason reason)
        => MainThread.BeginInvokeOnMainThread(Release);

    /// <summary>
    /// Closing only notifies the host; the view is released by whoever calls Release.
    /// </summary>
    private void OnCloseClicked(object? sender, EventArgs e)
        => CloseRequested?.Invoke(this, EventArgs.Empty);
}
