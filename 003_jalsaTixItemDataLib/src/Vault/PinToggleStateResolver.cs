namespace jalsaTix.ItemDataLib.Vault
{
    /// <summary>Состояние переключателя PIN в настройках.</summary>
    public static class PinToggleStateResolver
    {
        /// <summary>
        /// In an initialized vault the PIN is on only while its wrap exists and the setting is on: a
        /// lockout or a lost device key removes the wrap, and the switch must then show off. A legacy
        /// database keeps the PIN in its settings, so there the setting alone decides.
        /// </summary>
        public static bool ResolveIsPinEnabled(bool vaultInitialized, bool hasPinValue, bool isEnabledSetting) =>
            vaultInitialized ? hasPinValue && isEnabledSetting : isEnabledSetting;
    }
}
