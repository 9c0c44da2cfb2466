/*
 * Copies a secret to the clipboard and remembers only its SHA-256 hash. Later,
 * ClipboardClearDecision compares that hash with the current clipboard text to choose whether to
 * clear, keep, or leave things as they are. A delayed timer started after copying, or a call to
 * ClearIfOwnedAsync, triggers that check. The owned hash, its clear delay and the pending timer
 * are shared static state guarded by s_gate. Clipboard calls run on the main thread with one
 * retry.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using jalsaTix.ItemDataLib.Security;
using Microsoft.Maui.ApplicationModel;
using jalsaTix.Windows;

namespace jalsaTix.Services;

public static class SecureClipboardService
{
    /// <summary>
    /// Null means nothing is owned; keeping a hash lets ownership be checked without storing the
    /// secret itself.
    /// </summary>
    private static byte[]? s_ownedHash;
    private static int s_ownedClearAfterSeconds;
    private static CancellationTokenSource? s_pendingClearCts;
    private static readonly object s_gate = new();

    public static bool HasOwnedContent
    {
        get
        {
            lock (s_gate)
            {
                return s_ownedHash != null;
            }
        }
    }

    public static async Task CopySecretAsync(string value, string? toastMessage, int clearAfterSeconds)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Cancels an older timer first; otherwise copying B 20 s into A's 30 s delay would let A's
        // timer evaluate B's hash only 10 s after B was copied.
        CancelPendingClear();

        await WriteToClipboardAsync(value).ConfigureAwait(false);

        lock (s_gate)
        {
            s_ownedHash = ComputeHash(value);
            s_ownedClearAfterSeconds = clearAfterSeconds;
        }

        if (!string.IsNullOrEmpty(toastMessage))
        {
            await ShowToastAsync(toastMessage).ConfigureAwait(false);
        }

        // A zero or negative delay schedules nothing, but the hash and delay are still recorded
        // for ClearIfOwnedAsync and the decision.
        if (clearAfterSeconds > 0)
        {
            ScheduleClear(clearAfterSeconds);
        }
    }

    public static async Task ClearIfOwnedAsync()
    {
        CancelPendingClear();
        await EvaluateAndClearAsync(isLocking: true).ConfigureAwait(false);
    }

    private static void ScheduleClear(int clearAfterSeconds)
    {
        var cts = new CancellationTokenSource();

        lock (s_gate)
        {
            s_pendingClearCts = cts;
        }

        _ = RunDelayedClearAsync(clearAfterSeconds, cts);
    }

    private static async Task RunDelayedClearAsync(int clearAfterSeconds, CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(clearAfterSeconds), cts.Token).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            // Cancellation ends the wait without evaluating, so a replaced or cancelled timer
            // never clears anything.
            return;
        }

        await EvaluateAndClearAsync(isLocking: false).ConfigureAwait(false);
    }

    public static void CancelPendingClear()
    {
        CancellationTokenSource? cts;
        lock (s_gate)
        {
            cts = s_pendingClearCts;
            s_pendingClearCts = null;
        }

        if (cts != null)
        {
            // Cancel and Dispose run after the lock is released, so cancellation continuations
            // never execute while s_gate is held.
            cts.Cancel();
            cts.Dispose();
        }
    }

    private static async Task EvaluateAndClearAsync(bool isLocking)
    {
        byte[]? owned;
        int clearAfterSeconds;
        lock (s_gate)
        {
            owned = s_ownedHash;
            clearAfterSeconds = s_ownedClearAfterSeconds;
        }

        if (owned == null) return;

        var current = await TryReadClipboardTextAsync().ConfigureAwait(false);
        // An unreadable clipboard reaches the decision as a null hash.
        byte[]? currentHash = current != null ? ComputeHash(current) : null;

        var action = ClipboardClearDecision.Decide(owned, currentHash, clearAfterSeconds, isLocking);

        switch (action)
        {
            case ClipboardClearAction.Clear:
                await ClearClipboardAsync().ConfigureAwait(false);
                lock (s_gate) { s_ownedHash = null; }
                // Only timer-driven clears show a toast; clears with isLocking set are silent.
                if (!isLocking)
                {
                    await ShowToastAsync(Resources.AppResource.ToastPasswordClearClipboard).ConfigureAwait(false);
                }
                break;

            case ClipboardClearAction.Keep:
                // Keep drops ownership without touching the clipboard, so later evaluations return
                // early.
                lock (s_gate) { s_ownedHash = null; }
                break;

            // The hash stays in place, so a later call can still act on it.
            case ClipboardClearAction.NotScheduled:
                break;
        }
    }

    private static Task WriteToClipboardAsync(string value)
    {
        return RunOnMainThreadWithRetryAsync<object?>(async () =>
        {
            WindowsClipboardWriter.SetSecret(value);
            return null;
        });
    }

    private static async Task<string?> TryReadClipboardTextAsync()
    {
        try
        {
            return await RunOnMainThreadWithRetryAsync(async () =>
            {
                return await WindowsClipboardWriter.TryGetTextAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Read failures, including a failed retry, become null.
            return null;
        }
    }

    private static Task ClearClipboardAsync()
    {
        return RunOnMainThreadWithRetryAsync<object?>(async () =>
        {
            WindowsClipboardWriter.Clear();
            await Task.CompletedTask.ConfigureAwait(false);
            return null;
        });
    }

    private static async Task<T?> RunOnMainThreadWithRetryAsync<T>(Func<Task<T?>> action)
    {
        T? result = default;
        // The result travels back through the captured variable; on a first exception the action
        // is retried once after 250 ms, and a second exception propagates to the caller.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                result = await action().ConfigureAwait(false);
            }
            catch (Exception)
            {
                await Task.Delay(250).ConfigureAwait(false);
                result = await action().ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
        return result;
    }

    private static async Task ShowToastAsync(string message)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await Toast.Make(message, ToastDuration.Short, 14).Show(CancellationToken.None);
        }).ConfigureAwait(false);
    }

    private static byte[] ComputeHash(string value)
    {
        return SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
    }
}
