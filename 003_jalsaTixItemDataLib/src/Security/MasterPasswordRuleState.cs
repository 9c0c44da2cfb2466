/*
 * Pairs one master password rule with whether that rule is currently met.
 */
namespace jalsaTix.ItemDataLib.Security;

public readonly record struct MasterPasswordRuleState(MasterPasswordRule Rule, bool IsMet);
