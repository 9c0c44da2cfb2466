/*
 * Which platforms a setting applies to: both, Android only, Windows only, or development only.
 */
namespace jalsaTix.ItemDataLib.Layout
{
    public enum SettingsPlatformScope
    {
        Both, AndroidOnly, WindowsOnly, DevelopmentOnly
    }
}
