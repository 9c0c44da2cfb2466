/*
 * The two scan platforms, Android and Windows.
 */
namespace jalsaTix.ItemDataLib.Scanning
{
    public enum ScanPlatform
    {
        Android, Windows
    }
}
