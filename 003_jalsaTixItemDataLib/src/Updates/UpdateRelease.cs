using System;
using System.Collections.Generic;

namespace jalsaTix.ItemDataLib.Updates;

/// <summary>
/// Запись каталога обновлений для одной разрядности: файл <c>.msi</c>,
/// его размер и SHA-256 (UPD-100).
/// </summary>
public sealed record UpdateInstallerEntry(PackageArchitecture Architecture, string FileName, long Size, string Sha256);

/// <summary>Выпуск из каталога обновлений: контур, версия, дата публикации, установщики и отозванные ключи.</summary>
public sealed record UpdateRelease(
    UpdateContour Contour,
    AppVersion Version,
    DateTimeOffset PublishedAt,
    IReadOnlyList<UpdateInstallerEntry> Installers,
    IReadOnlyList<string> RevokedKeyIds)
{
    /// <summary>Запись установщика для разрядности или <c>null</c>, когда её нет в каталоге (PRIV-106).</summary>
    public UpdateInstallerEntry? FindInstaller(PackageArchitecture architecture)
    {
        // Returns the first match in catalog order; a later entry for the same architecture is
        // never reached.
        foreach (var entry in Installers)
        {
            if (entry.Architecture == architecture)
                return entry;
        }
        return null;
    }
}

/// <summary>
/// Результат разбора и проверки <c>release.json</c>: выпуск либо ошибка
/// с именем поля, в котором она найдена.
/// </summary>
public sealed record ReleaseParseResult(UpdateRelease? Release, ReleaseError Error, string? Field)
{
    /// <summary>
    /// Valid depends only on Error; Release is expected to be non-null only in that case.
    /// </summary>
    public bool IsValid => Error == ReleaseError.None;
}
