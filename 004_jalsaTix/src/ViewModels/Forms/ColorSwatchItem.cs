namespace jalsaTix.ViewModels.Forms;

/// <summary>
/// Свотч палитры: hex-цвет и признак того, что он выбран сейчас.
/// </summary>
public readonly record struct ColorSwatchItem(string Hex, bool IsSelected);
