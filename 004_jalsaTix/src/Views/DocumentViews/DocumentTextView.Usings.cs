using jalsaTix.ViewModels;
using Maui.ColorPicker;

namespace jalsaTix.Views.DocumentViews;

public partial class DocumentTextView : ContentView
{
}
