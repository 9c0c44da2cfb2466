namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Единый источник коэффициента масштабирования UI Windows для расчёта геометрии области скана.
///
/// Находит живой <c>XamlRoot</c> окна через <c>anchor.Handler.PlatformView</c> и читает
/// <c>XamlRoot.RasterizationScale</c> — живое значение, которое WinUI пересчитывает при смене DPI.
/// </summary>
public static class ScreenScaleProvider
{
    /// <summary>
    /// Пиксели на DIP для живого окна, содержащего <paramref name="anchor"/>. Если платформенного
    /// представления или XamlRoot ещё нет, возвращает 1.
    /// </summary>
    public static double GetScale(VisualElement anchor)
    {
#if WINDOWS
        if (anchor.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement frame
            && frame.XamlRoot is { } root)
        {
            return root.RasterizationScale;
        }
#endif
        return 1.0;
    }
}
