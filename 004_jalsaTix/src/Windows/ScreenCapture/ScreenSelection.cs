namespace jalsaTix.Windows.ScreenCapture;

/// <summary>
/// Drag rectangle in WinUI logical (DIP) units, relative to one monitor canvas,
/// together with the monitor's raster-to-DIP factor.
/// </summary>
/// <param name="X1">Cursor X at the drag press, DIP.</param>
/// <param name="Y1">Cursor Y at the drag press, DIP.</param>
/// <param name="X2">Cursor X at the release, DIP.</param>
/// <param name="Y2">Cursor Y at the release, DIP.</param>
/// <param name="RasterizationScale">Source raster pixels per DIP.</param>
internal readonly record struct ScreenSelection(
    double X1,
    double Y1,
    double X2,
    double Y2,
    double RasterizationScale);
