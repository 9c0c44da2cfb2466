namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// One tile's theme palette: the background, text, and line color
/// pairs the document-tile list needs, resolved together so a view
/// never asks the theme service for one half without the other.
/// </summary>
public readonly record struct DocumentTilePalette(
    string Background,
    string Text,
    string Line);
