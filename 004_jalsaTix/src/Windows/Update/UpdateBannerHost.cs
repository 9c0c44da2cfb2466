using System.Globalization;
using jalsaTix.ItemDataLib.Updates;
using jalsaTix.Resources;
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Windows.Update;

/// <summary>
/// Shows the update service's messages in the app's window: the offer to install a ready update
/// (at most once a day, never over a data screen) and the one-time notices.
/// </summary>
internal sealed class UpdateBannerHost
{
    private static readonly TimeSpan SuppressedRetryDelay = TimeSpan.FromSeconds(30);

    private readonly WindowsUpdateService m_service;
    private readonly Microsoft.Maui.Controls.Window m_window;
    private readonly object m_sync = new();
    private AppVersion? m_offeredVersion;
    private DateTimeOffset m_offeredAtUtc;
    private bool m_isShowing;

    public UpdateBannerHost(WindowsUpdateService service, Microsoft.Maui.Controls.Window window)
    {
        m_service = service;
        m_window = window;
        service.StateChanged += (_, _) => OfferIfDue();
    }

    /// <summary>The restored offer counts as shown now, so it is not offered again at once.</summary>
    public void MarkOfferShownAtStart(AppVersion version)
    {
        lock (m_sync)
        {
            m_offeredVersion = version;
            m_offeredAtUtc = DateTimeOffset.UtcNow;
        }
    }

    public void ShowNotice(UpdateNoticeKind kind, AppVersion version, int? code, AppVersion? runningVersion)
    {
        var message = kind switch
        {
            UpdateNoticeKind.InstallFailed => Text(nameof(AppResource.WindowsUpdateInstallFailedWithCode), version, code?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, runningVersion?.ToString() ?? string.Empty),
            UpdateNoticeKind.Updated => Text(nameof(AppResource.WindowsUpdateUpdatedNotice), version),
            UpdateNoticeKind.NotInstalled => Text(nameof(AppResource.WindowsUpdateNotInstalledNotice), version),
            _ => Text(nameof(AppResource.WindowsUpdateDevBuildNotice), version)
        };

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var page = m_window.Page;
            if (page is null)
                return;

            // A copy that cannot update itself points to the download page.
            if (kind is UpdateNoticeKind.NotInstalled or UpdateNoticeKind.DevBuild)
            {
                if (await page.DisplayAlertAsync(WindowsAppName.DisplayName, message,
                        Text(nameof(AppResource.WindowsUpdateOpenDownloadPage)), Text(nameof(AppResource.OK))))
                {
                    await m_service.OpenDownloadPageAsync();
                }
                return;
            }

            await page.DisplayAlertAsync(WindowsAppName.DisplayName, message, Text(nameof(AppResource.OK)));
        });
    }

    private void OfferIfDue()
    {
        var state = m_service.State;
        if (state.Phase != UpdateUiPhase.Ready || state.TargetVersion is not { } version)
            return;

        TimeSpan? sinceShown;
        lock (m_sync)
        {
            if (m_isShowing)
                return;
            sinceShown = version == m_offeredVersion ? DateTimeOffset.UtcNow - m_offeredAtUtc : null;
        }

        switch (UpdateOfferSchedule.Decide(true, sinceShown, UpdateInstallProbe.IsSuppressingScreenActive(), false))
        {
            case OfferDecision.Show:
                MainThread.BeginInvokeOnMainThread(() => _ = OfferAsync(version));
                break;
            case OfferDecision.WaitScreen:
                // A data screen is open: look again a little later.
                _ = Task.Delay(SuppressedRetryDelay).ContinueWith(_ => OfferIfDue(), TaskScheduler.Default);
                break;
        }
    }

    private async Task OfferAsync(AppVersion version)
    {
        var page = m_window.Page;
        lock (m_sync)
        {
            if (page is null || m_isShowing)
                return;
            m_isShowing = true;
            m_offeredVersion = version;
            m_offeredAtUtc = DateTimeOffset.UtcNow;
        }

        try
        {
            var install = await page.DisplayAlertAsync(WindowsAppName.DisplayName,
                Text(nameof(AppResource.WindowsUpdateOfferInstallMessage), version),
                Text(nameof(AppResource.WindowsUpdateInstallNow)), Text(nameof(AppResource.WindowsUpdateLater)));
            if (install)
                await m_service.InstallNowAsync();
            else
                m_service.PostponeOffer();
        }
        finally
        {
            lock (m_sync)
                m_isShowing = false;
        }
    }

    private static string Text(string key, params object[] arguments)
    {
        // A missing resource falls back to the key itself as the format text.
        var format = AppResource.ResourceManager.GetString(key, AppResource.Culture) ?? key;
        return string.Format(CultureInfo.CurrentCulture, format, arguments);
    }
}
