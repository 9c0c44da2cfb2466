/*
 * Restore outcomes, where Completed is 0 and five other members name why a restore stopped.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum WebDavRestoreResultKind
    {
        Completed,
        LocalVaultAlreadyExists,
        WrongPassword,
        Failed,
        RemoteHeaderInvalid,
        InsufficientMemory
    }
}
