/*
 * TOTP hash algorithms Sha1, Sha256 and Sha512, where Sha1 is 0 and the default.
 */
namespace jalsaTix.ItemDataLib.Totp
{
    public enum TotpAlgorithm
    {
        Sha1, Sha256, Sha512
    }
}
