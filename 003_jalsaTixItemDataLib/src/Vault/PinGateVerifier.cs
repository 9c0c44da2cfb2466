using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Forms;

namespace jalsaTix.ItemDataLib.Vault
{
    /// <summary>Outcome of one PIN check at a gate, with the attempts still left.</summary>
    public sealed record PinGateVerifyResult(PinGateVerifyOutcome Outcome, int AttemptsLeft);

    /// <summary>
    /// Checks the PIN before a protected action in an already unlocked vault. The check goes
    /// through the PIN wrap, so wrong entries count towards the same five-attempt lockout as the
    /// lock screen.
    /// </summary>
    public sealed class PinGateVerifier
    {
        private readonly VaultKeyService _keys;
        private readonly UnlockContext _context;
        private readonly bool _ownsContext;

        /// <param name="unlockContext">
        /// Receives the DEK on success; null checks against a throwaway context, so the session
        /// key is left as it is.
        /// </param>
        public PinGateVerifier(string vaultDirectory, IDeviceKeyStore deviceKeyStore, UnlockContext? unlockContext)
        {
            _ownsContext = unlockContext == null;
            _context = unlockContext ?? new UnlockContext();
            _keys = new VaultKeyService(vaultDirectory, deviceKeyStore, _context);
        }

        public PinGateRequirement ResolveRequirement() =>
            PinGateDecision.Resolve(_keys.IsPinConfigured(), _keys.IsPinLockedOut());

        public Task<PinGateVerifyResult> VerifyAsync(string pin) => Task.Run(() =>
        {
            var result = _keys.UnlockWithPin(pin);
            if (_ownsContext)
                _context.Clear();

            return result switch
            {
                PinUnlockResult.Success => new PinGateVerifyResult(PinGateVerifyOutcome.Passed, VaultKeyService.MaxPinAttempts),
                PinUnlockResult.WrongPin => new PinGateVerifyResult(PinGateVerifyOutcome.WrongPin,
                    VaultKeyService.ComputeAttemptsLeft(_keys.GetPinFailedAttempts())),
                // Lockout, a missing PIN file or a lost device key: the PIN can no longer open
                // the vault, only the master password can.
                _ => new PinGateVerifyResult(PinGateVerifyOutcome.LockedOut, 0)
            };
        });
    }
}
