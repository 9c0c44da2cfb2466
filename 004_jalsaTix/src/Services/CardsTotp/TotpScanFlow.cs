using System;
using System.Globalization;
using jalsaTix.Resources;
using jalsaTix.ItemDataLib.Scanning;
using jalsaTix.ItemDataLib.Totp;
using jalsaTix.Services.TotpAddImport;
using Microsoft.Maui.Controls;

namespace jalsaTix.Services.CardsTotp;

/// <summary>
/// Шаг флоу сканирования TOTP: добавить аккаунт, импортировать перенос,
/// показать сообщение или промолчать.
/// </summary>
public readonly record struct TotpScanStep(
    TotpScanStepKind Kind,
    TotpAccountData? Account,
    string? MigrationUri,
    string? Message)
{
    /// <summary>Пользователь отменил источник — ничего не показываем.</summary>
    public static TotpScanStep Silent { get; } = new(TotpScanStepKind.Silent, null, null, null);
}

/// <summary>
/// Разбор результата распознавания QR (<see cref="CodeSourceResult"/>)
/// и дальнейшие шаги флоу «TOTP → добавить по QR».
/// Решение принимает <see cref="ScanResultDecision"/> из ItemDataLib.
/// </summary>
public static class TotpScanFlow
{
    /// <summary>
    /// Переводит результат распознавания (камера, файл или буфер обмена)
    /// в шаг флоу добавления TOTP.
    /// </summary>
    public static TotpScanStep Interpret(CodeSourceResult result, bool fromClipboard)
    {
        // Source failures are mapped before decoding. Cancelled stays silent, and clipboard input
        // gets its own text for every failure.
        switch (result.Status)
        {
            case CodeSourceStatus.Cancelled:
                return TotpScanStep.Silent;
            case CodeSourceStatus.NotFound:
            case CodeSourceStatus.Unsupported:
                return Message(fromClipboard ? AppResource.TotpNoLinkInClipboard : AppResource.ScanNotFound);
            case CodeSourceStatus.Unreadable:
                return Message(fromClipboard ? AppResource.TotpNoLinkInClipboard : AppResource.WindowsDropFileUnsupported);
        }

        // Ready text takes priority over the list of candidates.
        var decision = result.Text is not null
            ? ScanResultDecision.ForTotpText(result.Text)
            : ScanResultDecision.ForTotp(result.Candidates);

        return decision.Kind switch
        {
            TotpScanOutcomeKind.Account => new TotpScanStep(TotpScanStepKind.Account, decision.Account, null, null),
            TotpScanOutcomeKind.Migration => new TotpScanStep(TotpScanStepKind.Migration, null, decision.RawValue, null),
            TotpScanOutcomeKind.NotTotp => Message(result.Text is not null && fromClipboard
                ? AppResource.TotpNoLinkInClipboard
                : AppResource.TotpQrNotTotp),
            TotpScanOutcomeKind.Hotp => Message(AppResource.TotpHotpNotSupported),
            TotpScanOutcomeKind.UnsupportedAlgorithm => Message(string.Format(CultureInfo.CurrentCulture, AppResource.TotpAlgorithmNotSupported, decision.RawValue)),
            TotpScanOutcomeKind.UnsupportedDigits => Message(string.Format(CultureInfo.CurrentCulture, AppResource.TotpDigitsNotSupported, decision.RawValue)),
            _ => Message(AppResource.ScanNotFound),
        };
    }

    /// <summary>
    /// Разбирает ссылку переноса Google Authenticator и запускает импорт.
    /// Возвращает текст ошибки или null, если импорт запущен.
    /// </summary>
    public static string? StartMigrationImport(Page host, string migrationUri)
    {
        ArgumentNullException.ThrowIfNull(host);

        if (!GoogleAuthenticatorMigrationService.IsMigrationUri(migrationUri))
        {
            return AppResource.TotpQrNotTotp;
        }

        var parsed = GoogleAuthenticatorMigrationService.ParseMigrationUri(migrationUri);
        // A successful parse with zero entries is also treated as an error. A parser message is
        // preferred, with the generic "no account" text as a fallback.
        if (!parsed.Success || parsed.Entries.Count == 0)
        {
            return !string.IsNullOrEmpty(parsed.ErrorMessage) ? parsed.ErrorMessage : AppResource.ImportNoAccount;
        }

        TotpAddImportService.StartImportFlow(host, parsed.Entries);
        return null;
    }

    private static TotpScanStep Message(string message) => new(TotpScanStepKind.Message, null, null, message);
}
