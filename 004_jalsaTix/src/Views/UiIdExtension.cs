using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

// MessagePopup.xaml reaches UiId through this xmlns.
[assembly: XmlnsDefinition("http://jalsaTix.automationid", "jalsaTix.Views")]

namespace jalsaTix.Views;

/// <summary>
/// Указывает UiId в XAML: значение выдаётся только на Windows, заполнители SidePanel.* дают null.
/// </summary>
[ContentProperty(nameof(Id))]
[AcceptEmptyServiceProvider]
public sealed class UiIdExtension : IMarkupExtension<string>
{
    private const string PlaceholderPrefix = "SidePanel.";

    public string? Id { get; set; }

    public string? ProvideValue(IServiceProvider serviceProvider)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // A null AutomationId is left unset, so SidePanel.* names can sit in XAML without becoming
        // real ids; other ids pass through unchanged.
        return Id?.StartsWith(PlaceholderPrefix, StringComparison.Ordinal) == true ? null : Id;
    }

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
    {
        // Non-Windows and placeholder cases return null here despite the non-null signature.
        return ProvideValue(serviceProvider)!;
    }

    /// <summary>
    /// Для вызова из кода.
    /// </summary>
    public static string Resolve(string id)
    {
        // Unlike the XAML path, the SidePanel. prefix is not filtered here.
        if (!OperatingSystem.IsWindows())
        {
            return null!;
        }

        return id;
    }
}
