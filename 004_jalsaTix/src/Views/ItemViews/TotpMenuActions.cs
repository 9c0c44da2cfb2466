using jalsaTix.ItemDataLib.Layout;

namespace jalsaTix.Views.ItemViews;

/// <summary>
/// View-side helper for TOTP context menus. Keeps row/panel/compact pages consistent
/// with <see cref="ItemActionSetDecision.ResolveTotpMenu"/> and avoids duplicate branching.
/// </summary>
public static class TotpMenuActions
{
    /// <summary>
    /// Row menus use the base TOTP decision; panel and compact call their own resolvers, so a
    /// change to one view's actions does not carry over to the others.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ForRow(bool isKeyValid) =>
        ItemActionSetDecision.ResolveTotpMenu(isKeyValid);

    /// <summary>
    /// isKeyValid picks between the valid-secret and invalid-secret action sets.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ForPanel(bool isKeyValid) =>
        ItemActionSetDecision.ResolveTotpPanelMenu(isKeyValid);

    public static IReadOnlyList<ItemActionDescriptor> ForCompact(bool isKeyValid) =>
        ItemActionSetDecision.ResolveTotpCompactMenu(isKeyValid);
}
