// Stands in for the page that the CommunityToolkit.Maui package shows a popup on (the package is
// not served here). Its shape is what the app looks for: a modal ContentPage whose Content is a
// Grid holding a Border whose Content is the Popup.
using Microsoft.Maui.Controls.Shapes;

namespace CommunityToolkit.Maui.Views;

internal sealed class PopupPage : ContentPage
{
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly INavigation _navigation;
    private readonly Border _border;
    private bool _isFinished;

    public PopupPage(Popup popup, INavigation navigation)
    {
        Popup = popup;
        _navigation = navigation;

        var options = Options.PopupOptionsDefaults;
        BackgroundColor = options.PageOverlayColor;

        // The border hugs the popup (it follows the popup's layout options), so a tap on the grid
        // outside it is a tap outside the popup.
        _border = new Border
        {
            Content = popup,
            Padding = 0,
            StrokeThickness = 0,
            BackgroundColor = Colors.Transparent,
            Shadow = options.Shadow,
            StrokeShape = options.Shape,
            HorizontalOptions = popup.HorizontalOptions,
            VerticalOptions = popup.VerticalOptions
        };
        popup.PropertyChanged += OnPopupPropertyChanged;

        var grid = new Grid();
        grid.Children.Add(_border);
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnGridTapped;
        grid.GestureRecognizers.Add(tap);
        Content = grid;

        popup.Host = this;
    }

    public Popup Popup { get; }

    /// <summary>Completes when the popup has closed.</summary>
    public Task WhenClosed => _closed.Task;

    public async Task ShowAsync()
    {
        if (Application.Current is { } app)
            app.ModalPopped += OnModalPopped;

        await _navigation.PushModalAsync(this, false);
    }

    public async Task CloseAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        var stack = _navigation.ModalStack;
        if (stack.Count == 0 || !ReferenceEquals(stack[^1], this))
        {
            if (stack.Contains(this))
                throw new InvalidOperationException("The popup cannot close while another modal page is above it.");
            // The page is already gone (popped by other means): only the bookkeeping is left.
            Finish();
            return;
        }

        await _navigation.PopModalAsync(false);
        Finish();
    }

    private async void OnGridTapped(object? sender, TappedEventArgs e)
    {
        // Taps inside the popup reach the grid too; only those outside the border count.
        if (e.GetPosition(_border) is Point p && p.X >= 0 && p.Y >= 0 && p.X <= _border.Width && p.Y <= _border.Height)
            return;

        var options = Options.PopupOptionsDefaults;
        if (!Popup.CanBeDismissedByTappingOutsideOfPopup || !options.CanBeDismissedByTappingOutsideOfPopup)
            return;

        options.OnTappingOutsideOfPopup?.Invoke();
        if (Popup.Host == this)
            await CloseAsync(CancellationToken.None);
    }

    private void OnModalPopped(object? sender, ModalPoppedEventArgs e)
    {
        if (ReferenceEquals(e.Modal, this))
            Finish();
    }

    private void OnPopupPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == View.HorizontalOptionsProperty.PropertyName)
            _border.HorizontalOptions = Popup.HorizontalOptions;
        else if (e.PropertyName == View.VerticalOptionsProperty.PropertyName)
            _border.VerticalOptions = Popup.VerticalOptions;
    }

    /// <summary>Detaches the popup (its Parent becomes null), raises Closed and completes the task, once.</summary>
    private void Finish()
    {
        if (_isFinished)
            return;
        _isFinished = true;

        if (Application.Current is { } app)
            app.ModalPopped -= OnModalPopped;
        Popup.PropertyChanged -= OnPopupPropertyChanged;
        Popup.Host = null;
        _border.Content = null;

        Popup.OnClosed();
        _closed.TrySetResult();
    }
}
