/*
 * Formats a digit string for display by grouping it in threes from the left with a narrow no-break
 * space (U+202F). Converting back strips those separators and ordinary spaces again.
 */
using System;
using System.Globalization;
using System.Text;

namespace jalsaTix.Converters
{
    public class CardNumberFormatterConverter : IValueConverter
    {
        private const string Separator = "\u202F";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string text && !string.IsNullOrWhiteSpace(text))
            {
                // Stripping both kinds of space first means a value that is already formatted is
                // regrouped the same way instead of gaining extra separators.
                text = text.Replace(" ", "").Replace(Separator, "");

                if (text.Length <= 3)
                    return text;

                var result = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    // Example: "1234567" becomes "123 456 7" with the narrow space. Inputs of
                    // three or fewer characters come back stripped but ungrouped.
                    if (i > 0 && (i) % 3 == 0)
                        result.Append(Separator);

                    result.Append(text[i]);
                }
                return result.ToString();
            }

            return value ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string text)
                return text.Replace(" ", "").Replace(Separator, "");

            return value ?? string.Empty;
        }
    }
}
