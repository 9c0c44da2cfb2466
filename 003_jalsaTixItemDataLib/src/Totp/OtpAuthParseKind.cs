/*
 * Nine otpauth parse kinds, where TotpAccount is 0 and therefore the default.
 */
namespace jalsaTix.ItemDataLib.Totp
{
    public enum OtpAuthParseKind
    {
        TotpAccount, Migration, Hotp, NotOtpAuth, MissingSecret,
        InvalidSecret, UnsupportedAlgorithm, UnsupportedDigits, InvalidPeriod
    }
}
