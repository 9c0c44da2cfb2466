/*
 * Install kinds: Msi, development build, or not installed.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum InstallKind
    {
        Msi, DevelopmentBuild, NotInstalled
    }
}
