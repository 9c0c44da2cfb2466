namespace jalsaTix.Services.Export;

/// <summary>
/// Чем закончилась попытка сохранить архив через системное диалоговое окно.
/// </summary>
public enum ExportSaveResult
{
    /// <summary>Файл записан по выбранному пути.</summary>
    Saved,

    /// <summary>Пользователь закрыл диалоговое окно без сохранения.</summary>
    Canceled,

    /// <summary>Windows отказала в доступе (папка недоступна или защищена).</summary>
    AccessDenied,

    /// <summary>Прочая ошибка записи.</summary>
    Failed,
}
