using jalsaTix.ItemDataLib.Scanning;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Vault;
using Microsoft.Maui.ApplicationModel;

namespace jalsaTix.Windows.ScreenCapture;

/// <summary>
/// Orchestrates one capture-and-decode session. Provides a process-wide
/// single-flight guard so overlapping calls cannot coexist. An active session
/// yields <see cref="CodeSourceResult.Cancelled"/>; exceptions collapse to
/// <see cref="CodeSourceResult.Unreadable"/>.
/// </summary>
internal static class ScreenRegionCaptureService
{
    /// <summary>Process-wide single-flight guard.</summary>
    private static bool s_isRunning;

    /// <summary>
    /// Runs one capture-and-decode session.
    /// </summary>
    /// <param name="target">Scan settings passed to the decoder.</param>
    public static Task<CodeSourceResult> CaptureAsync(CodeScanTarget target)
    {
        // Run the flow on the main thread, synchronously when already there.
        return !MainThread.IsMainThread
            ? MainThread.InvokeOnMainThreadAsync(() => CaptureOnUiThreadAsync(target))
            : CaptureOnUiThreadAsync(target);
    }

    private static async Task<CodeSourceResult> CaptureOnUiThreadAsync(CodeScanTarget target)
    {
        // A second request while one is active reports Cancelled rather than queuing.
        if (s_isRunning)
        {
            return CodeSourceResult.Cancelled;
        }

        s_isRunning = true;
        CroppedRegion? region;
        try
        {
            region = await SelectRegionAsync();
        }
        catch (Exception)
        {
            return CodeSourceResult.Unreadable;
        }
        finally
        {
            // The guard drops before decoding, so a new capture may start while this one's crop is
            // still being decoded; only the selection phase is single-flight.
            s_isRunning = false;
        }

        return region is null ? CodeSourceResult.Cancelled : await DecodeAsync(region, target);
    }

    /// <summary>
    /// Hides the main window, captures every attached monitor, then opens one
    /// overlay per monitor.
    /// </summary>
    private static async Task<CroppedRegion?> SelectRegionAsync()
    {
        // Continuations run asynchronously so the overlay event handlers that complete this task
        // return before the finally block closes their windows.
        var completion = new TaskCompletionSource<CroppedRegion?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var windows = new List<ScreenRegionSelectorWindow>();
        IReadOnlyList<MonitorSnapshot> snapshots = [];
        // A vault lock arriving mid-capture must unblock the awaited completion,
        // which unwinds the finally block and closes the overlays.
        void OnLocked(object? sender, LockReason reason)
        {
            // TrySetResult tolerates a lock arriving after a selection already completed the task,
            // leaving the selection in place.
            MainThread.BeginInvokeOnMainThread(() => completion.TrySetResult(null));
        }

        VaultLockService.Locked += OnLocked;
        try
        {
            // Monitor bounds are read on the UI thread; the pixel capture runs on the thread pool.
            IReadOnlyList<global::Windows.Graphics.RectInt32> monitors =
                ScreenSnapshotProvider.GetMonitorBounds();

            // The main window is hidden before the pixels are captured so it does not appear in
            // the frozen image.
            await WindowStateService.HideMainWindowForCapture();

            snapshots = await Task.Run(() => ScreenSnapshotProvider.CaptureAll(monitors));

            foreach (MonitorSnapshot snapshot in snapshots)
            {
                var overlay = new ScreenRegionSelectorWindow(snapshot);
                overlay.CancelRequested += source => completion.TrySetResult(null);
                overlay.RegionSelected += (source, selection) => OnRegionSelected(source, selection, completion);
                windows.Add(overlay);
            }

            foreach (ScreenRegionSelectorWindow window in windows)
            {
                window.Show();
            }

            return await completion.Task;
        }
        finally
        {
            VaultLockService.Locked -= OnLocked;
            // Cleanup runs on success, cancel, lock and failure alike, so overlays never outlive
            // the session and the main window is always restored.
            foreach (ScreenRegionSelectorWindow window in windows)
            {
                window.Close();
            }
            // Clear the snapshots' frozen pixel buffers explicitly.
            foreach (MonitorSnapshot snapshot in snapshots)
            {
                snapshot.Clear();
            }
            windows.Clear();
            snapshots = [];
            WindowStateService.RestoreMainWindowAfterCapture();
        }
    }

    private static void OnRegionSelected(
        ScreenRegionSelectorWindow source,
        ScreenSelection selection,
        TaskCompletionSource<CroppedRegion?> completion)
    {
        MonitorSnapshot snapshot = source.Snapshot;
        // A snapshot whose pixels were already cleared yields nothing; returning without
        // completing keeps the overlays open.
        if (snapshot.Bgra.Length == 0)
        {
            return;
        }

        PixelRect? crop = ScreenRegionDecision.ToCrop(
            selection.X1,
            selection.Y1,
            selection.X2,
            selection.Y2,
            selection.RasterizationScale,
            snapshot.Width,
            snapshot.Height);
        // A null crop, from a selection the decision rejects, leaves the session waiting for
        // another drag or a cancel.
        if (crop is not { } cropRect)
        {
            return;
        }

        byte[] bgra = BgraCrop.Extract(snapshot.Bgra, snapshot.Width, snapshot.Height, cropRect);
        CroppedRegion pending = new(bgra, cropRect.Width, cropRect.Height);
        // Only the first completion wins; a later selection from another overlay, or one racing a
        // lock or cancel, loses here and its copy is wiped at once because nobody will own it.
        if (!completion.TrySetResult(pending))
        {
            Array.Clear(bgra);
        }
    }

    /// <summary>Decodes the cropped bitmap and clears its pixel buffer afterwards.</summary>
    private static async Task<CodeSourceResult> DecodeAsync(CroppedRegion region, CodeScanTarget target)
    {
        try
        {
            IReadOnlyList<DecodedCandidate> candidates = await new CodeImageDecoder().DecodeBgraAsync(
                region.Bgra,
                region.Width,
                region.Height,
                target,
                CancellationToken.None);
            // An empty candidate list means the region was readable but held no code, distinct
            // from Unreadable.
            return candidates.Count == 0
                ? CodeSourceResult.NotFound
                : new CodeSourceResult(CodeSourceStatus.Found, candidates, null);
        }
        catch (Exception)
        {
            return CodeSourceResult.Unreadable;
        }
        finally
        {
            // The crop owns its buffer, so it is wiped whether decoding found codes, found none or
            // threw.
            Array.Clear(region.Bgra);
        }
    }

    /// <summary>Decoder input: owned bytes plus dimensions.</summary>
    private sealed record CroppedRegion(byte[] Bgra, int Width, int Height);
}
