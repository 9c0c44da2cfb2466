using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;

namespace jalsaTix.Views.ItemViews;

public partial class StandardItemTemplate : ContentView
{
    
}
