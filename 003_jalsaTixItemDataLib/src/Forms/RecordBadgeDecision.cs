using System;
using System.Globalization;

namespace jalsaTix.ItemDataLib.Forms;

/// <summary>
/// Буква значка записи и цвет этой буквы на заливке записи: одна и та же запись везде показывает
/// одну и ту же букву.
/// </summary>
public sealed class RecordBadgeDecision
{
    private RecordBadgeDecision(string glyph, bool useDarkGlyph)
    {
        Glyph = glyph;
        UseDarkGlyph = useDarkGlyph;
    }

    /// <summary>The first letter or digit of the name, upper-cased; "?" when the name has none.</summary>
    public string Glyph { get; }

    /// <summary>True when dark text contrasts better than light text with the fill colour.</summary>
    public bool UseDarkGlyph { get; }

    public static RecordBadgeDecision Resolve(string? name, uint iconColorArgb, CultureInfo culture)
    {
        string glyph = "?";
        // Leading punctuation and spaces are skipped, so "(Work) Mail" gives "W".
        foreach (char c in name ?? string.Empty)
        {
            if (char.IsLetterOrDigit(c))
            {
                glyph = char.ToUpper(c, culture).ToString();
                break;
            }
        }

        // The alpha byte is ignored. Relative luminance per WCAG; dark text is chosen when its
        // contrast ratio with the fill is at least that of white text.
        double luminance = 0.2126 * Linear((byte)(iconColorArgb >> 16))
                           + 0.7152 * Linear((byte)(iconColorArgb >> 8))
                           + 0.0722 * Linear((byte)iconColorArgb);
        bool useDark = (luminance + 0.05) / 0.05 >= 1.05 / (luminance + 0.05);
        return new RecordBadgeDecision(glyph, useDark);
    }

    private static double Linear(byte channel)
    {
        double c = channel / 255d;
        return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }
}
