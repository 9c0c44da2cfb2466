using System.Reflection;
using System.Text;

namespace jalsaTix.ItemDataLib.Security;

/// <summary>
/// Проверяет, является ли пароль слишком распространённым (по встроенному
/// словарю). Учитывается также набор в русской раскладке вместо латинской.
/// </summary>
public sealed class CommonPasswordChecker
{
    /// <summary>Встроенный словарь, загружаемый один раз.</summary>
    static readonly Lazy<CommonPasswordChecker> LazyDefault = new(LoadFromEmbeddedResource);

    /// <summary>Таблица соответствия русской раскладки латинской.</summary>
    static readonly Dictionary<char, char> RussianToLatinMap = BuildRussianToLatinMap();

    /// <summary>Общая точка доступа: встроенный словарь загружается один раз.</summary>
    public static CommonPasswordChecker Default => LazyDefault.Value;

    /// <summary>
    /// Минимальная длина основы (в кодепоинтах), остающейся после отбрасывания
    /// хвоста, чтобы она сравнивалась со словарём.
    /// </summary>
    public const int MinBaseLength = 4;

    readonly HashSet<string> _entries;

    /// <summary>
    /// Число записей в словаре.
    /// </summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Создаёт проверку по заданному набору записей. Записи нормализуются так же,
    /// как проверяемый пароль: NFKC и нижний регистр.
    /// </summary>
    public CommonPasswordChecker(IEnumerable<string> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Ordinal comparison works because both the entries and the input go through the same
        // Normalize.
        _entries = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (string.IsNullOrEmpty(entry))
                continue;
            _entries.Add(Normalize(entry));
        }
    }

    /// <summary>
    /// Проверяет пароль: считается распространённым, если он сам или его остаток
    /// после отбрасывания хвоста (см. <see cref="StripTail"/>) есть в словаре —
    /// как есть или после перевода из русской раскладки в латинскую.
    /// </summary>
    public bool IsCommon(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        var normalized = Normalize(password);
        var mapped = MapRussianLayoutToLatin(normalized);

        if (MatchesKey(normalized))
            return true;

        // The layout mapping is tried only when something was replaced, so no dictionary lookup is
        // repeated.
        if (mapped != normalized && MatchesKey(mapped))
            return true;

        return false;
    }

    bool MatchesKey(string key)
    {
        if (_entries.Contains(key))
            return true;

        // Example: "dragon123!" is stripped to "dragon". It is checked only when at least 4 code
        // points remain, so "abc1" leaves "abc" and that is not checked.
        var stripped = StripTail(key);
        if (stripped != key &&
            stripped.EnumerateRunes().Count() >= MinBaseLength &&
            _entries.Contains(stripped))
            return true;

        return false;
    }

    /// <summary>Нормализация для сравнения: NFKC и нижний регистр.</summary>
    public static string Normalize(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        string normalized;
        try
        {
            // NFKC folds compatibility forms, so a full-width "ｐａｓｓ" becomes "pass".
            normalized = value.Normalize(NormalizationForm.FormKC);
        }
        catch (ArgumentException)
        {
            // Некорректную Юникод-строку нормализовать нельзя — берём как есть.
            normalized = value;
        }
        // The invariant culture gives the same lower case in every locale.
        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Загружает встроенный словарь в фоновом потоке заранее.
    /// </summary>
    public static Task WarmUpAsync()
    {
        return Task.Run(() => Default.Count);
    }

    /// <summary>
    /// Отбрасывает в хвосте цифры и знаки !#$*-.?@_.
    /// </summary>
    internal static string StripTail(string normalized)
    {
        var length = normalized.Length;
        // Only one trailing run is removed; digits inside the string stay. A string made only of
        // tail characters becomes empty.
        while (length > 0 && IsTailChar(normalized[length - 1]))
            length--;
        return normalized[..length];
    }

    static bool IsTailChar(char c) =>
        (c >= '0' && c <= '9') || c is '!' or '#' or '$' or '*' or '-' or '.' or '?' or '@' or '_';

    /// <summary>
    /// Заменяет символы русской раскладки на латинские с тех же клавиш.
    /// Если замен не было, возвращает исходную строку.
    /// </summary>
    internal static string MapRussianLayoutToLatin(string normalized)
    {
        ArgumentNullException.ThrowIfNull(normalized);
        var builder = new StringBuilder(normalized.Length);
        var changed = false;
        foreach (var c in normalized)
        {
            if (RussianToLatinMap.TryGetValue(c, out var latin))
            {
                builder.Append(latin);
                changed = true;
            }
            else
            {
                builder.Append(c);
            }
        }
        // The original instance is returned when nothing was replaced, which makes the reference
        // comparison in IsCommon cheap.
        return changed ? builder.ToString() : normalized;
    }

    static Dictionary<char, char> BuildRussianToLatinMap()
    {
        var map = new Dictionary<char, char>();
        // Rows follow the ЙЦУКЕН keyboard, and each pair of strings must have equal length.
        // Example: "зфыыцщкв" maps to "password".
        AddRow(map, "йцукенгшщзхъ", "qwertyuiop[]");
        AddRow(map, "фывапролджэ", "asdfghjkl;'");
        AddRow(map, "ячсмитьбюё", "zxcvbnm,.`");
        return map;
    }

    static void AddRow(Dictionary<char, char> map, string cyrillic, string latin)
    {
        for (var i = 0; i < cyrillic.Length; i++)
            map[cyrillic[i]] = latin[i];
    }

    static CommonPasswordChecker LoadFromEmbeddedResource()
    {
        var assembly = typeof(CommonPasswordChecker).Assembly;
        using var stream = assembly.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException(
                $"Встроенный ресурс '{EmbeddedResourceName}' не найден в сборке {assembly.FullName}.");
        using var reader = new StreamReader(stream, Encoding.UTF8);

        var entries = new List<string>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Blank lines are skipped; the constructor also drops empty entries.
            if (line.Length == 0)
                continue;
            entries.Add(line);
        }
        return new CommonPasswordChecker(entries);
    }

    const string EmbeddedResourceName = "jalsaTix.ItemDataLib.CommonPasswords";
}
