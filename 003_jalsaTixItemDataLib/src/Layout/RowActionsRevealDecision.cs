namespace jalsaTix.ItemDataLib.Layout;

public static class RowActionsRevealDecision
{
    public static bool Resolve(
        bool isPointerOver,
        bool isKeyboardFocused,
        bool isItemSelected)
    {
        // Ширина панели действий задана всегда; показывается только содержимое.
        return isPointerOver || isKeyboardFocused || isItemSelected;
    }
}
