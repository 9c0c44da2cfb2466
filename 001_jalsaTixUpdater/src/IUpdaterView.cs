using System;

namespace jalsaTix.Updater
{
    /// <summary>
    /// What the update flow shows the user. Every Show call may come from the worker thread;
    /// ShowFinal returns only once the user has confirmed the message.
    /// </summary>
    internal interface IUpdaterView
    {
        /// <summary>The user asked to start the app without updating.</summary>
        event Action SkipRequested;

        /// <summary>Shows the view and runs the work; returns when the work has ended.</summary>
        void Run(Action work);

        void ShowWaiting();
        void ShowInstalling();
        void ShowSlowInstall();
        void ShowSkipButton();
        void HideSkip();
        void ShowActivated();
        void ShowFinal(UpdaterFinalKind kind);
    }

    /// <summary>The closing message the user confirms with OK.</summary>
    internal enum UpdaterFinalKind
    {
        RebootRequired,
        RelaunchFailed,
        LaunchFailed,
        Timeout,
    }
}
