using jalsaTix.BarcodeHandling;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.OverviewViewModels;
using jalsaTix.ViewModels.Settings;
using jalsaTix.Views.UserCtr;
using ItemDataLib.BarcodeHandling;
using Maui.ColorPicker;

namespace jalsaTix.Views.DocumentViews;

public partial class DocumentTextView : ContentView
{
}
