using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Resources;

namespace jalsaTix.Services.Forms;

/// <summary>
/// Локализованный текст счётчика записей раздела.
/// Форма множественного числа выбирается через <see cref="PluralRules"/>
/// по языку интерфейса.
/// </summary>
public static class SectionRecordCountFormatter
{
    /// <summary>Строка с числом записей и корректной формой числа.</summary>
    public static string Format(int count)
    {
        // The two-letter UI language selects the plural rules, so one count can map to different
        // templates in different languages.
        var language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        var form = PluralRules.Resolve(count, language);
        // Any form other than One or Few, including one added later, falls back to the Many
        // template.
        var template = form switch
        {
            PluralForm.One => AppResource.SectionRecordsCountOne,
            PluralForm.Few => AppResource.SectionRecordsCountFew,
            _ => AppResource.SectionRecordsCountMany
        };

        return string.Format(template, count);
    }
}
