// Stands in for FFImageLoading.Maui.CachedImage and SvgCachedImage of the FFImageLoading.Maui
// package, which no registry here serves. They are MAUI Images (the platform loads the Source); the
// cache and placeholder settings are held for the loader, which this machine has no screen for.
namespace FFImageLoading.Maui;

public class CachedImage : Image
{
    public static readonly BindableProperty ErrorPlaceholderProperty = BindableProperty.Create(
        nameof(ErrorPlaceholder), typeof(ImageSource), typeof(CachedImage));

    public static readonly BindableProperty LoadingPlaceholderProperty = BindableProperty.Create(
        nameof(LoadingPlaceholder), typeof(ImageSource), typeof(CachedImage));

    public static readonly BindableProperty CacheDurationProperty = BindableProperty.Create(
        nameof(CacheDuration), typeof(TimeSpan?), typeof(CachedImage));

    public static readonly BindableProperty RetryCountProperty = BindableProperty.Create(
        nameof(RetryCount), typeof(int), typeof(CachedImage), 3);

    public static readonly BindableProperty RetryDelayProperty = BindableProperty.Create(
        nameof(RetryDelay), typeof(int), typeof(CachedImage), 250);

    public static readonly BindableProperty DownsampleToViewSizeProperty = BindableProperty.Create(
        nameof(DownsampleToViewSize), typeof(bool), typeof(CachedImage), false);

    /// <summary>Shown when the Source fails to load.</summary>
    public ImageSource? ErrorPlaceholder
    {
        get => (ImageSource?)GetValue(ErrorPlaceholderProperty);
        set => SetValue(ErrorPlaceholderProperty, value);
    }

    /// <summary>Shown while the Source loads.</summary>
    public ImageSource? LoadingPlaceholder
    {
        get => (ImageSource?)GetValue(LoadingPlaceholderProperty);
        set => SetValue(LoadingPlaceholderProperty, value);
    }

    /// <summary>How long a loaded image stays in the cache.</summary>
    public TimeSpan? CacheDuration
    {
        get => (TimeSpan?)GetValue(CacheDurationProperty);
        set => SetValue(CacheDurationProperty, value);
    }

    /// <summary>How often a failed load is tried again.</summary>
    public int RetryCount
    {
        get => (int)GetValue(RetryCountProperty);
        set => SetValue(RetryCountProperty, value);
    }

    /// <summary>Milliseconds between retries.</summary>
    public int RetryDelay
    {
        get => (int)GetValue(RetryDelayProperty);
        set => SetValue(RetryDelayProperty, value);
    }

    /// <summary>Decode the image at the view's size rather than its own.</summary>
    public bool DownsampleToViewSize
    {
        get => (bool)GetValue(DownsampleToViewSizeProperty);
        set => SetValue(DownsampleToViewSizeProperty, value);
    }
}

/// <summary>A CachedImage for SVG sources.</summary>
public class SvgCachedImage : CachedImage
{
}
