/*
 * Device key contract over byte arrays: wrap, unwrap, two HMAC methods, and deletion of all keys.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public interface IDeviceKeyStore
    {
        byte[] WrapDeviceKey(byte[] plaintext);
        byte[] UnwrapDeviceKey(byte[] wrapped);
        byte[] ComputeHmac(byte[] data);
        byte[] TryComputeHmacWithExistingKey(byte[] data);
        void DeleteAllKeys();
    }
}
