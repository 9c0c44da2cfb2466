using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using jalsaTix.Views.Cards;

namespace jalsaTix.Views.Panes;

public partial class ItemsPaneView : ContentView
    , IPaneView
{
}
