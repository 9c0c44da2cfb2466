/*
 * Observer with one callback that receives an UnlockContext when a conversion completes.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public interface IVaultConversionObserver
    {
        void OnConversionCompleted(UnlockContext unlockedContext);
    }
}
