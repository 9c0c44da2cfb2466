using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Resources;
using jalsaTix.Services.Auth;
using jalsaTix.Services.Auth.Flow;
using jalsaTix.Views.Behaviors;

namespace jalsaTix.Views.Auth;

// Shared authentication frame. On a wide window it hosts the split layout (brand panel +
// content area); on a narrow window it collapses to one compact column, with the frame
// announcing the change through LayoutChanged. Upper-third placement, the footer hosting and
// the exit-sandbox button live here so every flow page shares them.
public partial class AuthBrandFrame : ContentView
{
    AuthLayout m_layout;

    // The active layout is announced so the page can react to it (e.g. pin its footer while the
    // compact layout is active).
    public event EventHandler<AuthLayout> LayoutChanged;

    public static readonly BindableProperty ColumnContentProperty =
        BindableProperty.Create (nameof (ColumnContent), typeof (View), typeof (AuthBrandFrame),
            propertyChanged: OnColumnContentChanged);

    public static readonly BindableProperty CompactFooterProperty =
        BindableProperty.Create (nameof (CompactFooter), typeof (View), typeof (AuthBrandFrame),
            propertyChanged: OnCompactFooterChanged);

    // Compact brand header shown just above the content whenever the brand panel is hidden.
    public static readonly BindableProperty ShowCompactBrandHeaderProperty =
        BindableProperty.Create (nameof (ShowCompactBrandHeader), typeof (bool), typeof (AuthBrandFrame), false,
            propertyChanged: OnAppearanceChanged);

    // Brand panel on the wide layout; hosts that keep their own header can hide it.
    public static readonly BindableProperty ShowBrandPanelProperty =
        BindableProperty.Create (nameof (ShowBrandPanel), typeof (bool), typeof (AuthBrandFrame), true,
            propertyChanged: OnAppearanceChanged);

    // When true the compact column fills the window's height so the footer can stay pinned to
    // the bottom. When false the column keeps its natural height.
    public static readonly BindableProperty StretchContentInCompactProperty =
        BindableProperty.Create (nameof (StretchContentInCompact), typeof (bool), typeof (AuthBrandFrame), false,
            propertyChanged: OnAppearanceChanged);

    public static readonly BindableProperty FlowContextProperty =
        BindableProperty.Create (nameof (FlowContext), typeof (AuthFlowContext), typeof (AuthBrandFrame),
            propertyChanged: OnFlowContextChanged);

    public View ColumnContent
    {
        get => (View) GetValue (ColumnContentProperty);
        set => SetValue (ColumnContentProperty, value);
    }

    public View CompactFooter
    {
        get => (View) GetValue (CompactFooterProperty);
        set => SetValue (CompactFooterProperty, value);
    }

    public bool ShowCompactBrandHeader
    {
        get => (bool) GetValue (ShowCompactBrandHeaderProperty);
        set => SetValue (ShowCompactBrandHeaderProperty, value);
    }

    public bool ShowBrandPanel
    {
        get => (bool) GetValue (ShowBrandPanelProperty);
        set => SetValue (ShowBrandPanelProperty, value);
    }

    public bool StretchContentInCompact
    {
        get => (bool) GetValue (StretchContentInCompactProperty);
        set => SetValue (StretchContentInCompactProperty, value);
    }

    public AuthFlowContext FlowContext
    {
        get => (AuthFlowContext) GetValue (FlowContextProperty);
        set => SetValue (FlowContextProperty, value);
    }

    public AuthLayout CurrentLayout => m_layout;

    static AuthLayout GetInitialLayout ()
    {
        // Maui has no window-width information until the window exists, so start with the
        // single-column layout and let the first SizeChanged settle it.
        return AuthLayout.SingleColumn;
    }

    public AuthBrandFrame ()
    {
        InitializeComponent ();

        // The layout starts as Medium; until the first SizeChanged resolves a real value,
        // LayoutChanged is not raised for it.
        m_layout = GetInitialLayout ();

        string appName = AppBranding.AppName;
        BrandAppNameLabel.Text = appName;
        CompactAppNameLabel.Text = appName;
        BrandLogo.Source = AppBranding.LogoImage;
        CompactLogo.Source = AppBranding.LogoImage;

        SizeChanged += OnFrameSizeChanged;
        // Applied once here so the initial layout's visuals are in place before any size is known.
        ApplyLayout ();
    }

    /// <summary>
    /// Exceptions from Launcher are swallowed so an async void click handler cannot crash the app.
    /// </summary>
    public static async Task OpenSiteAsync ()
    {
        try
        {
            await Launcher.OpenAsync (new Uri ("https://vault-app.example"));
        }
        catch (Exception)
        {
            // No URL handler available; opening the site is best effort.
        }
    }

    static void OnColumnContentChanged (BindableObject bindable, object oldValue, object newValue)
    {
        AuthBrandFrame frame = (AuthBrandFrame) bindable;
        frame.ColumnContentHost.Content = newValue as View;
    }

    static void OnCompactFooterChanged (BindableObject bindable, object oldValue, object newValue)
    {
        AuthBrandFrame frame = (AuthBrandFrame) bindable;

        // The old footer is unsubscribed and removed from whichever host holds it, so a replaced
        // footer stays unparented and no longer triggers ApplyFooter.
        if (oldValue is View oldFooter)
        {
            oldFooter.PropertyChanged -= frame.OnFooterPropertyChanged;
            frame.DetachFooter (oldFooter);
        }

        if (newValue is View newFooter)
        {
            newFooter.PropertyChanged += frame.OnFooterPropertyChanged;
        }

        // ApplyFooter runs before ApplyColumn because the compact bottom padding depends on
        // FooterPinnedHost.IsVisible.
        frame.ApplyFooter ();
        frame.ApplyColumn ();
    }

    static void OnAppearanceChanged (BindableObject bindable, object oldValue, object newValue)
    {
        ((AuthBrandFrame) bindable).ApplyLayout ();
    }

    static void OnFlowContextChanged (BindableObject bindable, object oldValue, object newValue)
    {
        AuthBrandFrame frame = (AuthBrandFrame) bindable;
        // The exit button shows only when a context is set and reports IsSandbox; a null context
        // hides it.
        frame.SandboxExitButton.IsVisible = (newValue as AuthFlowContext)?.IsSandbox == true;
    }

    void OnFrameSizeChanged (object sender, EventArgs e)
    {
        // Re-host the footer BEFORE announcing the layout change so the page reacts to settled
        // visuals.
        AuthLayout layout = AuthLayoutDecision.Resolve (Width, m_layout);

        // Only a real layout change re-applies visuals and raises LayoutChanged, so resizes within
        // one layout cost nothing.
        if (layout == m_layout)
        {
            return;
        }

        // m_layout must be updated before ApplyLayout, since every Apply method reads it to choose
        // hosts, widths and padding.
        m_layout = layout;
        ApplyLayout ();
        // Raised after ApplyLayout so handlers see the footer already in its new host.
        LayoutChanged?.Invoke (this, layout);
    }

    void OnScrollSizeChanged (object sender, EventArgs e)
    {
        // Keep the column at least as tall as the viewport so a quiet window's footer can
        // anchor to the bottom instead of floating under the card.
        if (ColumnScroll.Height > 0)
        {
            // Only a positive height is copied, because SizeChanged can fire before the scroll
            // view has been measured.
            ColumnHost.MinimumHeightRequest = ColumnScroll.Height;
        }

        ApplyContentStretch ();
    }

    void ApplyContentStretch ()
    {
        // Compact only. The column host's vertical padding plus the brand header (spacing
        // included) is the space the content gives up to its siblings.
        double minHeight = -1;

        if (StretchContentInCompact && m_layout == AuthLayout.Compact && ColumnScroll.Height > 0)
        {
            // Before the header has been measured its Height is not positive, so the logo's
            // requested height stands in; Column.Spacing is added because the header and content
            // are separate stack children.
            double header = CompactBrandHeader.IsVisible
                ? ((CompactBrandHeader.Height > 0) ? CompactBrandHeader.Height : CompactLogoBorder.HeightRequest)
                  + Column.Spacing
                : 0;

            // For example a 700dp viewport, compact padding 40 top + 12 bottom and a 36dp header
            // plus 18 spacing leaves 700 - 52 - 54 = 594dp for the content.
            double available = ColumnScroll.Height - ColumnHost.Padding.VerticalThickness - header;

            // -1 restores natural height on roomier windows where the stretch is not needed.
            minHeight = (available > 0) ? available : -1;
        }

        // Reset to -1 on every non-stretch path so leaving the compact layout or turning the
        // option off drops any earlier minimum.
        ColumnContentHost.MinimumHeightRequest = minHeight;
    }

    void OnFooterPropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof (VisualElement.IsVisible))
        {
            ApplyFooter ();
        }
    }

    async void OnSiteLinkClicked (object sender, EventArgs e)
    {
        await OpenSiteAsync ();
    }

    async void OnSandboxExitClicked (object sender, EventArgs e)
    {
        AuthFlowContext context = FlowContext;

        // With no flow context the click does nothing.
        if (context != null)
        {
            await context.ExitSandboxAsync ();
        }
    }

    void ApplyLayout ()
    {
        // The panel shows only on the split layout, and only when the host has not turned it off.
        bool showPanel = (m_layout == AuthLayout.TwoColumn) && ShowBrandPanel;

        // Column 0 collapses to zero width whenever the panel is hidden, so the content area takes
        // the whole frame.
        BodyGrid.ColumnDefinitions [0].Width = new GridLength (showPanel ? 520 : 0);
        BrandPanel.IsVisible = showPanel;

        bool compact = (m_layout == AuthLayout.Compact);
        // The compact header appears on any layout where the panel is hidden, including medium,
        // not just compact.
        CompactBrandHeader.IsVisible = ShowCompactBrandHeader && !showPanel;

        // The mark shrinks a notch on the compact layout.
        CompactLogoBorder.WidthRequest = compact ? 36 : 44;
        CompactLogoBorder.HeightRequest = compact ? 36 : 44;
        CompactAppNameLabel.FontSize = compact ? 24 : 28;

        // Footer placement is settled before the column, as ApplyColumn reads the pinned host's
        // visibility.
        ApplyFooter ();
        ApplyColumn ();
    }

    void ApplyColumn ()
    {
        // Compact: the column fills the frame and sits at the top; otherwise a 440dp column
        // centered in the content area.
        bool compact = (m_layout == AuthLayout.Compact);

        // -1 clears the fixed width so the column stretches to the frame's width.
        Column.WidthRequest = compact ? -1 : 440;
        Column.HorizontalOptions = compact ? LayoutOptions.Fill : LayoutOptions.Center;
        Column.VerticalOptions = compact ? LayoutOptions.Start : LayoutOptions.Center;

        // The bottom padding shrinks while the pinned footer is visible.
        ColumnHost.Padding = compact
            ? new Thickness (20, 40, 20, FooterPinnedHost.IsVisible ? 12 : 24)
            : new Thickness (48, 40, 48, 28);

        ApplyContentStretch ();
    }

    void ApplyFooter ()
    {
        View footer = CompactFooter;

        // Compact: the footer pins to the bottom row of the content area. Otherwise it stays
        // inline under the column.
        bool pinned = (m_layout == AuthLayout.Compact);

        ContentView host = pinned ? FooterPinnedHost : FooterInlineHost;
        ContentView other = pinned ? FooterInlineHost : FooterPinnedHost;

        // A footer View can have only one parent, so it is cleared from the other host before
        // being assigned here; without this the re-parent between pinned and inline hosts would
        // fail or leave it shown twice.
        if ((footer != null) && (other.Content == footer))
        {
            other.Content = null;
        }

        // Skip the re-parent while the footer is already in place.
        if (host.Content != footer)
        {
            host.Content = footer;
        }
        // Host visibility mirrors the footer's own IsVisible, which OnFooterPropertyChanged
        // re-applies; a null footer leaves both hosts hidden and empty of layout space.
        host.IsVisible = (footer != null) && footer.IsVisible;
        other.IsVisible = false;
    }

    void DetachFooter (View footer)
    {
        if (FooterPinnedHost.Content == footer)
        {
            FooterPinnedHost.Content = null;
        }

        if (FooterInlineHost.Content == footer)
        {
            FooterInlineHost.Content = null;
        }
    }
}
