/*
 * Contract returning the available free bytes for a given path as a long.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public interface IFreeSpaceProvider
    {
        long GetAvailableFreeBytes(string path);
    }
}
