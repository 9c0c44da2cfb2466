using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>
/// Отпечаток облика карточек скидок в порядке Id. Чистая функция без доступа к диску: сравнение
/// с записанным в зеркале <c>SourceFingerprint</c> говорит, нужна ли пересборка зеркала.
/// Версия формата в префиксе меняет отпечаток при любом изменении формата
/// — последующий запуск пересоберёт зеркало.
/// </summary>
public static class DiscountCardFingerprint
{
    /// <summary>Префикс формата отпечатка — версия формата в строке. Меняя зафиксированный ниже формат, меняют и значение.</summary>
    public const string Prefix = "iazk-dcq-fp-v1\n";

    /// <summary>
    /// Отпечаток облика карточек скидок по парам (<c>Guid</c>, <c>DateModifyTicks</c>) в порядке Id:
    /// после префикса для каждой карточки пишется строка <c>"{Guid}\t{DateModifyTicks}\n"</c>
    /// (число — в инвариантной культуре), от UTF-8 байтов всей строки берётся SHA256.
    /// </summary>
    /// <param name="cardsInIdOrder">Пары идентификатора и времени изменения карточек скидок в порядке Id.</param>
    /// <returns>64-символьная строчная шестнадцатеричная запись SHA256 отпечатка.</returns>
    public static string Compute(IEnumerable<(string Guid, long DateModifyTicks)> cardsInIdOrder)
    {
        ArgumentNullException.ThrowIfNull(cardsInIdOrder);

        // The prefix is part of the hashed text, so changing it alone changes every fingerprint
        // and forces a rebuild.
        var sb = new StringBuilder(Prefix);
        // Order matters: the same cards in another order give another hash, so callers must pass
        // Id order on both the database path and the mirror path.
        foreach (var (guid, dateModifyTicks) in cardsInIdOrder)
        {
            sb.Append(guid);
            sb.Append('\t');
            // Invariant culture keeps the digits identical under any user locale; otherwise the
            // same data could hash differently.
            sb.Append(dateModifyTicks.ToString(CultureInfo.InvariantCulture));
            sb.Append('\n');
        }

        var utf8 = Encoding.UTF8.GetBytes(sb.ToString());
        // Lower-case hex is compared by string equality against the stored SourceFingerprint, so
        // the case must stay stable.
        return Convert.ToHexStringLower(SHA256.HashData(utf8));
    }
}
