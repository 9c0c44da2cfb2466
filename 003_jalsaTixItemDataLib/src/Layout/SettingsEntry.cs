/*
 * Describes the settings screen as data: each SettingsEntry ties a named UI element to a group, a
 * 1-based position inside that group and the platforms where it exists. SettingsGroupCatalog turns
 * a group into its title resource key and its screen number, and All holds the fixed table of
 * entries. Screen order comes from the enum's declaration order, so the enum, Order and the table
 * have to stay in step.
 */
namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Группа настроек. Порядок значений = порядок разделов на экране. Разделы считаются
/// блоками одинаковой высоты (заголовок + строки), чтобы две колонки можно было выровнять
/// без измерения разметки.
/// </summary>
public enum SettingsGroup
{
    /// <summary>
    /// Order adds one to the underlying value. Account is 0, so Order(Account) = 1; Developer is 7,
    /// so Order(Developer) = 8. Inserting or moving a member renumbers every group after it.
    /// </summary>
    Account,
    Security,
    Sync,
    Data,
    Appearance,
    Privacy,
    Integrations,
    /// <summary>
    /// Its only entry in the table, DeveloperSection, is also the only entry with DevelopmentOnly
    /// scope.
    /// </summary>
    Developer
}

/// <summary>Где настройка существует.</summary>
public enum SettingsPlatformScope
{
    Both,
    AndroidOnly,
    WindowsOnly,
    DevelopmentOnly
}

/// <summary>
/// OrderInGroup restarts at 1 in each group, so it ranks entries only within their group. The rank
/// between groups comes from SettingsGroupCatalog.Order.
/// </summary>
public readonly record struct SettingsEntry(
    string ElementName,
    SettingsGroup Group,
    int OrderInGroup,
    SettingsPlatformScope Scope);

/// <summary>
/// ResourceKey throws ArgumentOutOfRangeException for any value outside the eight named members,
/// while Order accepts any value unchecked. The Privacy key does not follow the SettingsGroup
/// prefix the other keys use, so keys cannot be built from member names. All is built once at type
/// initialization and is listed by group, then by OrderInGroup. Nothing sorts or validates it, so a
/// new entry must be placed and numbered by hand.
/// </summary>
public static class SettingsGroupCatalog
{
    /// <summary>Ключ локализованного заголовка группы (ресурс, не литерал).</summary>
    public static string ResourceKey(SettingsGroup group) => group switch
    {
        SettingsGroup.Account => "SettingsGroupAccount",
        SettingsGroup.Security => "SettingsGroupSecurity",
        SettingsGroup.Sync => "SettingsGroupSync",
        SettingsGroup.Data => "SettingsGroupData",
        SettingsGroup.Appearance => "SettingsGroupAppearance",
        SettingsGroup.Privacy => "SettingsPrivacySectionTitle",
        SettingsGroup.Integrations => "SettingsGroupIntegrations",
        SettingsGroup.Developer => "SettingsGroupDeveloper",
        _ => throw new ArgumentOutOfRangeException(nameof(group), group, null)
    };

    /// <summary>
    /// Номер, под которым группа появляется на экране. Порядок значений enum'а и есть
    /// порядок разделов — выше по списку идёт раньше.
    /// </summary>
    public static int Order(SettingsGroup group) => (int)group + 1;

    /// <summary>Все элементы настроек, привязанные к группам.</summary>
    public static IReadOnlyList<SettingsEntry> All { get; } = new SettingsEntry[]
    {
        // Аккаунт
        new("SettingsAuthStackLayout", SettingsGroup.Account, 1, SettingsPlatformScope.Both),
        new("ButtonLoginMethods", SettingsGroup.Account, 2, SettingsPlatformScope.Both),
        new("SubscriptionStackLayout", SettingsGroup.Account, 3, SettingsPlatformScope.Both),
        new("UserPortalStackLayout", SettingsGroup.Account, 4, SettingsPlatformScope.Both),

        // Безопасность
        new("PinEnableRow", SettingsGroup.Security, 1, SettingsPlatformScope.Both),
        new("PinChangeRow", SettingsGroup.Security, 2, SettingsPlatformScope.Both),
        new("BiometricSection", SettingsGroup.Security, 3, SettingsPlatformScope.AndroidOnly),
        new("TimeClearClipboardRow", SettingsGroup.Security, 4, SettingsPlatformScope.Both),
        new("PasswordTimeValidRow", SettingsGroup.Security, 5, SettingsPlatformScope.Both),
        new("WindowsAutoLockRow", SettingsGroup.Security, 6, SettingsPlatformScope.WindowsOnly),
        new("ButtonWindowsLockNowRow", SettingsGroup.Security, 7, SettingsPlatformScope.WindowsOnly),

        // Синхронизация
        new("WebDavHostNameRow", SettingsGroup.Sync, 1, SettingsPlatformScope.Both),
        new("WebDavUserNameRow", SettingsGroup.Sync, 2, SettingsPlatformScope.Both),
        new("WebDavPasswordRow", SettingsGroup.Sync, 3, SettingsPlatformScope.Both),
        new("AutoSyncRow", SettingsGroup.Sync, 4, SettingsPlatformScope.Both),
        new("SyncActionRow", SettingsGroup.Sync, 5, SettingsPlatformScope.Both),

        // Данные
        new("ButtonImportChrome", SettingsGroup.Data, 1, SettingsPlatformScope.Both),
        new("ButtonExportData", SettingsGroup.Data, 2, SettingsPlatformScope.Both),
        new("ButtonImportData", SettingsGroup.Data, 3, SettingsPlatformScope.Both),

        // Внешний вид
        new("NewYearMoodSection", SettingsGroup.Appearance, 1, SettingsPlatformScope.Both),
        new("WindowsThemeRow", SettingsGroup.Appearance, 2, SettingsPlatformScope.WindowsOnly),

        // Конфиденциальность
        new("SettingsAnalyticsConsentSection", SettingsGroup.Privacy, 1, SettingsPlatformScope.AndroidOnly),
        new("PrivacyLinksSection", SettingsGroup.Privacy, 2, SettingsPlatformScope.Both),

        // Интеграции
        new("AutofillToggleSection", SettingsGroup.Integrations, 1, SettingsPlatformScope.AndroidOnly),
        new("AutofillSetupStateRow", SettingsGroup.Integrations, 2, SettingsPlatformScope.AndroidOnly),
        new("DiscountQuickAccessSection", SettingsGroup.Integrations, 3, SettingsPlatformScope.AndroidOnly),
        new("ButtonWindowsAboutRow", SettingsGroup.Integrations, 4, SettingsPlatformScope.WindowsOnly),
        new("WindowsUpdateRow", SettingsGroup.Integrations, 5, SettingsPlatformScope.WindowsOnly),

        // Разработчик
        new("DeveloperSection", SettingsGroup.Developer, 1, SettingsPlatformScope.DevelopmentOnly),
    };
}
