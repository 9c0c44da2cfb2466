/*
 * Runs a recurring shine across a named overlay on a page. Start looks up a Border and a
 * LinearGradientBrush by name and caches them. It then starts a background loop that waits an
 * initial delay and runs AnimateAsync on the main thread, with a random pause between passes. Each
 * pass recolors the gradient, fades the overlay in, sweeps the gradient across it and fades it
 * out. Stop cancels the shared token source, awaits the loop and clears the cached elements.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace jalsaTix.Services
{
    /// <summary>
    /// Сервис для управления анимацией "блеска" кнопки "Получить карту" на странице DiscountCardsPage
    /// </summary>
    public class ShimmerAnimationService : IDisposable
    {
        /// <summary>
        /// Shared by the loop, AnimateAsync and Stop: cancelling it ends the pending delays and the
        /// sweep, and Stop sets it to null once its run has ended.
        /// </summary>
        private CancellationTokenSource? _cancellationToken;
        private bool _isRunning;
        private readonly Page _page;
        private readonly string _overlayName;
        private readonly string _gradientName;
        private readonly Func<bool> _hasSubscriptionFunc;

        /// <summary>
        /// Resolved once per Start; AnimateAsync copies them to locals, so a Stop that clears these
        /// fields does not disturb a pass already in progress.
        /// </summary>
        private Border? _cachedOverlay;
        private LinearGradientBrush? _cachedGradient;
        private Task? m_animation;

        public ShimmerAnimationService(Page page, string overlayName, string gradientName,
            Func<bool> hasSubscriptionFunc)
        {
            _page = page ?? throw new ArgumentNullException(nameof(page));
            _overlayName = overlayName ?? throw new ArgumentNullException(nameof(overlayName));
            _gradientName = gradientName ?? throw new ArgumentNullException(nameof(gradientName));
            _hasSubscriptionFunc = hasSubscriptionFunc ?? throw new ArgumentNullException(nameof(hasSubscriptionFunc));
        }

        /// <summary>
        /// Запускает анимацию блеска
        /// </summary>
        /// <param name="initialDelay">Задержка перед первым показом (мс)</param>
        /// <param name="minInterval">Минимальный интервал между показами (мс)</param>
        /// <param name="maxInterval">Максимальный интервал между показами (мс)</param>
        public void Start(int initialDelay = 1000, int minInterval = 7000, int maxInterval = 10000)
        {
            if (_isRunning)
                return;

            _cachedOverlay = _page.FindByName<Border>(_overlayName);
            _cachedGradient = _page.FindByName<LinearGradientBrush>(_gradientName);

            // If either element is missing, the service stays not running, so a later Start can
            // retry the lookup.
            if (_cachedOverlay == null || _cachedGradient == null)
                return;

            _isRunning = true;
            _cancellationToken = new CancellationTokenSource();

            m_animation = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(initialDelay, _cancellationToken.Token);

                    var random = new Random();

                    // An exception in one pass is swallowed here, so the loop keeps running.
                    while (!_cancellationToken.Token.IsCancellationRequested)
                    {
                        try
                        {
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                await AnimateAsync();
                            });
                        }
                        catch (Exception)
                        {
                        }

                        // Random.Next excludes the upper bound, so with the defaults the pause is
                        // 7000 to 9999 ms; cancellation throws here and leaves the loop through
                        // the outer catch.
                        await Task.Delay(random.Next(minInterval, maxInterval), _cancellationToken.Token);
                    }
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception)
                {
                }

            }, _cancellationToken.Token);
        }

        /// <summary>
        /// Останавливает анимацию блеска
        /// </summary>
        public async Task Stop()
        {
            if (!_isRunning)
                return;

            // Cleared before awaiting, so a Start made during the wait begins a new run with its
            // own token source.
            _isRunning = false;

            var cts = _cancellationToken;
            var animation = m_animation;

            try
            {
                cts?.Cancel();

                if (animation != null)
                {
                    try
                    {
                        await animation;
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                cts?.Dispose();
                // The fields are cleared only if no newer Start has replaced the token source, so
                // a new run keeps its cached elements.
                if (ReferenceEquals(_cancellationToken, cts))
                {
                    _cancellationToken = null;

                    _cachedOverlay = null;
                    _cachedGradient = null;
                }
            }
        }

        /// <summary>
        /// Основная логика анимации блеска
        /// </summary>
        private async Task AnimateAsync()
        {
            var overlay = _cachedOverlay;
            var gradient = _cachedGradient;

            if (overlay == null || gradient == null)
                return;

            try
            {
                // The second gradient stop takes one of two colors, chosen by the subscription
                // callback on each pass; a gradient with fewer than two stops keeps its colors.
                var lightColor = _hasSubscriptionFunc()
                    ? Color.FromArgb("#B0FF8C00")
                    : Color.FromArgb("#B0C0C0C0");

                if (gradient.GradientStops.Count >= 2)
                {
                    gradient.GradientStops[1].Color = lightColor;
                }

                // Collapsing both points hides the shine before the overlay fades in.
                gradient.StartPoint = new Point(0, 0);
                gradient.EndPoint = new Point(0, 0);

                // The pass is skipped while the overlay has no native view.
                if (overlay.Handler?.PlatformView == null)
                    return;

                await overlay.FadeTo(1, 600, Easing.CubicIn);
                const int steps = 30;

                // There are thirty-one steps about 33 ms apart, so the sweep takes roughly one
                // second after the 600 ms fade-in; cancellation is checked before each step.
                for (int i = 0; i <= steps; i++)
                {
                    if (_cancellationToken?.IsCancellationRequested ?? false)
                        break;

                    var progress = i / (double)steps;

                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        try
                        {
                            if (gradient != null)
                            {
                                // The band moves two units diagonally: at progress 0 it spans
                                // (-0.5,-0.5) to (0.5,0.5), at 0.5 it spans (0.5,0.5) to
                                // (1.5,1.5), and at 1 it spans (1.5,1.5) to (2.5,2.5).
                                var startX = -0.5 + progress * 2;
                                var startY = -0.5 + progress * 2;
                                var endX = 0.5 + progress * 2;
                                var endY = 0.5 + progress * 2;

                                gradient.StartPoint = new Point(startX, startY);
                                gradient.EndPoint = new Point(endX, endY);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });

                    await Task.Delay(33);
                }

                if (overlay.Handler?.PlatformView != null)
                {
                    await overlay.FadeTo(0, 400, Easing.CubicOut);
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            try
            {
                // Blocks for at most one second waiting for Stop, then returns whether or not the
                // loop has finished.
                Stop().Wait(TimeSpan.FromSeconds(1));
            }
            catch (Exception)
            {
            }
        }
    }
}
