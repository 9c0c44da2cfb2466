/*
 * Package architectures, X64 with value 0 and Arm64 with value 1.
 */
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace jalsaTix.ItemDataLib.Updates
{
    public enum PackageArchitecture
    {
        X64, Arm64
    }
}
