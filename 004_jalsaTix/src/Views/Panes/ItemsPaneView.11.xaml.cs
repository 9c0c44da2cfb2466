using jalsaTix.Services.Layout;

namespace jalsaTix.Views.Panes;

public partial class ItemsPaneView : ContentView, IPaneView
{
}
