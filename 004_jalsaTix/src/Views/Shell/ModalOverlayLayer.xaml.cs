namespace jalsaTix.Views.Shell;

/// <summary>
/// App-wide modal surface: a full-bleed scrim layered over the shell, with a single
/// hosted view centered inside — or, for the <c>Account</c> kind, top-anchored.
/// Tapping the scrim raises <see cref="DismissRequested"/>.
/// </summary>
public partial class ModalOverlayLayer : ContentView
{
    private const double DefaultContentInset = 24.0;
    private const double AccountWindowTopInset = 70.0;

    private VisualElement? _returnFocusTo;

    public ModalOverlayLayer()
    {
        InitializeComponent();
    }

    public bool IsOpen => Root.IsVisible;

    public OverlayKind? Kind { get; private set; }

    public View? OverlayContent => ContentHost.Content;

    public event EventHandler? Closed;

    public event EventHandler? DismissRequested;

    public void Show(View content, OverlayKind kind, VisualElement? returnFocusTo)
    {
        ArgumentNullException.ThrowIfNull(content);

        // A second Show while open is ignored, so the first caller keeps its content, kind and
        // focus target.
        if (IsOpen)
        {
            return;
        }

        Kind = kind;
        _returnFocusTo = returnFocusTo;
        ContentHost.Content = content;

        // Only `Account` diverges from the default centered, full-inset card:
        // it anchors to the top with a larger top inset.
        if (kind == OverlayKind.Account)
        {
            ContentHost.VerticalOptions = LayoutOptions.Start;
            ContentHost.Padding = new Thickness(
                DefaultContentInset,
                AccountWindowTopInset,
                DefaultContentInset,
                DefaultContentInset);
        }

        // The outer view stays input-transparent while closed so the hidden layer never swallows
        // taps meant for the shell.
        InputTransparent = false;
        Root.IsVisible = true;
    }

    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }

        // Captured and cleared before hiding so the state is already reset if a handler reopens
        // the overlay.
        var returnFocusTo = _returnFocusTo;
        _returnFocusTo = null;
        Kind = null;

        Root.IsVisible = false;
        InputTransparent = true;
        (ContentHost.Content as Views.CardsTotp.TotpQrExportView)?.Release();
        (ContentHost.Content as Views.Auth.AccountWindowView)?.NotifyHostClosed();
        // Content is detached only after the hosted views are told to release, so they still see
        // their host during cleanup.
        ContentHost.Content = null;

        // Restore the card-default presentation, resetting whatever the previous kind did.
        ContentHost.VerticalOptions = LayoutOptions.Center;
        ContentHost.Padding = new Thickness(DefaultContentInset);

        // Closed fires after the reset, so a handler may call Show again and get the default
        // layout.
        Closed?.Invoke(this, EventArgs.Empty);

        // Focus returns last, after listeners run, so it lands on the element the caller named.
        returnFocusTo?.Focus();
    }

    /// <summary>
    /// The layer never closes itself on a scrim tap; the owner decides whether to call Close.
    /// </summary>
    private void OnScrimTapped(object? sender, TappedEventArgs e) =>
        DismissRequested?.Invoke(this, EventArgs.Empty);
}
