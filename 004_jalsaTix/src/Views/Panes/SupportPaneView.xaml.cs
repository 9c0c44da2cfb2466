/*
 * Shows a web page inside a pane and tracks whether a back button should be offered. Each time the
 * pane appears, the page is reloaded with query values for the day and the app's package name and
 * version. After every navigation, the address without its query or trailing slash is compared
 * with the base address and its "-en" form, and CanGoBack is set from that. Bindings see the
 * change through this view's own PropertyChanged event, since the view is its own BindingContext.
 */
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Layout;
using Microsoft.Maui.ApplicationModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace jalsaTix.Views.Panes;

public partial class SupportPaneView : ContentView, IPaneView, INotifyPropertyChanged
{
    private const double BarMaxWidth = 720;

    bool _canGoBack;

    string BaseWebViewSource => "https://support.example/feedback";
    /// <summary>
    /// The yyyyMMdd stamp changes once a day, and the app values are escaped so they are safe
    /// inside the query.
    /// </summary>
    string WebViewSource => $"{BaseWebViewSource}?v={DateTime.Now.ToString("yyyyMMdd")}&app={Uri.EscapeDataString(AppInfo.Current.PackageName)}&appver={Uri.EscapeDataString(AppInfo.Current.VersionString)}";

    public bool CanGoBack
    {
        get => _canGoBack;
        set
        {
            // Only a real change raises PropertyChanged, so repeated navigations to the same kind
            // of page do not notify bindings again.
            if (_canGoBack != value)
            {
                _canGoBack = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The class lists INotifyPropertyChanged again, so bindings that use that interface get this
    /// event and not the inherited one.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    public SupportPaneView()
    {
        InitializeComponent();
        BindingContext = this;

        ButtonVote.IsVisible = false;
    }

    public void CheckReviewAvailability()
    {
        ButtonVote.IsVisible = false;
    }

    private void OnPaneSizeChanged(object? sender, EventArgs e)
    {
        // Width is not positive before layout, so sizing waits until a real width arrives.
        if (Width <= 0)
            return;

        double controlWidth = Math.Min(BarMaxWidth, this.Width);
        ButtonBack.WidthRequest = controlWidth;
        // Example: with a pane width of 1000 and a total horizontal margin of 20, the back button
        // gets 720 and the vote button gets 700.
        ButtonVote.WidthRequest = controlWidth - ButtonVote.Margin.HorizontalThickness;
    }

    public void OnPaneAppearing()
    {
        SupportWebView.Source = WebViewSource;

        // The reload goes to the start page, where there is nothing to go back to.
        CanGoBack = false;
    }

    public void OnPaneDisappearing()
    {
    }

    private void OnBackButtonClicked(object? sender, EventArgs e)
    {
        // GoBack is called only when the web view has history to return to.
        if (SupportWebView.CanGoBack)
        {
            SupportWebView.GoBack();
        }
    }

    private void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        // For example, "base/?v=1" becomes "base", so query values and a trailing slash do not
        // stop the match.
        string? url = e.Url?.Split('?')[0].TrimEnd('/');

        if (url == BaseWebViewSource || url == BaseWebViewSource + "-en")
        {
            CanGoBack = false;
            return;
        }

        CanGoBack = true;
    }

    private void OnClickedVote(object? sender, EventArgs e)
    {
    }
}
