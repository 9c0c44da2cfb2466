using jalsaTix.ItemDataLib.Totp;

namespace jalsaTix.ViewModels
{
    /// <summary>
    /// Clock side of <see cref="TotpRowViewModel"/>: the tick that moves the countdown and the
    /// timed reveal.
    /// </summary>
    public sealed partial class TotpRowViewModel
    {
        /// <summary>Dots standing for the hidden code, grouped like the code itself.</summary>
        public string HiddenCodeText => TotpCodeFormatter.Group(new string('•', _parameters.Digits));

        /// <summary>
        /// Moves the row to <paramref name="now"/>. A new time step drops the cached codes and ends a
        /// timed reveal whose window has passed; the code is computed on the first update and
        /// afterwards only while the row is revealed. Invalid-key rows have nothing to update.
        /// </summary>
        public void Update(DateTimeOffset now)
        {
            if (!IsKeyValid)
                return;

            TotpMoment moment = TotpTimeline.At(now, _parameters.Period);
            bool isFirst = _counter == long.MinValue;
            if (moment.Counter != _counter)
            {
                _counter = moment.Counter;
                _nextCode = null;
                _code = string.Empty;
                if (_isRevealed && _counter > _revealUntilCounter)
                    IsRevealed = false;
                // A hidden row keeps no code of an old step.
                if (!isFirst && !_isRevealed)
                    CodeText = string.Empty;
                OnPropertyChanged(nameof(NextCodeText));
            }

            if (_code.Length == 0 && (isFirst || _isRevealed))
            {
                _code = Compute(_counter);
                CodeText = TotpCodeFormatter.Group(_code);
            }

            SecondsLeft = moment.SecondsLeft;
            Fraction = moment.SecondsLeft / (double)_parameters.Period;
            IsWarning = moment.SecondsLeft <= TotpCopyDecision.NextCodeThresholdSeconds;
            RefreshAutomationName();
        }

        /// <summary>
        /// Shows the code until the end of the step whose code a copy at <paramref name="now"/>
        /// would take, so a reveal near the end of a step also covers the next code.
        /// </summary>
        public void Reveal(DateTimeOffset now)
        {
            if (!IsKeyValid)
                return;

            _revealUntilCounter = TotpCopyDecision.Resolve(
                TotpTimeline.At(now, _parameters.Period)).Counter;
            IsRevealed = true;
            Update(now);
        }
    }
}
