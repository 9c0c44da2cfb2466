/*
 * Vault creation results, either Created or one of three other results.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum CreateVaultResult
    {
        Created, AlreadyExists, WriteFailed, InsufficientMemory
    }
}
