/*
 * Eight TOTP scan outcomes, from Account at 0 to NotFound at 7.
 */
namespace jalsaTix.ItemDataLib.Scanning
{
    public enum TotpScanOutcomeKind
    {
        Account, Migration, NotTotp, Hotp, UnsupportedAlgorithm, UnsupportedDigits, InvalidData,
        NotFound
    }
}
