using System.ComponentModel;
using System.Globalization;
using jalsaTix.ItemDataLib.Totp;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Layout;

namespace jalsaTix.ViewModels
{
    /// <summary>
    /// Source of bound truth for TOTP computing details display.
    /// Clock: single subscription; disposed on navigate-away (<see cref="Dispose"/> from page, not
    /// from platform handler <c>DisconnectHandler</c> — which fires on rotation/split and when app is hidden).
    /// Key / hash / labels: immutable from <see cref="TotpRowViewModel.Item"/>.
    /// </summary>
    public sealed class TotpDetailsViewModel : IDisposable
    {
        /// <summary>
        /// Owned by this view model; released in Dispose and set to null so a second Dispose does
        /// nothing.
        /// </summary>
        private IDisposable? _clockSubscription;

        public TotpDetailsViewModel(TotpRowViewModel row)
        {
            ArgumentNullException.ThrowIfNull(row);
            Row = row;

            // Subscribe before the first Update so no tick between the two is missed.
            _clockSubscription = TotpClock.Current.Subscribe(OnClockSecondChanged);

            // Immediate bind (do not wait for first clock tick).
            Row.Update(TotpClock.Current.CorrectedUtcNow);
        }

        public TotpRowViewModel Row { get; }

        public string AlgorithmText =>
            TotpParameterRules.DisplayName(Row.Parameters.Algorithm);

        public string DigitsText =>
            Row.Parameters.Digits.ToString(CultureInfo.CurrentCulture);

        public string PeriodText =>
            string.Format(CultureInfo.CurrentCulture,
                Resources.AppResource.TotpPeriodValue, Row.Parameters.Period);

        /// <summary>Same condition as row code pane (valid decode).</summary>
        public bool ShowCodeTools => Row.IsKeyValid;

        /// <summary>Delegates to <see cref="TotpCopyService"/> only.</summary>
        public Task CopyAsync() => TotpCopyService.CopyAsync(Row);

        /// <summary>
        /// Runs on every clock tick; the row itself decides whether a hidden row computes anything.
        /// </summary>
        private void OnClockSecondChanged(object? sender, DateTimeOffset now)
        {
            Row.Update(now);
        }

        public void Dispose()
        {
            _clockSubscription?.Dispose();
            _clockSubscription = null;
        }
    }
}
