/*
 * Optional callbacks tests can set to run after a mirror row insert, after a vault row read, and
 * before a state write.
 */
using jalsaTix.ItemDataLib.Services;
using jalsaTix.ItemDataLib.Vault;

namespace jalsaTix.ItemDataLib.QuickAccess;

/// <summary>Internal test hooks for the discount-card mirror.</summary>
internal sealed class DiscountQuickAccessTestHooks
{
    public Action<int>? AfterMirrorRowInserted { get; init; }

    public Action<int>? AfterVaultRowRead { get; init; }

    public Action? BeforeStateWrite { get; init; }
}
