/*
 * Declares OTP and related settings. Each OTP enum starts with Unspecified as its default zero
 * value, while PasswordStrength starts at Weak.
 */
namespace jalsaTix.Services;

public enum OtpType
{
    Unspecified,
    Hotp,
    Totp
}

public enum OtpDigits
{
    Unspecified,
    Six,
    Eight
}

public enum OtpAlgorithm
{
    Unspecified,
    Sha1,
    Sha256,
    Sha512,
    Md5
}

public enum PasswordStrength
{
    Weak,
    Medium,
    Strong
}

public enum DataOperationKind
{
    Sync,
    Restore,
    Import,
    Export,
    VaultMigration,
}
