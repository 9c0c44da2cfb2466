/*
 * Password unlock results, where Success is 0 and four other members follow.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum PasswordUnlockResult
    {
        Success, WrongPasswordOrModified, HeaderInvalid, InsufficientMemory, Failed
    }
}
