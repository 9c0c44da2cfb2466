/*
 * Five scan sources: screen, image, camera, link and drop.
 */
namespace jalsaTix.ItemDataLib.Scanning
{
    public enum ScanMethod
    {
        Screen, Image, Camera, Link, Drop
    }
}
