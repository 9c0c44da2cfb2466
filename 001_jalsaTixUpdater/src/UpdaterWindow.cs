/*
 * Shows the updater's progress dialog and runs the update work on a background thread while the
 * form's message loop runs on the calling thread. Run starts the worker once the form is shown.
 * The worker drives the view through the Show methods, which marshal to the UI thread, and when
 * the work ends it allows and requests the close. ShowFinal switches to a result message and
 * blocks the worker until OK is pressed or the form closes. A worker exception is stored and
 * rethrown from Run after the loop ends.
 */
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace jalsaTix.Updater
{
    /// <summary>
    /// Окно прогресса на Windows Forms. Пользователь не может закрыть его,
    /// пока лаунчер не закончил работу.
    /// </summary>
    internal sealed class UpdaterWindow : Form, IUpdaterView
    {
        private readonly UpdaterText _text;
        /// <summary>
        /// Screen DPI divided by 96. S applies it to every size and position because automatic
        /// scaling is off.
        /// </summary>
        private readonly float _scale;
        private readonly Func<DateTime> _clock;
        /// <summary>
        /// Set by the OK button or by the form closing; ShowFinal waits on it.
        /// </summary>
        private readonly ManualResetEventSlim _okClicked = new ManualResetEventSlim(false);
        private readonly DateTime _startedAt;
        private readonly Label _main;
        private readonly Label _hint;
        private readonly Label _activated;
        private readonly ProgressBar _progress;
        private readonly Label _elapsed;
        private readonly Button _skip;
        private readonly Button _ok;
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Becomes true when the work has ended or failed to start. Until then, OnFormClosing
        /// cancels ordinary close requests.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Once this is true, late ShowSlowInstall and ShowSkipButton calls no longer change the
        /// final screen.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Written by the worker or by the Shown handler, and read after Application.Run returns.
        /// </summary>
        private Exception _workError;

        public UpdaterWindow(UpdaterText text, Func<DateTime> clock = null)
        {
            _text = text;
            _clock = clock ?? (() => DateTime.UtcNow);
            // Elapsed time is measured from construction.
            _startedAt = _clock();

            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero))
            {
                // At 144 DPI the factor is 1.5, so the 440×170 client area becomes 660×255.
                _scale = probe.DpiX / 96f;
            }

            // Имя окна — фиксированная машинная метка.
            Name = "Updater.Window";
            Text = text.Title;
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without the control box, the title bar has no close button.
            ControlBox = false;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(S(440), S(170));

            // UseMnemonic is off on the labels, so an ampersand in a plan text is shown literally.
            _main = new Label
            {
                Name = "Updater.Text",
                Text = text.Waiting,
                Location = new Point(S(16), S(14)),
                Size = new Size(S(408), S(36)),
                AutoSize = false,
                UseMnemonic = false,
            };
            _hint = new Label
            {
                Name = "Updater.Hint",
                Text = text.Hint,
                Location = new Point(S(16), S(52)),
                Size = new Size(S(408), S(32)),
                AutoSize = false,
                UseMnemonic = false,
                Visible = false,
            };
            _activated = new Label
            {
                Name = "Updater.Activated",
                Text = text.Activated,
                Location = new Point(S(16), S(84)),
                Size = new Size(S(408), S(32)),
                AutoSize = false,
                UseMnemonic = false,
                Visible = false,
            };
            _progress = new ProgressBar
            {
                Name = "Updater.Progress",
                AccessibleName = text.Title,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Location = new Point(S(16), S(122)),
                Size = new Size(S(408), S(14)),
            };
            _elapsed = new Label
            {
                Name = "Updater.Elapsed",
                Text = text.Elapsed(TimeSpan.Zero),
                Location = new Point(S(16), S(142)),
                Size = new Size(S(170), S(20)),
                AutoSize = false,
                UseMnemonic = false,
            };
            // Skip and OK overlap in the bottom row. ApplyFinal hides Skip before showing OK, and
            // after that ShowSkipButton does nothing.
            _skip = new Button
            {
                Name = "Updater.Skip",
                Text = text.Skip,
                Location = new Point(S(194), S(138)),
                Size = new Size(S(230), S(26)),
                UseVisualStyleBackColor = true,
                Visible = false,
            };
            _skip.Click += delegate { OnSkipClicked(); };
            _ok = new Button
            {
                Name = "Updater.Ok",
                Text = text.Ok,
                Location = new Point(S(334), S(138)),
                Size = new Size(S(90), S(26)),
                UseVisualStyleBackColor = true,
                Visible = false,
            };
            _ok.Click += delegate
            {
                _okClicked.Set();
            };

            Controls.AddRange(new Control[] { _main, _hint, _activated, _progress, _elapsed, _skip, _ok });

            // This forms timer ticks on the UI thread once a second to update the elapsed label.
            _timer = new System.Windows.Forms.Timer { Interval = 1000 };
            _timer.Tick += delegate
            {
                RefreshElapsed();
            };

            ResumeLayout(false);
        }

        /// <summary>Пользователь нажал кнопку запуска без обновления.</summary>
        public event Action SkipRequested;

        /// <summary>
        /// Работа идёт в своём потоке, поэтому её синхронные блокировки не
        /// держат интерфейс; Application.Run остаётся в потоке, создавшем форму.
        /// </summary>
        public void Run(Action work)
        {
            // The worker starts only on Shown, so the window is on screen before any work that
            // might block.
            Shown += delegate
            {
                try
                {
                    _timer.Start();
                    var worker = new Thread(delegate () { RunWork(work); })
                    {
                        Name = "jalsaTix.Updater.Flow",
                        IsBackground = true,
                    };
                    worker.Start();
                }
                catch (Exception ex)
                {
                    // If the worker cannot be started, the error is kept and the form is allowed
                    // to close, so Run can rethrow it.
                    _workError = ex;
                    _allowClose = true;
                    Close();
                }
            };

            // Blocks until the form closes.
            Application.Run(this);

            if (_workError != null)
            {
                // Rethrows the stored exception on this thread with its original stack trace.
                ExceptionDispatchInfo.Capture(_workError).Throw();
            }
        }

        public void ShowWaiting()
        {
            OnUi(delegate
            {
                _main.Text = _text.Waiting;
                _hint.Visible = false;
            });
        }

        public void ShowInstalling()
        {
            OnUi(delegate
            {
                _main.Text = _text.Installing;
                _hint.Visible = true;
            });
        }

        public void ShowSlowInstall()
        {
            OnUi(delegate
            {
                if (_finished)
                {
                    return;
                }

                _main.Text = _text.Timeout;
                _hint.Visible = false;
            });
        }

        public void ShowSkipButton()
        {
            OnUi(delegate
            {
                if (!_finished)
                {
                    _skip.Visible = true;
                }
            });
        }

        public void HideSkip()
        {
            OnUi(delegate
            {
                _skip.Visible = false;
            });
        }

        public void ShowActivated()
        {
            // The update is posted without waiting, so the caller is not held up by the UI thread.
            // The window is restored from minimized and brought forward.
            OnUiAsync(delegate
            {
                _activated.Visible = true;
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }

                Activate();
            });
        }

        public void ShowFinal(UpdaterFinalKind kind)
        {
            OnUi(delegate
            {
                ApplyFinal(kind);
            });
            // Blocks the calling thread until OK is pressed or the form closes. On the UI thread
            // this would block the message loop that delivers the click, so it must be called from
            // the worker.
            _okClicked.Wait();
        }

        internal void ApplyFinal(UpdaterFinalKind kind)
        {
            _finished = true;
            // The timer stops, and the elapsed label is refreshed once so it shows the final
            // duration.
            _timer.Stop();
            RefreshElapsed();
            _hint.Visible = false;
            _activated.Visible = false;
            _progress.Visible = false;
            _skip.Visible = false;

            switch (kind)
            {
                case UpdaterFinalKind.RebootRequired:
                    _main.Text = _text.RebootRequired;
                    break;
                case UpdaterFinalKind.RelaunchFailed:
                    _main.Text = _text.RelaunchFailed;
                    break;
                case UpdaterFinalKind.LaunchFailed:
                    _main.Text = _text.LaunchFailed;
                    break;
                // Timeout and any other kind show the timeout text.
                default:
                    _main.Text = _text.Timeout;
                    break;
            }

            _ok.Visible = true;
            // AcceptButton lets Enter press OK.
            AcceptButton = _ok;
            _ok.Focus();
        }

        internal void RefreshElapsed()
        {
            _elapsed.Text = _text.Elapsed(_clock() - _startedAt);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Окно живёт до конца работы лаунчера. Закрыть его раньше можно
            // только при завершении сеанса Windows или из диспетчера задач.
            if (!_allowClose
                && e.CloseReason != CloseReason.WindowsShutDown
                && e.CloseReason != CloseReason.TaskManagerClosing)
            {
                e.Cancel = true;
            }

            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            // Closing the window also releases a worker waiting in ShowFinal.
            _okClicked.Set();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // _okClicked не освобождаем: поток работы может ещё ждать его.
            if (disposing)
            {
                _timer.Dispose();
            }

            base.Dispose(disposing);
        }

        private int S(int dip)
        {
            // Rounds to the nearest pixel; for example, S(16) at a factor of 1.25 is 20.
            return (int)Math.Round(dip * _scale);
        }

        private void RunWork(Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                // The exception is kept for Run to rethrow after the loop ends.
                _workError = ex;
            }
            finally
            {
                // Closing is allowed before it is requested, so OnFormClosing does not cancel it.
                _allowClose = true;
                try
                {
                    // The close is posted to the UI thread. If the window handle is already gone,
                    // the resulting exceptions are ignored.
                    BeginInvoke(new Action(Close));
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException)
                {
                }
            }
        }

        private void OnSkipClicked()
        {
            // Кнопка отключается после первого нажатия.
            _skip.Enabled = false;
            // The delegate is copied to a local, so an unsubscribe between the check and the call
            // cannot leave it null. The handler runs on the UI thread.
            Action request = SkipRequested;
            if (request != null)
            {
                request();
            }
        }

        /// <summary>Асинхронная отправка: вызывающий поток не ждёт интерфейс.</summary>
        private void OnUiAsync(Action action)
        {
            // After disposal, updates are dropped.
            if (IsDisposed)
            {
                return;
            }

            try
            {
                BeginInvoke(action);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException)
            {
            }
        }

        private void OnUi(Action action)
        {
            if (IsDisposed)
            {
                return;
            }

            // When already on the UI thread, the action runs inline rather than through Invoke.
            if (!InvokeRequired)
            {
                action();
                return;
            }

            try
            {
                // Invoke waits until the UI thread has run the action. Calls that race with the
                // window's destruction are dropped.
                Invoke(action);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException)
            {
            }
        }
    }
}
