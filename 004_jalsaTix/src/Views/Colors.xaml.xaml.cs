/*
 * Sizes the slide image so it fills the height left after the title, description and optional hint
 * labels are measured, clamped to 100–560. Size allocation and binding-context changes both
 * recompute it. The last allocated size is cached so that a new binding context can reuse it.
 */
namespace jalsaTix.Views;

public partial class OnboardingSlideView : ContentView
{
    /// <summary>
    /// A value of -1 means no size has been allocated yet, so OnBindingContextChanged skips the
    /// update until one arrives.
    /// </summary>
    private double _lastWidth = -1;
    private double _lastHeight = -1;

    public OnboardingSlideView()
    {
        InitializeComponent();

        SizeChanged += OnSlideViewSizeChanged;
    }

    private void OnSlideViewSizeChanged(object sender, EventArgs e)
    {
        if (Width > 0 && Height > 0)
        {
            UpdateDynamicImageSize(Width, Height);
        }
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        if (_lastWidth > 0 && _lastHeight > 0)
        {
            UpdateDynamicImageSize(_lastWidth, _lastHeight);
        }
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        if (width <= 0 || height <= 0) return;

        // Ignores changes of 1 unit or less so tiny layout jitter does not trigger repeated
        // updates.
        if (Math.Abs(_lastWidth - width) > 1 || Math.Abs(_lastHeight - height) > 1)
        {
            _lastWidth = width;
            _lastHeight = height;
            UpdateDynamicImageSize(width, height);
        }
    }

    private void UpdateDynamicImageSize(double width, double height)
    {
        if (width <= 0 || height <= 0 ||
            SlideImage == null || RootLayout == null ||
            TitleLabel == null || DescriptionLabel == null)
            return;

        bool hasHint;
        // A bound OnboardingItem decides whether the hint shows; otherwise it shows only when the
        // hint label has non-blank text.
        if (BindingContext is jalsaTix.Models.OnboardingItem item)
            hasHint = item.HasHint;
        else
            hasHint = !string.IsNullOrWhiteSpace(HintLabel?.Text);

        if (HintLabel != null)
            HintLabel.IsVisible = hasHint;

        double horizontalPadding = RootLayout.Padding.HorizontalThickness;

        // Keeps the measuring width at 50 or more, even when padding exceeds the view width.
        double availableWidthForLabels = Math.Max(50, width - horizontalPadding);

        var titleMeasure = TitleLabel.Measure(availableWidthForLabels, double.PositiveInfinity);
        var descMeasure = DescriptionLabel.Measure(availableWidthForLabels, double.PositiveInfinity);

        double hintHeight = 0;
        if (HintLabel != null && HintLabel.IsVisible)
        {
            var hintMeasure = HintLabel.Measure(availableWidthForLabels, double.PositiveInfinity);
            hintHeight = hintMeasure.Height + HintLabel.Margin.VerticalThickness;
        }

        double fixedContentHeight =
            titleMeasure.Height + TitleLabel.Margin.VerticalThickness +
            descMeasure.Height + DescriptionLabel.Margin.VerticalThickness +
            hintHeight;

        // Row spacing is counted once each for the title, description and hint rows.
        int activeRows = 2 + (hasHint ? 1 : 0);
        double totalRowSpacing = RootLayout.RowSpacing * activeRows;

        double verticalPadding = RootLayout.Padding.VerticalThickness;
        double safetyMargin = 6;

        double totalReservedHeight = fixedContentHeight + totalRowSpacing + verticalPadding + safetyMargin;

        // With height 800 and 300 reserved, the image gets 500; with 750 reserved, 50 is raised to
        // 100.
        double dynamicImageHeight = Math.Clamp(height - totalReservedHeight, 100, 560);

        // Changing the request only when it differs by more than 1 avoids re-layout loops.
        if (Math.Abs(SlideImage.HeightRequest - dynamicImageHeight) > 1)
            SlideImage.HeightRequest = dynamicImageHeight;
    }
}
