/*
 * Builds ordered lists of action descriptors for item rows, context menus and side panels of each
 * item kind. Each entry pairs an action code with a resource key, optional shortcut text, an
 * enabled flag and a destructive flag. Every method is pure and returns a new list on each call.
 * Methods keyed by ItemKind throw for unknown kinds. Methods taking a flag mostly keep the entry
 * but disable it, so the menu keeps its shape.
 */
namespace jalsaTix.ItemDataLib.Layout;

// Код действия и ключ подписи — устойчивое имя отдельно от локализованного текста.
public readonly record struct ItemActionDescriptor(
    ItemAction Action,
    string ResourceKey,
    string? Accelerator,
    bool IsEnabled,
    bool IsDestructive);

// Единственный источник того, какие действия есть у каждого вида записи.
public static class ItemActionSetDecision
{
    /// <summary>
    /// Row buttons carry no shortcut text. Category goes through the non-standard path here, so its
    /// edit and delete are always present. DiscountCard gets an empty list, and unknown kinds
    /// throw.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ResolveRowButtons(ItemKind kind)
    {
        return kind switch
        {
            ItemKind.Category => ResolveCategoryRowButtons(isStandard: false),
            ItemKind.Password =>
            [
                Enabled(ItemAction.CopyPassword, "MenuCopyPassword"),
                Enabled(ItemAction.Edit, "MenuEditItem"),
                Destructive(ItemAction.Delete, "MenuDelete")
            ],
            ItemKind.CreditCard =>
            [
                Enabled(ItemAction.CopyCardNumber, "MenuCopyCardNumber"),
                Enabled(ItemAction.Edit, "MenuEditItem"),
                Destructive(ItemAction.Delete, "MenuDelete")
            ],
            ItemKind.Document =>
            [
                Enabled(ItemAction.Edit, "MenuEditItem"),
                Destructive(ItemAction.Delete, "MenuDelete")
            ],
            ItemKind.DiscountCard => [],
            ItemKind.TotpAccount =>
            [
                Enabled(ItemAction.CopyTotp, "MenuCopyTotp")
            ],
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Неизвестный тип элемента.")
        };
    }

    /// <summary>
    /// Menus add Open and shortcut text to the row actions. DiscountCard and TotpAccount reuse
    /// their own menus, with the TOTP key assumed valid.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ResolveMenu(ItemKind kind)
    {
        return kind switch
        {
            ItemKind.Category => ResolveCategoryMenu(isStandard: false),
            ItemKind.Password =>
            [
                Enabled(ItemAction.Open, "MenuOpen"),
                Enabled(ItemAction.CopyLogin, "MenuCopyLogin", "Ctrl+B"),
                Enabled(ItemAction.CopyPassword, "MenuCopyPassword", "Ctrl+Shift+C"),
                Enabled(ItemAction.CopyUrl, "MenuCopyUrl", "Ctrl+Shift+U"),
                Enabled(ItemAction.Edit, "MenuEditItem", "F2"),
                Enabled(ItemAction.Move, "MenuMoveItem"),
                Destructive(ItemAction.Delete, "MenuDelete", "Delete")
            ],
            ItemKind.CreditCard =>
            [
                Enabled(ItemAction.Open, "MenuOpen"),
                Enabled(ItemAction.CopyCardNumber, "MenuCopyCardNumber"),
                Enabled(ItemAction.CopyCardHolder, "MenuCopyCardHolder"),
                Enabled(ItemAction.Edit, "MenuEditItem", "F2"),
                Enabled(ItemAction.Move, "MenuMoveItem"),
                Destructive(ItemAction.Delete, "MenuDelete", "Delete")
            ],
            ItemKind.Document =>
            [
                Enabled(ItemAction.Open, "MenuOpen"),
                Enabled(ItemAction.Edit, "MenuEditItem", "F2"),
                Destructive(ItemAction.Delete, "MenuDelete", "Delete")
            ],
            ItemKind.DiscountCard => ResolveCardMenu(),
            ItemKind.TotpAccount => ResolveTotpMenu(isKeyValid: true),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Неизвестный тип элемента.")
        };
    }

    /// <summary>
    /// Always returns the same nine entries, enabling the login, password and URL copies only for
    /// Password and the card copies for every other kind. Example: CreditCard → CopyLogin disabled,
    /// CopyCardNumber enabled.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ResolveSharedMenu(ItemKind actualKind)
    {
        var isPassword = actualKind == ItemKind.Password;

        return
        [
            Enabled(ItemAction.Open, "MenuOpen"),
            new ItemActionDescriptor(
                ItemAction.CopyLogin,
                "MenuCopyLogin",
                "Ctrl+B",
                isPassword,
                IsDestructive: false),
            new ItemActionDescriptor(
                ItemAction.CopyPassword,
                "MenuCopyPassword",
                "Ctrl+Shift+C",
                isPassword,
                IsDestructive: false),
            new ItemActionDescriptor(
                ItemAction.CopyUrl,
                "MenuCopyUrl",
                "Ctrl+Shift+U",
                isPassword,
                IsDestructive: false),
            new ItemActionDescriptor(
                ItemAction.CopyCardNumber,
                "MenuCopyCardNumber",
                Accelerator: null,
                !isPassword,
                IsDestructive: false),
            new ItemActionDescriptor(
                ItemAction.CopyCardHolder,
                "MenuCopyCardHolder",
                Accelerator: null,
                !isPassword,
                IsDestructive: false),
            Enabled(ItemAction.Edit, "MenuEditItem", "F2"),
            Enabled(ItemAction.Move, "MenuMoveItem"),
            Destructive(ItemAction.Delete, "MenuDelete", "Delete")
        ];
    }

    /// <summary>
    /// Standard categories get no row buttons at all, whereas their menu keeps Edit and Delete as
    /// disabled entries.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ResolveCategoryRowButtons(bool isStandard)
    {
        if (isStandard)
        {
            return [];
        }

        return
        [
            Enabled(ItemAction.Edit, "MenuEditItem"),
            Destructive(ItemAction.Delete, "MenuDelete")
        ];
    }

    /// <summary>
    /// Edit and Delete stay listed for standard categories but are disabled, and neither has
    /// shortcut text.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ResolveCategoryMenu(bool isStandard)
    {
        var canManage = !isStandard;

        return
        [
            Enabled(ItemAction.Open, "MenuOpen"),
            new ItemActionDescriptor(
                ItemAction.Edit,
                "MenuEditItem",
                Accelerator: null,
                canManage,
                IsDestructive: false),
            new ItemActionDescriptor(
                ItemAction.Delete,
                "MenuDelete",
                Accelerator: null,
                canManage,
                IsDestructive: true)
        ];
    }

    /// <summary>
    /// ShowBarcode is labelled with a card-specific resource key instead of a Menu* key.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ResolveCardMenu()
    {
        return
        [
            Enabled(ItemAction.Open, "MenuOpen"),
            Enabled(ItemAction.ShowBarcode, "CardShowToCashier"),
            Enabled(ItemAction.Edit, "MenuEditItem", "F2"),
            Destructive(ItemAction.Delete, "MenuDelete", "Delete")
        ];
    }

    /// <summary>
    /// The card panel offers only Delete.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ResolveCardPanelMenu()
    {
        return
        [
            Destructive(ItemAction.Delete, "MenuDelete", "Delete")
        ];
    }

    /// <summary>
    /// An invalid key disables CopyTotp but keeps it listed; Details and Delete stay enabled.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ResolveTotpMenu(bool isKeyValid)
    {
        return
        [
            new ItemActionDescriptor(
                ItemAction.CopyTotp,
                "MenuCopyTotp",
                "Ctrl+Shift+T",
                isKeyValid,
                IsDestructive: false),
            Enabled(ItemAction.Details, "TotpDetails"),
            Destructive(ItemAction.Delete, "MenuDelete", "Delete")
        ];
    }

    /// <summary>
    /// ExportQr follows key validity and has no shortcut; Delete is always enabled.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ResolveTotpPanelMenu(bool isKeyValid)
    {
        return
        [
            new ItemActionDescriptor(ItemAction.ExportQr, "TotpExportQr", null, isKeyValid, IsDestructive: false),
            Destructive(ItemAction.Delete, "MenuDelete", "Delete")
        ];
    }

    /// <summary>
    /// The compact TOTP menu lists only Details and Delete.
    /// </summary>
    public static IReadOnlyList<ItemActionDescriptor> ResolveTotpCompactMenu(bool isKeyValid)
    {
        return
        [
            Enabled(ItemAction.Details, "TotpDetails"),
            Destructive(ItemAction.Delete, "MenuDelete", "Delete")
        ];
    }

    /// <summary>
    /// Shortcut for an enabled, non-destructive entry; the accelerator defaults to none.
    /// </summary>
    private static ItemActionDescriptor Enabled(
        ItemAction action,
        string resourceKey,
        string? accelerator = null)
    {
        return new ItemActionDescriptor(
            action,
            resourceKey,
            accelerator,
            IsEnabled: true,
            IsDestructive: false);
    }

    /// <summary>
    /// Same as Enabled but flags the entry as destructive; it is still enabled.
    /// </summary>
    private static ItemActionDescriptor Destructive(
        ItemAction action,
        string resourceKey,
        string? accelerator = null)
    {
        return new ItemActionDescriptor(
            action,
            resourceKey,
            accelerator,
            IsEnabled: true,
            IsDestructive: true);
    }
}
