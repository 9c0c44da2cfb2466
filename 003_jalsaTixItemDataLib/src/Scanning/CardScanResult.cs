/*
 * Record structs that carry one decoded code candidate and one card scan outcome.
 */
namespace jalsaTix.ItemDataLib.Scanning;

public readonly record struct DecodedCandidate(string Text, string FormatName, double Area);

public readonly record struct CardScanOutcome(CardScanOutcomeKind Kind, string? Number, string? Symbology);
