using System.Linq;
using CommunityToolkit.Maui.Extensions;
using jalsaTix.Resources;
using jalsaTix.Services.Accessibility;
using jalsaTix.ViewModels.Forms;

namespace jalsaTix.Views.Forms;

/// <summary>
/// Reusable color-choice UI bound to <see cref="ColorPaletteFormState"/>.
/// Renders predefined swatch circles and a rainbow-palette entry that opens
/// the color picker popup.
/// Responsive: the LAST visible element is ALWAYS the palette circle;
/// the first swatch is always shown, further swatches from index 1 upward
/// are capped at whatever fits the available width.
/// </summary>
public partial class ColorChoiceView : ContentView
{
    public static readonly BindableProperty FormStateProperty =
        BindableProperty.Create(
            nameof(FormState),
            typeof(ColorPaletteFormState),
            typeof(ColorChoiceView),
            default(ColorPaletteFormState),
            propertyChanged: OnFormStateChanged);

    public static readonly BindableProperty HostProperty =
        BindableProperty.Create(
            nameof(Host),
            typeof(Page),
            typeof(ColorChoiceView),
            default(Page));

    /// <summary>Swatch circle size in DIP. Propagated from the host form.</summary>
    public static readonly BindableProperty SwatchSizeProperty =
        BindableProperty.Create(
            nameof(SwatchSize),
            typeof(double),
            typeof(ColorChoiceView),
            30d);

    /// <summary>Hit-area size in DIP (circle + margins). Propagated from the host form.</summary>
    public static readonly BindableProperty HitAreaSizeProperty =
        BindableProperty.Create(
            nameof(HitAreaSize),
            typeof(double),
            typeof(ColorChoiceView),
            32d);

    /// <summary>
    /// CircleWidth and CircleSpacing are used only for the fit calculation. CircleSpacing matches
    /// the layout's Spacing of 10.
    /// </summary>
    private const int CircleWidth = 32;
    private const int CircleSpacing = 10;

    Border? _paletteBorder;
    Border[] _swatchBorders = System.Array.Empty<Border>();

    public ColorChoiceView()
    {
        InitializeComponent();
    }

    public ColorPaletteFormState? FormState
    {
        get => (ColorPaletteFormState?)GetValue(FormStateProperty);
        set => SetValue(FormStateProperty, value);
    }
    public Page? Host
    {
        get => (Page?)GetValue(HostProperty);
        set => SetValue(HostProperty, value);
    }

    /// <summary>Swatch circle size in DIP, propagated from the host form.</summary>
    public double SwatchSize
    {
        get => (double)GetValue(SwatchSizeProperty);
        set => SetValue(SwatchSizeProperty, value);
    }

    /// <summary>Hit-area size in DIP (circle + margins), propagated from the host form.</summary>
    public double HitAreaSize
    {
        get => (double)GetValue(HitAreaSizeProperty);
        set => SetValue(HitAreaSizeProperty, value);
    }

    static void OnFormStateChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ColorChoiceView view = (ColorChoiceView)bindable;

        // Detaching from the old state keeps it from rebuilding this view or opening popups after
        // it has been replaced.
        if (oldValue is ColorPaletteFormState oldState)
        {
            oldState.PropertyChanged -= view.OnFormStatePropertyChanged;
            oldState.SubscriptionOfferRequested -= view.OnSubscriptionOfferRequested;
            oldState.CustomColorRequested -= view.OnCustomColorRequested;
        }

        if (newValue is ColorPaletteFormState newState)
        {
            newState.PropertyChanged += view.OnFormStatePropertyChanged;
            newState.SubscriptionOfferRequested += view.OnSubscriptionOfferRequested;
            newState.CustomColorRequested += view.OnCustomColorRequested;
        }

        // Rebuild also runs when FormState becomes null, which empties the layout.
        view.Rebuild();
    }

    /// <summary>
    /// Rebuild the palette when the state's list or selection changes.
    /// </summary>
    void OnFormStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property changes are ignored. Selection styling and tap commands are captured when
        // a circle is created, so these two properties need a full rebuild.
        if (e.PropertyName is nameof(ColorPaletteFormState.Swatches) or nameof(ColorPaletteFormState.IsCustomSelected))
            Rebuild();
    }

    /// <summary>
    /// Replace SwatchesLayout contents with the current FormState swatches.
    /// Creates ALL swatch circles once (palette last);
    /// UpdateCirclesVisibility handles visibility.
    /// </summary>
    void Rebuild()
    {
        // The cached borders are reset before the null check so a later resize never toggles
        // circles left over from a previous state.
        SwatchesLayout.Children.Clear();
        _swatchBorders = System.Array.Empty<Border>();
        _paletteBorder = null;

        ColorPaletteFormState? state = FormState;
        if (state == null)
        {
            return;
        }

        // Create ALL swatch circles once; visibility is managed by
        // UpdateCirclesVisibility so circles are never destroyed and recreated
        // mid-gesture (which would swallow the tap event on the first attempt).
        Border[] borders = new Border[state.Swatches.Count];
        for (int i = 0; i < state.Swatches.Count; i++)
        {
            Border circle = CreateSwatchBorder(state.Swatches[i], state);
            borders[i] = circle;
            SwatchesLayout.Children.Add(circle);
        }

        _swatchBorders = borders;

        _paletteBorder = CreatePaletteBorder(state);
        SwatchesLayout.Children.Add(_paletteBorder);

        // Initial visibility for the current width.
        UpdateCirclesVisibility(Width);
    }

    /// <summary>
    /// Show / hide swatch circles and the palette circle based on
    /// availableWidth. The first swatch and the palette circle are always
    /// visible; further swatches are shown as long as they fit beside them.
    /// No removal / re-insertion — circles are never destroyed mid-gesture.
    /// </summary>
    void UpdateCirclesVisibility(double availableWidth)
    {
        // Before the first layout, Width is not positive, so every circle keeps its default
        // visibility until OnSizeAllocated supplies a real width. Indexing _swatchBorders[0] below
        // needs at least one swatch.
        if (availableWidth <= 0 || _swatchBorders.Length == 0)
        {
            return;
        }

        // The math uses the fixed constants, not SwatchSize or HitAreaSize, so changing those
        // properties does not change how many circles fit. The 60 and the extra 10 below are
        // subtracted as fixed DIP margins.
        double circlesWidth = availableWidth - 60;
        int reservedCircles = 2;
        double reservedWidth = CircleWidth * reservedCircles + CircleSpacing * (reservedCircles - 1);

        // Reserved slots are the first swatch and the palette circle. Each extra swatch costs its
        // width plus one gap. Example: width 400 gives circlesWidth 340, reservedWidth 32*2+10 =
        // 74, and floor((340-74-10)/42) = floor(6.09) = 6.
        int swatchesThatFit = (int)System.Math.Floor((circlesWidth - reservedWidth - 10) / (CircleWidth + CircleSpacing));
        // The count is capped by the swatch count minus the always-shown first swatch (the palette
        // is not in this array). For example, with 8 swatches the cap is 7.
        swatchesThatFit = System.Math.Min(swatchesThatFit, _swatchBorders.Length - 1);
        // On very narrow widths the formula goes negative. Clamping to 0 leaves only the first
        // swatch and the palette visible.
        swatchesThatFit = System.Math.Max(0, swatchesThatFit);

        _swatchBorders[0].IsVisible = true;
        for (int i = 1; i < _swatchBorders.Length; i++)
        {
            // Index i is visible when i <= swatchesThatFit, so a count of 6 shows indices 1 to 6
            // beside index 0.
            _swatchBorders[i].IsVisible = i <= swatchesThatFit;
        }

        // Keep the palette circle visible at all times.
        if (_paletteBorder != null)
        {
            _paletteBorder.IsVisible = true;
        }
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        if (width > 0)
        {
            UpdateCirclesVisibility(width);
        }
    }

    Border CreateSwatchBorder(ColorSwatchItem swatch, ColorPaletteFormState state)
    {
        Border border = new Border
        {
            BackgroundColor = Color.FromArgb(swatch.Hex),
            Style = Application.Current?.Resources[swatch.IsSelected ? "ColorCircleSelectedStyle" : "ColorCircleStyle"] as Style,
        };

        TapGestureRecognizer tapGesture = new TapGestureRecognizer
        {
            Command = new Command(() => state.SelectSwatchCommand.Execute(swatch)),
        };
        border.GestureRecognizers.Add(tapGesture);
        // The accessible name adds the selected marker so screen readers announce which swatch is
        // current.
        AutomationNameHelper.SetName(border, ColorHexName(swatch.Hex) + (swatch.IsSelected ? ", " + AppResource.ColorSelected : string.Empty));

        return border;
    }

    Border CreatePaletteBorder(ColorPaletteFormState state)
    {
        // The palette circle shows the selected style only while a custom colour is chosen.
        // Otherwise it keeps its own palette style.
        Border border = new Border
        {
            Style = Application.Current?.Resources[state.IsCustomSelected ? "ColorCircleSelectedStyle" : "ColorCirclePaletteStyle"] as Style,
            Content = new Image
            {
                Source = "color_palette.png",
                Aspect = Aspect.AspectFit,
                WidthRequest = 32,
                HeightRequest = 32,
            },
        };

        TapGestureRecognizer tapGesture = new TapGestureRecognizer
        {
            Command = new Command(() => state.RequestCustomColor()),
        };
        border.GestureRecognizers.Add(tapGesture);
        AutomationNameHelper.SetName(border, AppResource.ColorCustom + (state.IsCustomSelected ? ", " + AppResource.ColorSelected : string.Empty));

        return border;
    }

    static string ColorHexName(string hex) => string.Format(AppResource.ColorHexName, hex);

    async void OnCustomColorRequested(object? sender, System.EventArgs e)
    {
        // This guard keeps repeated taps from stacking a second picker while one is already shown.
        if (Host == null || Popups.ColorPickerPopup.IsVisiblePage)
        {
            return;
        }

        if (sender is not ColorPaletteFormState state)
        {
            return;
        }

        // The current colour seeds the picker so it opens on the existing choice.
        Color previous = Color.FromUint(state.ColorArgb);
        Popups.ColorPickerPopup popup = new Popups.ColorPickerPopup(previous);

        EventHandler<Color>? handler = null;
        // The handler removes itself before applying the colour, so one popup applies at most one
        // selection.
        handler = (_, selectedColor) =>
        {
            popup.ColorSelected -= handler;
            state.ApplyCustomColor(selectedColor.ToUint());
        };
        popup.ColorSelected += handler;

        await this.Host.ShowPopupAsync(popup);
    }

    async void OnSubscriptionOfferRequested(object? sender, System.EventArgs e)
    {
        if (Host == null)
        {
            return;
        }

        // Both handlers are attached before the offer is shown so either outcome event can detach
        // them.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess += this.OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError += this.OnEventSubscriptionError;
        await SubscriptionView.CheckAndShowSubscription(Host, false);
    }

    void OnEventSubscriptionError(object? sender, System.EventArgs e)
    {
        // Either outcome removes both handlers, so neither stays on the shared Subscriptions
        // instance after one of them fires.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= this.OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= this.OnEventSubscriptionError;
    }

    void OnEventInitBillingRuStoreSuccess(object? sender, System.EventArgs e)
    {
        // This mirrors the error path; both handlers are removed together.
        Subscriptions.Subscriptions.Instance.EventInitBillingRuStoreSuccess -= this.OnEventInitBillingRuStoreSuccess;
        Subscriptions.Subscriptions.Instance.EventSubscriptionError -= this.OnEventSubscriptionError;
    }
}
