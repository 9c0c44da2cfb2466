/*
 * Popup that first shows a progress state and then switches to a result message. Callers can read
 * CancellationToken to stop their work when the popup closes, set TextLabelProcess while working,
 * and then call SetResult. SetResult hides the progress part, shows localized result text, and for
 * auto-sync results starts a three-second automatic close. Closing through the button or the
 * Closed event cancels both token sources. Once the handler is removed, both sources are disposed
 * and set to null, and CancellationToken then yields None.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using System.Runtime.CompilerServices;

using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using FFImageLoading.Maui;

namespace jalsaTix.Views;

/// <summary>
/// Popup processing
/// </summary>
public partial class PopupProccessing : Popup
{
    /// <summary>
    /// Type popup
    /// </summary>
    public enum ResultType
    { 
        SuccessFromSetting,
        SuccessAutoSync, 
        FailedFromSetting,
        FailedAutoSync,
        SuccessFromImport,
        FailedFromImport
    };

    /// <summary>
    /// Replaced on every StartDelayedClose so that only the latest timer can close the popup.
    /// </summary>
    private CancellationTokenSource? _delayedCloseCTS; 
    /// <summary>
    /// Created once in the constructor and never recreated, so a popup reused after its handler is
    /// removed hands out CancellationToken.None.
    /// </summary>
    private CancellationTokenSource? _operationCTS;     

    public PopupProccessing()
    {
        InitializeComponent();

        _operationCTS = new CancellationTokenSource();

        // Reseting CST after close
        Closed += (s, e) =>
        {
            // Closed runs for every close path, including an outside tap once SetResult allows it,
            // so both the timer and the caller's work are cancelled.
            _delayedCloseCTS?.Cancel();
            _operationCTS?.Cancel();
        };
    }

    /// <summary>
    /// CancelationToken for popup
    /// </summary>
    public CancellationToken CancellationToken => _operationCTS?.Token ?? CancellationToken.None;

    /// <summary>
    /// Label prefix processing
    /// </summary>
    public string TextLabelProcess
    {
        set => LabelProcess.Text = value;
    }

    /// <summary>
    /// Set result
    /// </summary>
    /// <param name="result"> Type popup</param>
    public void SetResult(ResultType result)
    {
        Process.IsVisible = false;
        // Outside-tap dismissal becomes possible only after a result is shown.
        CanBeDismissedByTappingOutsideOfPopup = true;

        switch (result)
        {
            case ResultType.SuccessFromSetting:
                LabelResultData.Text = jalsaTix.Resources.AppResource.SettingsSuccessSync;
                break;

            case ResultType.SuccessAutoSync:
                LabelResultData.Text = jalsaTix.Resources.AppResource.SettingsSuccessSync;
                // Only the two auto-sync results close themselves; the settings and import results
                // stay open until the user dismisses them.
                StartDelayedClose();
                break;

            case ResultType.FailedFromSetting:
                LabelResultData.Text = jalsaTix.Resources.AppResource.SettingsIncorrectText;
                LabelResultData.TextColor = Colors.Red;
                break;

            case ResultType.FailedAutoSync:
                LabelResultData.Text = jalsaTix.Resources.AppResource.SettingsFailedSync;
                LabelResultData.TextColor = Colors.Red;
                StartDelayedClose();
                break;

            case ResultType.SuccessFromImport:
                LabelResultData.Text = jalsaTix.Resources.AppResource.SettingsImportSuccess;
                break;

            case ResultType.FailedFromImport:
                LabelResultData.Text = jalsaTix.Resources.AppResource.SettingsImportFailed;
                break;
        }

        Result.IsVisible = true;
    }

    /// <summary>
    /// Delayed popup closing
    /// </summary>
    public void StartDelayedClose()
    {
        // Cancels a pending timer first. For example, two calls made 2 s apart close the popup 3 s
        // after the second call, not after the first.
        _delayedCloseCTS?.Cancel();
        _delayedCloseCTS = new CancellationTokenSource();

        var token = _delayedCloseCTS.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // A cancellation during the delay throws OperationCanceledException, which is
                // caught below and ends the task without closing.
                await Task.Delay(3000, token);

                // This runs on a thread-pool thread, so the close is skipped if the popup is
                // already detached and is otherwise dispatched to the UI thread.
                if (Parent != null)
                {
                    await Dispatcher.DispatchAsync(async () =>
                    {
                        await CloseAsync();
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // close was reseting
            }
            catch (Exception)
            {
                // other close error
            }
        });
    }

    /// <summary>
    /// async void event handler; the delayed-close source is cancelled before CloseAsync so the
    /// timer cannot try a second close.
    /// </summary>
    private async void OnCloseClicked(object sender, EventArgs e)
    {
        // close was reseting
        _delayedCloseCTS?.Cancel();
        _operationCTS?.Cancel();
        await CloseAsync();
    }

    /// <summary>
    /// CancelationToken reseting in close after if Popup will new start
    /// </summary>
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();

        // A null Handler means the popup has left the platform view. The ?. calls elsewhere make
        // later cancels no-ops after disposal.
        if (Handler == null)
        {
            _operationCTS?.Dispose();
            _operationCTS = null;
            _delayedCloseCTS?.Dispose();
            _delayedCloseCTS = null;
        }
    }
}
