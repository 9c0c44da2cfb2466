/*
 * Data holder for one exported category: identifier, name, note, numeric colour, creation and
 * modification times, and a flag that import copies unchanged.
 */
using System;

namespace jalsaTix.ItemDataLib.Export;

/// <summary>
/// МОДЕЛЬ ДАННЫХ: запись категории в формате экспорта.
/// </summary>
public sealed class ExportCategory
{
    public string Guid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Note1 { get; set; } = string.Empty;
    public uint Color { get; set; }
    public DateTime DateCreate { get; set; }
    public DateTime DateModify { get; set; }
    public ushort Flag { get; set; }
}
