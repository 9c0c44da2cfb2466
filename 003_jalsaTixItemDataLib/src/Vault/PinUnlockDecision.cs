namespace jalsaTix.ItemDataLib.Vault
{
    /// <summary>
    /// What the lock screen does with a PIN check; <see cref="AttemptsLeft"/> is known only for a
    /// wrong PIN on a vault that counts attempts.
    /// </summary>
    public sealed record PinUnlockOutcome(PinUnlockOutcomeKind Kind, int? AttemptsLeft = null);

    /// <summary>Переводит результат проверки PIN (старой базы или vault) в исход для экрана блокировки.</summary>
    public static class PinUnlockDecision
    {
        /// <summary>A legacy database only says right or wrong; it counts no attempts.</summary>
        public static PinUnlockOutcome FromLegacy(bool pinMatches) =>
            new(pinMatches ? PinUnlockOutcomeKind.Unlocked : PinUnlockOutcomeKind.WrongPin);

        /// <param name="failedAttempts">The vault's failure count read after the attempt.</param>
        public static PinUnlockOutcome FromVault(PinUnlockResult result, int failedAttempts) => result switch
        {
            PinUnlockResult.Success => new(PinUnlockOutcomeKind.Unlocked),
            PinUnlockResult.WrongPin => new(PinUnlockOutcomeKind.WrongPin, VaultKeyService.ComputeAttemptsLeft(failedAttempts)),
            PinUnlockResult.PinLockedOut => new(PinUnlockOutcomeKind.LockedOut),
            PinUnlockResult.DeviceKeyUnavailable => new(PinUnlockOutcomeKind.DeviceKeyUnavailable),
            // No PIN wrap (never set, or removed): only the master password opens the vault.
            _ => new(PinUnlockOutcomeKind.MasterPasswordRequired),
        };
    }
}
