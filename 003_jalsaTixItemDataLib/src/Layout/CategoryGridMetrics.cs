namespace jalsaTix.ItemDataLib.Layout;

/// <summary>
/// Resolved responsive grid + card geometry for the category browse grid
/// (see <see cref="CategoryGridSpanDecision"/>). Carried as plain data so
/// the ViewModel -> view path stays scalar — the view
/// applies span/width directly to its WrapGrid/card.
/// </summary>
/// <param name="Span">Cards per row.</param>
/// <param name="CardWidth">Card width in device-independent pixels.</param>
/// <param name="GridWidth">
/// Total grid width (<c>Span × CardWidth + (Span − 1) × Spacing</c>) —
/// the cap the view pins the grid to so it hugs its cards.
/// </param>
/// <param name="IsLeftAligned">
/// True when each card's share of the width exceeds the maximum card
/// width, so the cards are capped and the grid hugs them left —
/// <see cref="CategoryGridSpanDecision"/>.
/// </param>
public readonly record struct CategoryGridMetrics(
    int Span,
    double CardWidth,
    double GridWidth,
    bool IsLeftAligned);
