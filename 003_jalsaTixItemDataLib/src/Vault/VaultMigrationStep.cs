/*
 * Vault migration steps numbered explicitly from ReadV1Data at 1 to DeleteV1Files at 7, so no
 * member has the value 0.
 */
namespace jalsaTix.ItemDataLib.Vault
{
    public enum VaultMigrationStep
    {
        ReadV1Data = 1,
        CreateHeader = 2,
        CopyAndRekeyFiles = 3,
        VerifyCopies = 4,
        RenameToFinal = 5,
        CreateWraps = 6,
        DeleteV1Files = 7
    }
}
