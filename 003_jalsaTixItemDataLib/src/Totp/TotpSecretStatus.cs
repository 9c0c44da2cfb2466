/*
 * Secret status, either empty, valid or invalid, where Empty is the default.
 */
namespace jalsaTix.ItemDataLib.Totp
{
    public enum TotpSecretStatus
    {
        Empty, Valid, Invalid
    }
}
