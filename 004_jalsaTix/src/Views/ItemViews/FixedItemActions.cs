using System.Collections.Generic;
using System.Linq;
using jalsaTix.ItemDataLib.Layout;

namespace jalsaTix.Views.ItemViews {

    /// <summary>
    /// Single source of truth for the fixed-item action set. Resolved at app
    /// start from ItemDataLib. The UI only walks the returned descriptors;
    /// behaviour is wired through ItemActionInvokedEventArgs.
    /// </summary>
    public static class FixedItemActions {
        /// <summary>
        /// Each list is resolved once when the class is first touched and is then shared by every
        /// screen for the rest of the run.
        /// </summary>
        public static IReadOnlyList<ItemActionDescriptor> CategoryRowButtons { get; } =
            ItemActionSetDecision.ResolveRowButtons(ItemKind.Category);

        public static IReadOnlyList<ItemActionDescriptor> CategoryMenu { get; } =
            ItemActionSetDecision.ResolveMenu(ItemKind.Category);

        public static IReadOnlyList<ItemActionDescriptor> DocumentRowButtons { get; } =
            ItemActionSetDecision.ResolveRowButtons(ItemKind.Document);

        /// <summary>
        /// The tile shows only the Details entry taken from the document row buttons, so it never
        /// offers an action the row lacks. If Details is absent from that set, the tile is empty.
        /// </summary>
        public static IReadOnlyList<ItemActionDescriptor> DocumentTileButtons { get; } =
            DocumentRowButtons.Where(a => a.Action == ItemAction.Details).ToArray();

        public static IReadOnlyList<ItemActionDescriptor> DocumentMenu { get; } =
            ItemActionSetDecision.ResolveMenu(ItemKind.Document);

        public static IReadOnlyList<ItemActionDescriptor> DiscountCardRowButtons { get; } =
            ItemActionSetDecision.ResolveRowButtons(ItemKind.DiscountCard);

        public static IReadOnlyList<ItemActionDescriptor> DiscountCardMenu { get; } =
            ItemActionSetDecision.ResolveMenu(ItemKind.DiscountCard);

        // Card-panel kebab.
        public static IReadOnlyList<ItemActionDescriptor> DiscountCardPanelMenu { get; } =
            ItemActionSetDecision.ResolveCardPanelMenu();
    }

    /// <summary>
    /// Carries the action that was invoked on an action control.
    /// </summary>
    public sealed class ItemActionInvokedEventArgs : System.EventArgs {
        /// <summary>
        /// The action is fixed at construction, so a handler cannot change it before later handlers
        /// see it.
        /// </summary>
        public ItemActionInvokedEventArgs(ItemAction action) {
            Action = action;
        }
        public ItemAction Action { get; }
    }
}
