/*
 * Hosts a record card for creating a new record on a compact, single-pane page with no navigation
 * bar. Bind sets the view model as binding context, attaches the card to this page and applies
 * metrics resolved for this host. Back, close and save actions go to the shared inline form
 * coordinator instead of being handled here.
 */
using jalsaTix.Services.Forms;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using Microsoft.Maui.Devices;

namespace jalsaTix.Views.Forms;

public partial class NewRecordPage : ContentPage
{
    public NewRecordPage()
    {
        InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);
        RecordCard.ConfigureForCompactPage();
    }

    public void Bind(RecordType recordType, IFormViewModel viewModel)
    {
        BindingContext = viewModel;
        RecordCard.Host = this;
        RecordCard.Bind(recordType, viewModel);
        // The metrics use the page's Width at the moment Bind runs, so the result depends on
        // whether layout has already happened by then.
        var metrics = FormMetricsDecision.Resolve(
            FormKind.NewRecord, FormHostKind.CompactPage,
            ContentPaneCount.Single, isCompact: true,
            isAndroid: DeviceInfo.Platform == DevicePlatform.Android, hostPaneWidth: Width);
        RecordCard.ApplyMetrics(metrics);
    }

    public void FocusFirstField() => RecordCard.FocusFirstField();
    public string GetFocusedFieldKey() => RecordCard.GetFocusedFieldKey();
    public void FlushPendingInput() => RecordCard.FlushPendingInput();

    protected override void OnAppearing()
    {
        base.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the back press so the page is not popped directly; the close
        // request runs without being awaited because this override must return synchronously.
        _ = InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.Back);
        return true;
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        await InlineFormCoordinator.Current.RequestCloseAsync(FormTrigger.CloseButton);
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        await InlineFormCoordinator.Current.RequestSaveAsync();
    }

    private void OnCloseButtonLoaded(object? sender, EventArgs e)
    {
        if (sender is Button closeButton)
            SetNativeAutomationName(closeButton, jalsaTix.Resources.AppResource.FormCloseWithoutSaving);
    }

    private static void SetNativeAutomationName(Button button, string name)
    {
        // The accessible name is set only when the platform view is a WinUI button; on other
        // platforms nothing happens.
        if (button.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button nativeButton)
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(nativeButton, name);
    }
}
