/*
 * Picks a plural form for a count, using Russian rules for "ru" in any letter case and
 * one-versus-many for every other language.
 */
namespace jalsaTix.ItemDataLib.Forms;

public enum PluralForm
{
    One,
    Few,
    Many,
}

public static class PluralRules
{
    public static PluralForm Resolve(long n, string twoLetterIsoLanguageName)
    {
        if (string.Equals(twoLetterIsoLanguageName, "ru", StringComparison.OrdinalIgnoreCase))
        {
            // Negative counts use their absolute value, so -21 behaves like 21.
            long n10 = Math.Abs(n) % 10;
            long n100 = Math.Abs(n) % 100;
            if (n10 == 1 && n100 != 11) return PluralForm.One;
            // The or binds inside the pattern: 22 gives Few, while 12 gives Many because 12 to 14
            // are excluded; 21 already returned One above.
            if (n10 is >= 2 and <= 4 && n100 is < 12 or > 14) return PluralForm.Few;
            return PluralForm.Many;
        }
        return Math.Abs(n) == 1 ? PluralForm.One : PluralForm.Many;
    }
}
