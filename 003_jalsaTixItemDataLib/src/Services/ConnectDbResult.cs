/*
 * Database connect results, where Success is 0 and three other members follow.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum ConnectDbResult
    {
        Success,
        NotInitialized,
        OpenFailed,
        Locked
    }
}
