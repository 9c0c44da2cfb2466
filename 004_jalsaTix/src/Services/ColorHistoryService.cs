using System.Text.Json;
using jalsaTix.ItemDataLib.Forms;

namespace jalsaTix.Services;

/// <summary>
/// Сервис хранения истории выбранных цветов
/// </summary>
public static class ColorHistoryService
{
    /// <summary>
    /// Preferences key holding the history as a JSON array of strings.
    /// </summary>
    private const string ColorHistoryKey = "ColorHistory";

    /// <summary>
    /// Получает список цветов из истории вместе с цветом по умолчанию
    /// </summary>
    /// <param name="defaultColor">Цвет по умолчанию</param>
    /// <returns>Список кодов цветов</returns>
    public static string[] GetColors(uint defaultColor) =>
        ColorHistoryPalette.Compose(ColorHex.FromArgb(defaultColor), LoadHistory());

    /// <summary>
    /// Добавляет цвет в историю
    /// </summary>
    /// <param name="color">Цвет для добавления</param>
    public static void AddToHistory(uint color) =>
        SaveHistory(ColorHistoryPalette.PushToHistory(LoadHistory(), ColorHex.FromArgb(color)));

    /// <summary>
    /// Missing, empty or unreadable JSON yields an empty history instead of an error.
    /// </summary>
    private static IEnumerable<string> LoadHistory()
    {
        try
        {
            var json = Preferences.Default.Get(ColorHistoryKey, string.Empty);
            if (!string.IsNullOrEmpty(json))
                return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"❌ Ошибка при загрузке истории цветов: {ex.Message}");
        }

        return [];
    }

    private static void SaveHistory(List<string> history)
    {
        try
        {
            var json = JsonSerializer.Serialize(history);
            Preferences.Default.Set(ColorHistoryKey, json);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"❌ Ошибка при сохранении истории цветов: {ex.Message}");
        }
    }

    /// <summary>
    /// Очищает историю цветов
    /// </summary>
    public static void ClearHistory()
    {
        Preferences.Default.Remove(ColorHistoryKey);
        System.Diagnostics.Debug.WriteLine("✅ История цветов очищена");
    }
}
