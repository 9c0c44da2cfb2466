// Stands in for the named font sizes (FontSize="Small", "Body", ...) that MAUI's Windows build
// supplies through its FontNamedSizeService and its net10.0 build leaves unimplemented: the same
// values WinUI gives them.
using Microsoft.Maui.Controls.Internals;

namespace Microsoft.Maui.StandIn;

#pragma warning disable CS0612, CS0618 // NamedSize is obsolete in MAUI but still how XAML names sizes
internal sealed class HostFontNamedSizeService : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        // WinUI's ControlContentThemeFontSize theme resource.
        NamedSize.Default => 14,
        NamedSize.Micro => 15.667,
        NamedSize.Small => 18.667,
        NamedSize.Medium => 22.667,
        NamedSize.Large => 32,
        NamedSize.Body => 14,
        NamedSize.Header => 46,
        NamedSize.Title => 24,
        NamedSize.Subtitle => 20,
        NamedSize.Caption => 12,
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };
}
