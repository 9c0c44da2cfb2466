/*
 * A popup with three collapsible sections that act as an accordion, so at most one is open at a
 * time, plus Import and Cancel buttons that both close it. Import first raises ImportClicked so a
 * subscriber can begin importing.
 */
using CommunityToolkit.Maui.Views;
using jalsaTix.Resources;

namespace jalsaTix.Views;

public partial class PopupImport : CommunityToolkit.Maui.Views.Popup
{
    public event EventHandler? ImportClicked;

    public PopupImport()
    {
        InitializeComponent();
    }

    private void OnToggleAndroidClicked(object? sender, EventArgs e)
    {
        ToggleSection(Section.Android);
    }

    private void OnToggleDesktopClicked(object? sender, EventArgs e)
    {
        ToggleSection(Section.Desktop);
    }

    private void OnToggleRulesClicked(object? sender, EventArgs e)
    {
        ToggleSection(Section.Rules);
    }

    /// <summary>
    /// The clicked section flips and every other section closes. For example, with Android open,
    /// clicking Desktop gives showAndroid false and showDesktop true, while clicking Android again
    /// collapses all three.
    /// </summary>
    private void ToggleSection(Section section)
    {
        bool showAndroid = section == Section.Android && !AndroidContent.IsVisible;
        bool showDesktop = section == Section.Desktop && !DesktopContent.IsVisible;
        bool showRules = section == Section.Rules && !RulesContent.IsVisible;

        AndroidContent.IsVisible = showAndroid;
        AndroidArrow.Text = showAndroid ? "▼" : "▶";

        DesktopContent.IsVisible = showDesktop;
        DesktopArrow.Text = showDesktop ? "▼" : "▶";

        RulesContent.IsVisible = showRules;
        RulesArrow.Text = showRules ? "▼" : "▶";
    }

    private async void OnImportClicked(object? sender, EventArgs e)
    {
        // Subscribers are invoked before CloseAsync is awaited, so their synchronous work runs
        // while the popup is still showing.
        ImportClicked?.Invoke(this, EventArgs.Empty);
        await CloseAsync();
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }

    private enum Section
    {
        None,
        Android,
        Desktop,
        Rules
    }
}
