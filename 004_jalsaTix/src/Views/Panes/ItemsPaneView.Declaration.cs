using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.Panes;

public partial class ItemsPaneView : ContentView
    , IPaneView
{
}
