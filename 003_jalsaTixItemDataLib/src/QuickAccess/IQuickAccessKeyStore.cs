/*
 * Key store contract with a support flag, wrapping and unwrapping of byte arrays, and key
 * deletion.
 */
namespace jalsaTix.ItemDataLib.QuickAccess
{
    public interface IQuickAccessKeyStore
    {
        bool IsSupported { get; }
        byte[] Wrap(byte[] plaintext);
        byte[] Unwrap(byte[] wrapped);
        void DeleteKey();
    }
}
