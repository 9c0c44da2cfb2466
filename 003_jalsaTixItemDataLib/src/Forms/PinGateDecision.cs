/*
 * Chooses which gate protects a secret and the order of steps before it is shown or exported.
 */
namespace jalsaTix.ItemDataLib.Forms;

public static class PinGateDecision
{
    public static PinGateRequirement Resolve(bool pinConfigured, bool pinLockedOut)
    {
        // A lockout demands the master password even when a PIN is configured.
        if (pinLockedOut)
            return PinGateRequirement.MasterPassword;
        return !pinConfigured ? PinGateRequirement.None : PinGateRequirement.Pin;
    }

    /// <summary>
    /// Export adds a confirmation step before the gate.
    /// </summary>
    public static IReadOnlyList<SecretAccessStep> StepsFor(bool isExport) =>
        isExport
            ? new[]
            {
                SecretAccessStep.Confirm,
                SecretAccessStep.Gate,
            }
            : new[]
            {
                SecretAccessStep.Gate,
            };
}
