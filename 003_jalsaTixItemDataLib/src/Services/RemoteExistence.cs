/*
 * Remote existence check result: not found, exists, or error.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum RemoteExistence
    {
        NotFound, Exists, Error
    }
}
