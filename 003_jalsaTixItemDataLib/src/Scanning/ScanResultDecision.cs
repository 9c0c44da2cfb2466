using jalsaTix.ItemDataLib.Totp;

namespace jalsaTix.ItemDataLib.Scanning;

/// <summary>
/// Решение окна сканирования: какой из найденных кодов брать, и какой итог показать.
/// Чистая функция без доступа к платформенному движку чтения: принимает список найденных
/// результатов и возвращает решение. Платформенные окна только вызывают её.
/// </summary>
public static class ScanResultDecision
{
    /// <summary>
    /// Выбирает самый крупный по площади рамки результат. На экране может одновременно попасться
    /// штрихкод и QR; за целевой код для вставки берётся крупнейший. Пустой вход — null.
    /// </summary>
    public static DecodedCandidate? PickLargest(IReadOnlyList<DecodedCandidate> candidates)
    {
        // Null and an empty list are treated alike, so callers never need to check before passing
        // a list from the reader.
        if (candidates is null || candidates.Count == 0)
        {
            return null;
        }

        // Strict greater-than keeps the first candidate on equal areas, so ties resolve to the
        // earliest one in input order.
        var best = candidates[0];
        for (var i = 1; i < candidates.Count; i++)
        {
            if (candidates[i].Area > best.Area)
            {
                best = candidates[i];
            }
        }

        return best;
    }

    /// <summary>Итог сканирования номера карты по найденным в областях экрана кодам.</summary>
    public static CardScanOutcome ForCard(IReadOnlyList<DecodedCandidate> candidates)
    {
        var best = PickLargest(candidates);
        // The format name travels with the number so the card can be shown with the same symbology
        // it was read from.
        return best is null
            ? new CardScanOutcome(CardScanOutcomeKind.NotFound, null, null)
            : new CardScanOutcome(CardScanOutcomeKind.Number, best.Value.Text, best.Value.FormatName);
    }

    /// <summary>Итог сканирования секрета TOTP по найденным в областях экрана кодам.</summary>
    public static TotpScanOutcome ForTotp(IReadOnlyList<DecodedCandidate> candidates)
    {
        // Only the largest code is parsed; a smaller valid otpauth QR beside a larger barcode
        // yields NotTotp rather than being tried.
        var best = PickLargest(candidates);
        return best is null
            ? new TotpScanOutcome(TotpScanOutcomeKind.NotFound, null, null)
            : ForTotpText(best.Value.Text);
    }

    /// <summary>
    /// Итог разбора содержимого QR-кода от экрана произвольного TOTP-сервиса. Результат
    /// <see cref="OtpAuthParseResult"/> сводится к <see cref="TotpScanOutcome"/>, чтобы
    /// сканирования штрихкода карт (<see cref="CardScanOutcome"/>) и сканирования секрета TOTP
    /// разошлись на разные типы итога, а не делили один. Для миграционной ссылки
    /// <c>otpauth-migration://</c> в итог передаётся исходная строка.
    /// </summary>
    public static TotpScanOutcome ForTotpText(string text)
    {
        // Every parse kind must be mapped below; a new kind added to the parser falls into the
        // throwing default arm.
        var parsed = OtpAuthUri.Parse(text);
        return parsed.Kind switch
        {
            OtpAuthParseKind.TotpAccount => new TotpScanOutcome(TotpScanOutcomeKind.Account, parsed.Account, null),
            OtpAuthParseKind.Migration => new TotpScanOutcome(TotpScanOutcomeKind.Migration, null, parsed.RawValue),
            OtpAuthParseKind.Hotp => new TotpScanOutcome(TotpScanOutcomeKind.Hotp, null, null),
            OtpAuthParseKind.UnsupportedAlgorithm => new TotpScanOutcome(TotpScanOutcomeKind.UnsupportedAlgorithm, null, parsed.RawValue),
            OtpAuthParseKind.UnsupportedDigits => new TotpScanOutcome(TotpScanOutcomeKind.UnsupportedDigits, null, parsed.RawValue),
            OtpAuthParseKind.MissingSecret or OtpAuthParseKind.InvalidSecret
                or OtpAuthParseKind.InvalidPeriod => new TotpScanOutcome(TotpScanOutcomeKind.InvalidData, null, null),
            OtpAuthParseKind.NotOtpAuth => new TotpScanOutcome(TotpScanOutcomeKind.NotTotp, null, null),
            _ => throw new ArgumentOutOfRangeException(nameof(text), text, "Неизвестный вид разбора ссылки otpauth."),
        };
    }
}
