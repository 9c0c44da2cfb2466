/*
 * Adds a step to the Entry and Editor handler mappings that, when the native view is a WinUI
 * Control, sets its primary focus visual brush from the app's theme-specific focus stroke color
 * resource. A static flag makes repeat Register calls return early, so the mappings are not
 * appended twice.
 */
using Microsoft.Maui.Handlers;

namespace jalsaTix.Views;

/// <summary>
/// Gives focused Entry / Editor a themed focus visual brush.
/// </summary>
public static class DesktopFocusVisualMapping
{
	private static bool s_isRegistered;

	public static void Register()
	{
		if (s_isRegistered) return;
		s_isRegistered = true;

		EntryHandler.Mapper.AppendToMapping("DesktopFocusVisual", (handler, _) =>
		{
			if (handler.PlatformView is Microsoft.UI.Xaml.Controls.Control control) ApplyFocusVisual(control);
		});

		EditorHandler.Mapper.AppendToMapping("DesktopFocusVisual", (handler, _) =>
		{
			if (handler.PlatformView is Microsoft.UI.Xaml.Controls.Control control) ApplyFocusVisual(control);
		});
	}

#pragma warning disable CA1416
	private static void ApplyFocusVisual(Microsoft.UI.Xaml.Controls.Control platformView)
	{
		var key = Application.Current?.RequestedTheme == AppTheme.Dark
			? "FocusStrokeDark"
			: "FocusStrokeLight";
		if (Application.Current?.Resources[key] is not Color color) return;

		// MAUI Color channels are floats from 0 to 1, so each is scaled by 255 and truncated to a
		// byte. For example, 0.5 becomes 127.
		platformView.FocusVisualPrimaryBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(
			Microsoft.UI.ColorHelper.FromArgb(
				(byte)(color.Alpha * 255),
				(byte)(color.Red * 255),
				(byte)(color.Green * 255),
				(byte)(color.Blue * 255)));
	}
#pragma warning restore CA1416
}
