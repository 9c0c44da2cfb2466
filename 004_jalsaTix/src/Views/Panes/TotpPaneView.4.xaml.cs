using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace jalsaTix.Views.Panes;

public partial class TotpPaneView : ContentView, IPaneView
{
}
