namespace jalsaTix.ItemDataLib.Autofill;

/// <summary>
/// Overall autofill state: service availability and selection, then the browsers' setting.
/// </summary>
public enum AutofillSetupStatus
{
    NotAvailable,
    ServiceNotSelected,
    BrowserNotConfigured,
    BrowserStateUnknown,
    AllEnabled
}
