using jalsaTix.ViewModels;
using jalsaTix.Resources;

namespace jalsaTix.Views.Panes;

using jalsaTix.Services.Layout;

/// <summary>
/// Panel zakładki TOTP.
/// </summary>
public partial class TotpPaneView : ContentView, IPaneView
{
}
