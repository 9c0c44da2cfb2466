/*
 * Runs a timed snowfall and a pulsing mist over an AbsoluteLayout. Start makes the layer visible
 * and launches three unawaited loops: a mist pulse on its own token source, a 15-second auto-stop,
 * and a spawner that adds a falling Label every 300 ms while fewer than 30 exist. Each Label
 * animates itself, then removes itself from _snowflakes and the layout. StopGracefully ends
 * spawning and fades both layers out, and the running flags reset only after the remaining flakes
 * finish. StopImmediately cancels everything and clears the flakes at once.
 */
using Microsoft.Maui.Layouts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace jalsaTix.Services
{
    /// <summary>
    /// Сервис новогодних анимаций: непрерывный снегопад + пульсирующая дымка.
    /// </summary>
    public class SnowflakeAnimationService : IDisposable
    {
        private readonly AbsoluteLayout _container;
        private readonly BoxView? _mistOverlay;

        private CancellationTokenSource? _cts;
        /// <summary>
        /// Kept apart from _cts, so spawning can end first while the mist keeps pulsing until
        /// FadeMistOutAsync cancels it.
        /// </summary>
        private CancellationTokenSource? _mistCts;
        private bool _isRunning;
        private bool _isStopping;
        /// <summary>
        /// Each Start increments it; a spawner compares the value it captured, so an old loop
        /// cannot reset the flags of a run started after StopImmediately.
        /// </summary>
        private int _runId;

        private static readonly string[] SnowflakeSymbols = { "❄", "❅", "❆", "✻", "✼", "❋" };
        /// <summary>
        /// Any Start sets it, and this class never clears it.
        /// </summary>
        private static bool s_isAllreadyStarted = false;
        public static bool IsAllreadyStarted => s_isAllreadyStarted;

        private readonly List<Label> _snowflakes = new();
        private readonly Random _random = new();
        private const int MaxSnowflakes = 30;
        private const int SpawnIntervalMs = 300;
        private const double MistBaseOpacity = 0.6;
        private const int SnowfallDurationMs = 15000;
        private const int SnowLayerFadeOutMs = 900;  

        public SnowflakeAnimationService(AbsoluteLayout container, BoxView? mistOverlay = null)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
            _mistOverlay = mistOverlay;
        }

        public void Start()
        {
            // After a graceful stop, _isRunning stays true until the last flakes finish or 15
            // seconds pass, so Start is ignored during that time.
            if (_isRunning) return;
            s_isAllreadyStarted = true;
            _isRunning = true;
            _isStopping = false;
            _runId++;
            _cts = new CancellationTokenSource();
            _mistCts = new CancellationTokenSource();

            MainThread.BeginInvokeOnMainThread(() => _container.Opacity = 1);
            _ = AnimateMistAsync(_mistCts.Token);
            _ = AutoStopAsync(_cts.Token);
            _ = SpawnSnowflakesAsync(_cts.Token);
        }

        private async Task AutoStopAsync(CancellationToken ct)
        {
            try
            {
                await Task.Delay(SnowfallDurationMs, ct);
                StopGracefully();
            }
            catch (TaskCanceledException) { }
        }

        public void StopGracefully()
        {
            if (!_isRunning || _isStopping) return;
            _isStopping = true;
            _cts?.Cancel();
            _ = FadeSnowLayerOutAsync();
            _ = FadeMistOutAsync();
        }

        private Task FadeSnowLayerOutAsync()
        {
            return MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    await _container.FadeTo(0, SnowLayerFadeOutMs, Easing.CubicOut);
                }
                catch (Exception) { }
            });
        }

        public void StopImmediately()
        {
            // Setting _isRunning to false lets Start run again at once; clearing _snowflakes makes
            // each flake's loop exit at its next step.
            _cts?.Cancel();
            _mistCts?.Cancel();
            _isRunning = false;
            _isStopping = false;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                foreach (var flake in _snowflakes.ToList())
                    _container.Children.Remove(flake);
                _snowflakes.Clear();
                _container.Opacity = 0;
                if (_mistOverlay != null) _mistOverlay.Opacity = 0;
            });
        }

        /// <summary>
        /// False while a graceful stop is fading out, even though _isRunning is still true.
        /// </summary>
        public bool IsRunning => _isRunning && !_isStopping;

        //=== МЕТОДЫ ДЫМКИ ===

        private async Task AnimateMistAsync(CancellationToken ct)
        {
            if (_mistOverlay == null) return;
            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await _mistOverlay.FadeTo(MistBaseOpacity, 1500, Easing.CubicIn);
                });

                // Pulses between 0.75 and 0.5 opacity, 6.5 seconds per cycle; cancellation is seen
                // only between fades, so the current fade finishes.
                while (!ct.IsCancellationRequested)
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _mistOverlay.FadeTo(0.75, 3000, Easing.SinInOut);
                    });

                    if (ct.IsCancellationRequested) break;

                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _mistOverlay.FadeTo(0.5, 3500, Easing.SinInOut);
                    });
                }
            }
            catch (TaskCanceledException) { }
        }

        private async Task FadeMistOutAsync()
        {
            _mistCts?.Cancel();
            if (_mistOverlay == null) return;
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await _mistOverlay.FadeTo(0, 2000, Easing.CubicOut);
            });
        }

        // === СНЕГОПАД ===

        private async Task SpawnSnowflakesAsync(CancellationToken ct)
        {
            var runId = _runId;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    if (_snowflakes.Count < MaxSnowflakes)
                    {
                        await MainThread.InvokeOnMainThreadAsync(() => CreateSnowflake());
                    }
                    await Task.Delay(SpawnIntervalMs, ct);
                }
            }
            catch (TaskCanceledException) { }
            finally
            {
                // Runs after cancellation, so the flags stay set until the falling flakes have
                // left.
                await WaitForAllSnowflakesToFinishAsync();
                if (runId == _runId)
                {
                    _isRunning = false;
                    _isStopping = false;
                }
            }
        }

        private async Task WaitForAllSnowflakesToFinishAsync()
        {
            var timeout = DateTime.UtcNow.AddSeconds(15);
            // Polls every 200 ms and gives up after 15 seconds, longer than the longest fall of
            // just under 8 seconds.
            while (_snowflakes.Count > 0 && DateTime.UtcNow < timeout)
            {
                await Task.Delay(200);
            }
        }
        private void CreateSnowflake()
        {
            // A layout that has not been measured yet gets no flake on this tick.
            if (_container.Width <= 0 || _container.Height <= 0) return;
            var symbol = SnowflakeSymbols[_random.Next(SnowflakeSymbols.Length)];
            var size = _random.Next(14, 28);
            var startX = _random.NextDouble() * _container.Width;
            // Each flake gets a fall time of 4000 to 7999 ms and a sway of 20 to 49 units.
            var duration = _random.Next(4000, 8000);
            var swayAmplitude = _random.Next(20, 50);
            var snowflake = new Label
            {
                Text = symbol,
                FontSize = size,
                TextColor = Colors.White,
                Opacity = 1.0,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Shadow = new Shadow
                {
                    Brush = new SolidColorBrush(Colors.LightBlue),
                    Offset = new Point(0, 0),
                    Radius = 5,
                    Opacity = 0.8f
                }
            };

            // Absolute units: a 30 by 30 box that starts 30 units above the top edge.
            AbsoluteLayout.SetLayoutBounds(snowflake, new Rect(startX, -30, 30, 30));
            AbsoluteLayout.SetLayoutFlags(snowflake, AbsoluteLayoutFlags.None);
            _container.Children.Add(snowflake);
            _snowflakes.Add(snowflake);
            // Not awaited; the flake moves on its own and removes itself at the end.
            AnimateSnowflakeAsync(snowflake, startX, swayAmplitude, duration);
        }

        private async Task AnimateSnowflakeAsync(Label snowflake, double startX, int swayAmplitude, int duration)
        {
            try
            {
                var containerHeight = _container.Height;
                var containerWidth = _container.Width;
                // Falls back to 800 when the height is unknown, so the flake still has a distance
                // to fall.
                if (containerHeight <= 0) containerHeight = 800;

                var steps = 480;
                // Integer division: a 6000 ms fall gives 12 ms per step, and each step also waits
                // for the main-thread call.
                var stepDuration = duration / steps;

                for (int i = 0; i <= steps; i++)
                {
                    // A flake that StopImmediately took out of _snowflakes stops at this check.
                    if (!_snowflakes.Contains(snowflake)) break;
                    var progress = i / (double)steps;
                    // y runs from -30 to the height plus 30, so each flake starts and ends outside
                    // the layout. The sine gives two full sideways swings, and the opacity of 1
                    // minus progress squared is scaled by 0.9, giving 0.675 halfway down.
                    var y = -30 + (containerHeight + 60) * progress;
                    var sway = Math.Sin(progress * Math.PI * 4) * swayAmplitude;
                    var x = startX + sway;
                    x = Math.Clamp(x, 0, containerWidth - 30);
                    var opacity = 1.0 - progress * progress;

                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (_snowflakes.Contains(snowflake))
                        {
                            AbsoluteLayout.SetLayoutBounds(snowflake, new Rect(x, y, 30, 30));
                            snowflake.Opacity = Math.Max(0, opacity * 0.9);
                        }
                    });
                    await Task.Delay(stepDuration);
                }
            }
            catch (Exception) { }
            finally
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // The Contains check keeps a flake that StopImmediately already cleared from
                    // being removed twice.
                    if (_snowflakes.Contains(snowflake))
                    {
                        _snowflakes.Remove(snowflake);
                        _container.Children.Remove(snowflake);
                    }
                });
            }
        }

        public void Dispose()
        {
            StopImmediately();
            _cts?.Dispose();
            _mistCts?.Dispose();
        }
    }
}
