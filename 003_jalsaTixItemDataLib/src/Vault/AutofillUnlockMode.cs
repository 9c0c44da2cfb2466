/*
 * Autofill unlock modes: read normally, unlocked silently, or authentication required.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum AutofillUnlockMode
    {
        ReadNormally, UnlockedSilently, RequiresAuthentication
    }
}
