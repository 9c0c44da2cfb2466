namespace jalsaTix.ItemDataLib.Vault
{
    /// <summary>One answer of <see cref="PinEntry"/>; <see cref="Pin"/> is set only for Completed and Created.</summary>
    public sealed record PinEntryEvent(PinEntryEventKind Kind, string? Pin = null);

    /// <summary>
    /// Ввод PIN с цифровой клавиатуры. Unlock: четыре цифры дают Completed. Create: первые четыре
    /// цифры запоминаются и просят повтор, повтор даёт Created при совпадении и Mismatch иначе.
    /// Набранный PIN ждёт <see cref="Reset"/>: до него цифры и стирание игнорируются.
    /// </summary>
    public sealed class PinEntry
    {
        public const int PinLength = 4;

        private readonly PinEntryMode _mode;
        private readonly char[] _digits = new char[PinLength];
        private string? _firstPin;
        private PinEntryPhase _phase = PinEntryPhase.Enter;

        public PinEntry(PinEntryMode mode) => _mode = mode;

        /// <summary>Digits typed in the current phase (the dots shown).</summary>
        public int Length { get; private set; }

        public PinEntryEvent PressDigit(int digit)
        {
            if (digit < 0 || digit > 9 || Length == PinLength)
                return new PinEntryEvent(PinEntryEventKind.Ignored);

            _digits[Length++] = (char)('0' + digit);
            if (Length < PinLength)
                return new PinEntryEvent(PinEntryEventKind.DigitAdded);

            string pin = new string(_digits);
            if (_mode == PinEntryMode.Unlock)
                return new PinEntryEvent(PinEntryEventKind.Completed, pin);

            if (_phase == PinEntryPhase.Enter)
            {
                // The first PIN is kept for the comparison and the dots start again for the repeat.
                _firstPin = pin;
                _phase = PinEntryPhase.Repeat;
                ClearDigits();
                return new PinEntryEvent(PinEntryEventKind.RepeatRequested);
            }

            return string.Equals(pin, _firstPin, StringComparison.Ordinal)
                ? new PinEntryEvent(PinEntryEventKind.Created, pin)
                : new PinEntryEvent(PinEntryEventKind.Mismatch);
        }

        /// <summary>Removes the last digit; nothing to remove, or a finished PIN, is ignored.</summary>
        public PinEntryEvent Erase()
        {
            if (Length == 0 || Length == PinLength)
                return new PinEntryEvent(PinEntryEventKind.Ignored);

            _digits[--Length] = '\0';
            return new PinEntryEvent(PinEntryEventKind.DigitRemoved);
        }

        /// <summary>Forgets the typed digits and the first PIN; creation starts again from the first entry.</summary>
        public void Reset()
        {
            ClearDigits();
            _firstPin = null;
            _phase = PinEntryPhase.Enter;
        }

        private void ClearDigits()
        {
            Array.Clear(_digits);
            Length = 0;
        }
    }
}
