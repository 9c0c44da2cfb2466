/*
 * Sync outcomes, where Completed is 0 and the other eight cover locking, remote password prompts,
 * replace confirmation, headers and failures.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum WebDavSyncResultKind
    {
        Completed,
        Locked,
        RemotePasswordRequired,
        WrongRemotePassword,
        ReplaceRemoteConfirmationRequired,
        Failed,
        RemoteHeaderInvalid,
        LocalHeaderInvalid,
        InsufficientMemory
    }
}
