// ---------------------------------------------------------
// Гарантира един instance на app-а за потребителската сесия.
//
// Механизъм: WinRT AppLifecycle.
//   1. FindOrRegisterForKey(key) — първият instance регистрира ключа.
//   2. RedirectActivationToAsync(args) — всеки следващ instance
//      пренасочва активацията си към първия и прекратява процеса си.
//      Първият вдига прозореца си (BringToFront) и препраща
//      protocol URI-то, ако има такова.
//   3. Ако update helper-ът работи, вторият instance прекратява
//      процеса си, без да пренасочва активацията.
// ---------------------------------------------------------

using System;
using Microsoft.Windows.AppLifecycle;             // ExtendedActivationKind, AppActivationArguments, AppInstance
using jalsaTix.Services;                          // BringToFront (jalsaTix.Services.WindowStateService)

namespace jalsaTix.Windows;

/// <summary>
/// Orchestrates the WinRT <c>AppInstance.FindOrRegisterForKey + RedirectActivationToAsync</c> flow
/// that keeps only ONE jalsaTix window alive per Windows user session.
/// </summary>
/// <remarks>
/// <para>
/// The first instance wires <see cref="AppInstance.Activated"/> to bring its existing window to front
/// whenever a re-launch attempt occurs; it also relays <c>ExtendedActivationKind.Protocol</c>
/// payloads into <see cref="ProtocolActivated"/> for URI scheme routing.
/// </para>
/// </remarks>
public static class WindowsSingleInstance
    {
        /// <summary>Key registered with <see cref="AppInstance.FindOrRegisterForKey"/> to elect the single running instance.</summary>
        public const string InstanceKey = "jalsaTix.MainInstance";

        /// <summary>
        /// Raised on the first instance when an activation carries a protocol URI.
        /// Handlers receive the full URI string.
        /// </summary>
        public static event EventHandler<string>? ProtocolActivated;

        /// <summary>
        /// Returns true only for the process instance that registered the activation key;
        /// all duplicates redirect their activation and terminate themselves via <c>Process.Kill</c>.
        /// </summary>
        public static bool EnsureSingleInstanceOrExit()
        {
            // 1. Capture the args that brought this process into existence
            //    (e.g., Protocol URI or a plain launch).
            var first = AppInstance.GetCurrent().GetActivatedEventArgs();

            // 2. Ask AppInstance to arbitrate — the instance that registered the key first
            //    stays; all following callers short-circuit.
            var me = AppInstance.FindOrRegisterForKey(InstanceKey);

            // Another process already holds InstanceKey.
            if (!me.IsCurrent)
            {
                // Second invocation while the update helper is running — do NOT relay
                // activation and do NOT surface any window. Terminate silently so the
                // helper can proceed.
                if (jalsaTix.Windows.Update.UpdateStartupGate.YieldsToRunningHelper())
                {
                    // The update helper check comes before any redirect, so a relaunch during an
                    // update brings no window to front.
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                    return false; // unreachable — Kill is terminal
                }

                // Second invocation (protocol URI or relaunch click). Relay args to the first
                // instance so it can activate its existing window, then disappear silently.
                // Redirect failures are swallowed deliberately.
                try
                {
                    // Blocks until the redirect completes so the first instance receives the
                    // arguments before this process is killed.
                    me.RedirectActivationToAsync(first).AsTask().GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    // Intentional swallow — this process terminates either way.
                }
                // Reached whether or not the redirect succeeded.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
                return false; // unreachable — Kill is terminal
            }

            // Keep the subscription wired so warm activations bring the window to front
            // and deliver protocol URIs.
            me.Activated += OnActivated;

            // Clean up any orphaned CurrentUser protocol registrations on unpackaged boots.
            // Kicked off on a thread pool so it can't delay rendering.
            CleanupProtocolRegistrationsIfUnpackaged();

            return true;
        }


        /// <summary>
        /// Starts a throwaway thread pool task that calls
        /// <see cref="ProtocolRegistrationCleanup.Run"/> — entirely skipped when the app
        /// runs with package identity.
        /// </summary>
        private static void CleanupProtocolRegistrationsIfUnpackaged()
        {
            bool isPackaged;
            try
            {
                // Throws InvalidOperationException when the process has no package identity. That
                // exception is the unpackaged signal.
                _ = global::Windows.ApplicationModel.Package.Current;
                isPackaged = true;
            }
            catch (InvalidOperationException)
            {
                isPackaged = false;
            }

            if (isPackaged) return;

            // Fire-and-forget: the task is discarded, so its exceptions are never observed by this
            // caller.
            _ = System.Threading.Tasks.Task.Run(ProtocolRegistrationCleanup.Run);
        }

        /// <summary>
        /// Publishes the protocol URI of the cold-start activation, if any.
        /// </summary>
        public static void HandleColdActivation(Microsoft.Windows.AppLifecycle.AppActivationArguments args)
        {
            PublishIfProtocol(args);
        }

        /// <summary>
        /// Warm-activation handler wired to <see cref="AppInstance.Activated"/>.
        /// Always brings the first instance's window to front, then publishes the
        /// protocol URI if the activation carries one.
        /// </summary>
        private static void OnActivated(object? sender, Microsoft.Windows.AppLifecycle.AppActivationArguments args)
        {
            // The window comes to front first, even for a non-protocol activation.
            WindowStateService.BringToFront();
            PublishIfProtocol(args);
        }

        /// <summary>
        /// Shared inbound bridge: if an activation carries the Protocol kind, extract its URI and
        /// raise the static <see cref="ProtocolActivated"/> event.
        /// </summary>
        private static void PublishIfProtocol(Microsoft.Windows.AppLifecycle.AppActivationArguments args)
        {
            // Plain launches and other activation kinds publish nothing.
            if (args.Kind != ExtendedActivationKind.Protocol) return;
            if (args.Data is not global::Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protoArgs) return;

            var uri = protoArgs.Uri?.ToString();
            // A null or empty URI is dropped rather than raised as an empty string.
            if (string.IsNullOrEmpty(uri)) return;

            // Raised with a null sender. If no handler is subscribed yet, the URI is lost.
            ProtocolActivated?.Invoke(null, uri);
        }
}
