/*
 * The result of a TOTP scan: its kind, the parsed account and the raw value.
 */
using jalsaTix.ItemDataLib.Totp;

namespace jalsaTix.ItemDataLib.Scanning;

public readonly record struct TotpScanOutcome(TotpScanOutcomeKind Kind, TotpAccountData? Account, string? RawValue);
