namespace jalsaTix.ItemDataLib.Autofill;

/// <summary>
/// Состояние автозаполнения в одном браузере для текущего пользователя.
/// </summary>
/// <remarks>
/// Состояние читается через ContentProvider самого браузера; чтение может не
/// удаться или вернуть неожиданное значение.
/// </remarks>
public enum BrowserAutofillState
{
    /// <summary>
    /// Распознать ответ провайдера не удалось.
    /// </summary>
    Unknown,

    /// <summary>
    /// <c>0</c>: автозаполнение в этом браузере выключено.
    /// </summary>
    Disabled,

    /// <summary>
    /// <c>1</c>: автозаполнение в этом браузере включено.
    /// </summary>
    Enabled
}

/// <summary>
/// Состояние одного Chromium-браузера: его пакет и разобранный ответ провайдера.
/// </summary>
public sealed record BrowserAutofillStatus(string PackageName, BrowserAutofillState State);

/// <summary>
/// Сводное решение по автозаполнению: статус, браузеры с выключенным
/// автозаполнением и браузеры, состояние которых проверить не удалось.
/// </summary>
public sealed record AutofillSetupResult(
    AutofillSetupStatus Status,
    IReadOnlyList<string> DisabledBrowsers,
    IReadOnlyList<string> UnverifiedBrowsers);

/// <summary>
/// Решение по состоянию автозаполнения: доступен ли сервис, выбран ли он и как
/// настроены браузеры Chrome и Edge.
/// </summary>
public static class AutofillSetupDecision
{
    /// <summary>
    /// Путь ContentProvider'а, через который Chromium-браузер отдаёт состояние
    /// автозаполнения.
    /// </summary>
    public const string ProviderPath = "autofill_third_party_mode";

    /// <summary>
    /// Имя колонки в выдаче <see cref="ProviderPath"/> со значением состояния ("0"/"1").
    /// </summary>
    public const string ProviderColumn = "autofill_third_party_state";

    public static readonly IReadOnlyList<string> ChromePackages = new[]
    {
        "com.android.chrome",
        "com.chrome.beta",
        "com.chrome.dev",
        "com.chrome.canary"
    };

    public static readonly IReadOnlyList<string> EdgePackages = new[]
    {
        "com.microsoft.emmx",
        "com.microsoft.emmx.beta",
        "com.microsoft.emmx.dev",
        "com.microsoft.emmx.canary"
    };

    /// <summary>
    /// Chrome packages first, then Edge, in the listed order.
    /// </summary>
    public static IReadOnlyList<string> AllBrowserPackages { get; } =
        ChromePackages.Concat(EdgePackages).ToArray();

    /// <summary>
    /// Строит имя authority внешнего провайдера по имени его пакета.
    /// </summary>
    public static string GetProviderAuthority(string packageName)
    {
        // For example "com.android.chrome" gives
        // "com.android.chrome.AutofillThirdPartyModeContentProvider".
        return packageName + ".AutofillThirdPartyModeContentProvider";
    }

    /// <summary>
    /// Разбирает значение колонки <see cref="ProviderColumn"/> в состояние автозаполнения.
    /// 0 - выключено, 1 - включено, любое другое значение или его отсутствие -
    /// <see cref="BrowserAutofillState.Unknown"/>.
    /// </summary>
    public static BrowserAutofillState ParseProviderValue(int? value) => value switch
    {
        0 => BrowserAutofillState.Disabled,
        1 => BrowserAutofillState.Enabled,
        _ => BrowserAutofillState.Unknown
    };

    /// <summary>
    /// Сводное решение по браузерам, которые удалось опросить.
    /// </summary>
    /// <remarks>
    /// Браузеры Edge с нераспознанным ответом попадают в список непроверенных.
    /// </remarks>
    /// <param name="isAvailable">Сервис автозаполнения вообще доступен на этом устройстве.</param>
    /// <param name="isServiceSelected">jalsaTix выбран сервисом автозаполнения.</param>
    /// <param name="browsers">Состояния браузеров; записи без имени пакета пропускаются.</param>
    public static AutofillSetupResult Determine(
        bool isAvailable,
        bool isServiceSelected,
        IEnumerable<BrowserAutofillStatus> browsers)
    {
        ArgumentNullException.ThrowIfNull(browsers);

        var noDisabled = Array.Empty<string>();

        // Availability is checked before selection, so an unavailable service reports NotAvailable
        // even when it is selected.
        if (!isAvailable)
        {
            return new AutofillSetupResult(AutofillSetupStatus.NotAvailable, noDisabled, noDisabled);
        }

        if (!isServiceSelected)
        {
            return new AutofillSetupResult(AutofillSetupStatus.ServiceNotSelected, noDisabled, noDisabled);
        }

        // Записи без пакета не учитываются.
        var known = browsers
            .Where(b => b is not null && !string.IsNullOrEmpty(b.PackageName))
            .ToList();

        // A browser is a duplicate only by exact ordinal match of its package name; differing case
        // counts as a second browser.
        var disabled = known
            .Where(b => b.State == BrowserAutofillState.Disabled)
            .Select(b => b.PackageName)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Only Edge packages with an unknown state are listed as unverified; an unknown Chrome
        // state is not reported here.
        var unverified = known
            .Where(b => b.State == BrowserAutofillState.Unknown)
            .Where(b => EdgePackages.Contains(b.PackageName))
            .Select(b => b.PackageName)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // One disabled browser outweighs any number of enabled ones.
        if (disabled.Length > 0)
        {
            return new AutofillSetupResult(AutofillSetupStatus.BrowserNotConfigured, disabled, unverified);
        }

        // With nothing disabled, a single enabled browser gives AllEnabled even when others are
        // unknown.
        if (known.Any(b => b.State == BrowserAutofillState.Enabled))
        {
            return new AutofillSetupResult(AutofillSetupStatus.AllEnabled, noDisabled, unverified);
        }

        // Reached when the list is empty or every browser is unknown.
        return new AutofillSetupResult(AutofillSetupStatus.BrowserStateUnknown, noDisabled, unverified);
    }

    /// <summary>
    /// Пакет браузера, к настройкам которого стоит вести пользователя, или
    /// <see langword="null"/>, если такой браузер не один.
    /// </summary>
    public static string? GetTargetPackage(AutofillSetupResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // With exactly one disabled browser it is the target, whatever the unverified list holds.
        if (result.DisabledBrowsers.Count == 1)
        {
            return result.DisabledBrowsers[0];
        }

        // Выключенных нет, а непроверенный ровно один - ведём к нему.
        if (result.DisabledBrowsers.Count == 0 && result.UnverifiedBrowsers.Count == 1)
        {
            return result.UnverifiedBrowsers[0];
        }

        return null;
    }
}
