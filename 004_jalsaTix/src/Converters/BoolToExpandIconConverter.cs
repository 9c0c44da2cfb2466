/*
 * Turns a bool binding into the arrow glyph for an expandable section. A true value gives the up
 * arrow, and false gives the down arrow. A null or non-bool value also gives the down arrow.
 */
using System.Globalization;

namespace jalsaTix.Converters
{
    public class BoolToExpandIconConverter : IValueConverter
    {
        // bool → иконка для раскрытия ("▼" или "▲")
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            return value is bool expanded
                ? expanded ? "▲" : "▼"
                : "▼";
        }

        // Обратное преобразование (не требуется)
        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
