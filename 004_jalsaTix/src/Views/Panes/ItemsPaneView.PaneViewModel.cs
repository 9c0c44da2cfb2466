/*
 * Exposes the items pane's binding context as its pane view model, meeting the pane view contract.
 */
using jalsaTix.Models.Items;
using jalsaTix.Services.ActionBar;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels.Panes;
using ItemDataLib;
using Microsoft.Maui.Controls.Shapes;

namespace jalsaTix.Views.Panes
{
    public partial class ItemsPaneView : ContentView, IPaneView
    {
        /// <summary>
        /// The direct cast throws InvalidCastException for a context of another type and returns
        /// null when BindingContext is null.
        /// </summary>
        public IPaneViewModel PaneViewModel
            => (IPaneViewModel)BindingContext;
    }
}
