/*
 * Shows a support web page in an embedded web view and tracks whether its history can go back. The
 * page is its own binding context, so CanGoBack changes raised through its own PropertyChanged
 * event reach the bound UI. Each appearance reloads the base address and clears the flag, and each
 * navigation sets it again by comparing the landed URL with the base.
 */
namespace jalsaTix.Views;

using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

public partial class AboutPage : ContentPage, INotifyPropertyChanged
{
    bool _canGoBack;

    string BaseWebViewSource
        => "https://support-site.example/about";

    public new event PropertyChangedEventHandler? PropertyChanged;

    public bool CanGoBack
    {
        get => _canGoBack;
        set
        {
            if (_canGoBack == value)
                return;
            _canGoBack = value;
            OnPropertyChanged("CanGoBack");
        }
    }

    protected new virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public AboutPage()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        InitializeComponent();
        BindingContext = this;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        SupportWebView.Source = BaseWebViewSource;
        CanGoBack = false;
        ButtonVote.IsVisible = false;
    }

    void OnBackButtonClicked(object? sender, EventArgs e)
    {
        if (SupportWebView.CanGoBack)
        {
            SupportWebView.GoBack();
        }
        
    }

    void OnWebViewNavigated(object sender, WebNavigatedEventArgs e)
    {
        // The check is an exact string match, so the base address with a trailing slash or an
        // added query still sets CanGoBack to true.
        CanGoBack = (e.Url != BaseWebViewSource);
    }


    void OnClickedVote(object sender, EventArgs e)
    {
    }
}
