/*
 * Runs a camera scan from this form and reports its progress. StartCameraScanAsync finds the
 * hosting page and opens a camera-only scan page as a modal. That page's handler interprets each
 * result. A message result keeps the scanner open, and any other result closes it and applies the
 * step to the form. AwaitWithBusyIndicatorAsync shows the spinner only when the work outlasts 500
 * ms.
 */
using jalsaTix.Services.CardsTotp;
using jalsaTix.Views.CardsTotp;
using System.Threading.Tasks;

namespace jalsaTix.Views.Forms;

public partial class TotpFormView : ContentView, IRecordFormView
{
    private async Task<CodeSourceResult> AwaitWithBusyIndicatorAsync(Task<CodeSourceResult> work)
    {
        Task delay = Task.Delay(TimeSpan.FromMilliseconds(500));
        bool busyShown = false;
        // The spinner appears only if the delay wins and the work is still pending, so work that
        // finishes at 200 ms never shows it.
        if (await Task.WhenAny(work, delay) == delay && !work.IsCompleted)
        {
            busyShown = true;
            ScanBusyIndicator.IsVisible = true;
            ScanBusyIndicator.IsRunning = true;
        }
        try
        {
            return await work.ConfigureAwait(true);
        }
        finally
        {
            // Hides the spinner only if this call showed it.
            if (busyShown)
            {
                ScanBusyIndicator.IsRunning = false;
                ScanBusyIndicator.IsVisible = false;
            }
        }
    }

    private async Task StartCameraScanAsync()
    {
        Page page = GetParentPage();
        if (page == null)
            return;

        var scanPage = new TotpScanPage(TotpScanPageMode.CameraOnly)
        {
            ResultHandler = async (result, fromClipboard) =>
            {
                TotpScanStep step = TotpScanFlow.Interpret(result, fromClipboard);
                // Returning the message leaves the scan page open to show it, while null tells the
                // page the result was consumed.
                if (step.Kind == TotpScanStepKind.Message)
                    return step.Message;

                await page.Navigation.PopModalAsync(false).ConfigureAwait(true);
                await ApplyStepAsync(step, false, null).ConfigureAwait(true);
                return null;
            }
        };
        await page.Navigation.PushModalAsync(scanPage, false).ConfigureAwait(true);
    }

    internal void SetScanStatus(string message)
    {
        ScanStatusLabel.Text = message ?? string.Empty;
        // The label stays hidden while MethodsGrid is hidden, even when the text is non-empty.
        ScanStatusLabel.IsVisible = !string.IsNullOrEmpty(message) && MethodsGrid.IsVisible;
    }

    private void ClearScanStatus()
    {
        SetScanStatus(null);
    }

    private Page GetParentPage()
    {
        // Host takes precedence over the nearest Page ancestor.
        if (Host != null)
            return Host;

        Element element = Parent;
        while (element != null)
        {
            if (element is Page page)
                return page;
            element = element.Parent;
        }
        return null;
    }
}
