namespace jalsaTix.ItemDataLib.Vault
{
    /// <summary>
    /// Maps a hardware key (Windows virtual-key code) to a PIN pad command: the digit keys of the
    /// main row and of the number pad, and Backspace for erase.
    /// </summary>
    public static class PinKeyboardInput
    {
        private const int Back = 8;
        private const int Number0 = 48;
        private const int NumberPad0 = 96;

        /// <summary>
        /// A key pressed with Ctrl, Alt, Shift or Win is not PIN input (Shift+1 is "!", Ctrl+V is
        /// paste).
        /// </summary>
        public static bool TryMap(int virtualKey, bool hasModifiers, out PinKeyCommand command, out int digit)
        {
            command = PinKeyCommand.Digit;
            digit = 0;
            if (hasModifiers)
                return false;

            if (virtualKey >= Number0 && virtualKey <= Number0 + 9)
            {
                digit = virtualKey - Number0;
                return true;
            }

            if (virtualKey >= NumberPad0 && virtualKey <= NumberPad0 + 9)
            {
                digit = virtualKey - NumberPad0;
                return true;
            }

            if (virtualKey == Back)
            {
                command = PinKeyCommand.Erase;
                return true;
            }

            return false;
        }
    }
}
