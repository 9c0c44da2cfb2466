/*
 * Turns the state of an IUpdateController into bindable text, progress and visibility flags, and
 * exposes four commands that forward to the controller's async actions. Refresh reads the current
 * version and state, passes the state through UpdateStatusPresenter.Present, and copies the
 * resulting view into the properties, resolving resource keys through AppResource. The constructor
 * refreshes once so the properties hold values before any subscription. Attach subscribes to
 * StateChanged and refreshes, and Detach unsubscribes; each state change queues another Refresh on
 * the main thread.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using jalsaTix.ItemDataLib.Updates;
using jalsaTix.Resources;
using jalsaTix.Services.Update;

namespace jalsaTix.ViewModels;

public sealed class UpdateSectionViewModel : BaseViewModel
{
    private readonly IUpdateController m_controller;
    /// <summary>
    /// Guards the StateChanged subscription so repeated Attach calls add the handler only once and
    /// Detach removes it only when it was added.
    /// </summary>
    private bool m_isAttached;
    private string m_versionText = string.Empty;
    private string m_statusText = string.Empty;
    private bool m_isStatusVisible;
    private double m_progress;
    private bool m_isProgressVisible;
    /// <summary>
    /// Starts true, but the constructor's Refresh immediately replaces it with the presenter's
    /// value.
    /// </summary>
    private bool m_isCheckEnabled = true;
    private bool m_isInstallNowVisible;
    private bool m_isRetryVisible;
    private bool m_isOpenDownloadPageVisible;

    public UpdateSectionViewModel(IUpdateController controller)
    {
        m_controller = controller;
        // None of the commands has a CanExecute predicate, so whether Check can be used is shown
        // only through IsCheckEnabled.
        CheckCommand = new Command(async () => await m_controller.CheckNowAsync());
        InstallNowCommand = new Command(async () => await m_controller.InstallNowAsync());
        RetryInstallCommand = new Command(async () => await m_controller.RetryInstallAsync());
        OpenDownloadPageCommand = new Command(async () => await m_controller.OpenDownloadPageAsync());
        Refresh();
    }

    public string VersionText
    {
        get => m_versionText;
        private set => SetProperty(ref m_versionText, value);
    }

    public string StatusText
    {
        get => m_statusText;
        private set => SetProperty(ref m_statusText, value);
    }

    public bool IsStatusVisible
    {
        get => m_isStatusVisible;
        private set => SetProperty(ref m_isStatusVisible, value);
    }

    public double Progress
    {
        get => m_progress;
        private set => SetProperty(ref m_progress, value);
    }

    public bool IsProgressVisible
    {
        get => m_isProgressVisible;
        private set => SetProperty(ref m_isProgressVisible, value);
    }

    public bool IsCheckEnabled
    {
        get => m_isCheckEnabled;
        private set => SetProperty(ref m_isCheckEnabled, value);
    }

    public bool IsInstallNowVisible
    {
        get => m_isInstallNowVisible;
        private set => SetProperty(ref m_isInstallNowVisible, value);
    }

    public bool IsRetryVisible
    {
        get => m_isRetryVisible;
        private set => SetProperty(ref m_isRetryVisible, value);
    }

    public bool IsOpenDownloadPageVisible
    {
        get => m_isOpenDownloadPageVisible;
        private set => SetProperty(ref m_isOpenDownloadPageVisible, value);
    }

    public ICommand CheckCommand { get; }
    public ICommand InstallNowCommand { get; }
    public ICommand RetryInstallCommand { get; }
    public ICommand OpenDownloadPageCommand { get; }

    public void Attach()
    {
        if (!m_isAttached)
        {
            m_controller.StateChanged += OnStateChanged;
            m_isAttached = true;
        }

        // Runs on every Attach, including repeated ones, so state that changed while detached is
        // picked up.
        Refresh();
    }

    public void Detach()
    {
        if (m_isAttached)
        {
            m_controller.StateChanged -= OnStateChanged;
            m_isAttached = false;
        }
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Refresh is queued on the main thread rather than run inline, so property-change
        // notifications reach bindings from that thread whichever thread raised the event.
        BeginOnMainThread(Refresh);
    }

    private void Refresh()
    {
        VersionText = Format("WindowsUpdateVersionLabel", [m_controller.CurrentVersion.ToString()]);
        UpdateStatusView view = UpdateStatusPresenter.Present(m_controller.State);
        // A null status key means there is no status: the text is emptied and hidden rather than
        // formatted.
        StatusText = view.StatusResourceKey is null ? string.Empty : FormatStatus(view);
        IsStatusVisible = view.StatusResourceKey is not null;
        Progress = view.Progress;
        IsProgressVisible = view.IsProgressVisible;
        IsCheckEnabled = view.IsCheckEnabled;
        IsInstallNowVisible = view.IsInstallNowVisible;
        IsRetryVisible = view.IsRetryVisible;
        IsOpenDownloadPageVisible = view.IsOpenDownloadPageVisible;
    }

    private static string FormatStatus(UpdateStatusView view)
    {
        // The formatted reason is appended as the last argument: status arguments ["2.1"] with a
        // reason become ["2.1", reasonText], so the reason fills placeholder {1}.
        System.Collections.Generic.IReadOnlyList<string> arguments = view.StatusArguments;
        if (view.ReasonResourceKey is string reasonKey)
        {
            arguments =
            [
                .. arguments,
                Format(reasonKey, view.ReasonArguments)
            ];
        }

        // The null-forgiving operator relies on Refresh calling this only after checking that the
        // key is not null.
        return Format(view.StatusResourceKey!, arguments);
    }

    private static string Format(string resourceKey, System.Collections.Generic.IReadOnlyList<string> arguments)
    {
        string? format = AppResource.ResourceManager.GetString(resourceKey, AppResource.Culture);
        // A missing resource makes the key itself the format string; a placeholder index beyond
        // the supplied arguments makes string.Format throw FormatException.
        return string.Format(CultureInfo.CurrentCulture, format ?? resourceKey, arguments.ToArray());
    }
}
