using System;
using System.Globalization;

namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Hex-цвет <c>#RRGGBB</c> ↔ упакованный 32-битный ARGB из хранилища <c>Category.Color</c>.
/// </summary>
public static class ColorHex
{
    /// <summary><c>#RRGGBB</c> из упакованного ARGB: старший байт (возможная прозрачность) отбрасывается.</summary>
    public static string FromArgb(uint argb)
    {
        // The alpha byte is dropped; e.g. 0x80FF8800 gives "#FF8800".
        byte r = (byte)((argb >> 16) & 0xFF), g = (byte)((argb >> 8) & 0xFF), b = (byte)(argb & 0xFF);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>Упакованный ARGB из <c>#RRGGBB</c>: альфа-байт всегда равен <c>0xFF</c>.</summary>
    public static uint ToArgb(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        // A leading "#" is optional; anything other than six hex digits throws.
        string digits = hex.StartsWith('#') ? hex[1..] : hex;
        if (digits.Length != 6) throw new ArgumentException($"Ожидалось 6 шестнадцатеричных цифр цвета: «{hex}».", nameof(hex));
        byte r = byte.Parse(digits.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        byte g = byte.Parse(digits.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        byte b = byte.Parse(digits.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Alpha is always forced to opaque: "#FF8800" gives 0xFFFF8800.
        return 0xFF000000u | ((uint)r << 16) | ((uint)g << 8) | b;
    }

    /// <summary>Равенство цветов без учёта регистра и с точностью до ARGB-кодирования.</summary>
    public static bool AreEqual(string a, string b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parsing and re-formatting gives upper-case "#RRGGBB", so "ff8800" and "#FF8800" normalize
    /// alike; invalid input throws.
    /// </summary>
    internal static string Normalize(string hex) => FromArgb(ToArgb(hex));
}
