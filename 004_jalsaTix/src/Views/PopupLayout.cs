/*
 * Defines named popup sizes, an attached bindable property "Size" that lets any bindable object
 * carry one of them, and a lookup from size to a fixed width. Nothing here applies the width;
 * callers read the attached value and pass it to GetWidth.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views;

/// <summary>
/// Standart size popups
/// </summary>
public enum PopupSize
{
    Small,      
    Medium,     
    Large,      
    FullWindow 
}

/// <summary>
/// Standart sizes popups
/// </summary>
public static class PopupLayout
{
    public const double SmallWidth = 440;   
    public const double MediumWidth = 520;
    public const double LargeWidth = 640;

    /// <summary>
    /// When no value has been set on a view, GetSize returns Medium.
    /// </summary>
    public static readonly BindableProperty SizeProperty =
        BindableProperty.CreateAttached(
            "Size",
            typeof(PopupSize),
            typeof(PopupLayout),
            PopupSize.Medium);

    public static PopupSize GetSize(BindableObject view) =>
        (PopupSize)view.GetValue(SizeProperty);

    public static void SetSize(BindableObject view, PopupSize value) =>
        view.SetValue(SizeProperty, value);

    /// <summary>
    /// FullWindow returns -1 rather than a width, so callers must check for it before using the
    /// value as a size. An undefined value such as (PopupSize)7 falls through to 520.
    /// </summary>
    public static double GetWidth(PopupSize size) =>
        size switch
        {
            PopupSize.Small => SmallWidth,
            PopupSize.Large => LargeWidth,
            PopupSize.FullWindow => -1,
            _ => MediumWidth,
        };
}
