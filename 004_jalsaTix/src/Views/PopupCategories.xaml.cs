/*
 * Shows a popup listing categories and, when one is picked, passes it to a detail view model's
 * ChangeCategory for the item given to the constructor, then closes. The list loads around the
 * item's category GUID, or the all-categories GUID when there is no item or no GUID.
 */
using CommunityToolkit.Maui.Views;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ViewModels;

namespace jalsaTix.Views
{
    public partial class PopupCategories : Popup
    {
        CategoryViewModel m_viewModel;
        BaseItem? SelectedItem { get; set; }

        public PopupCategories(BaseItem? selectedItem)
        {
            InitializeComponent();
            SelectedItem = selectedItem;

            BindingContext = m_viewModel = new CategoryViewModel(false);
            // Subscribing before LoadItemsCommand runs lets the handler catch a result raised
            // during that call.
            m_viewModel.ExecuteResultEvent += ResultLoadItemsCommand;

            m_viewModel.LoadItemsCommand.Execute(
                !String.IsNullOrEmpty(selectedItem?.CategoryGUID) ? selectedItem?.CategoryGUID : ItemDataLib.Services.UniDataStore.GuidCategoryAll);
        }

        void ResultLoadItemsCommand()
        {
        }

        void OnCategorySelected(object? sender, Microsoft.Maui.Controls.SelectionChangedEventArgs e)
        {
            var category = e.CurrentSelection.FirstOrDefault() as Category;
            if (category != null && SelectedItem != null)
            {
                // Only Item and CreditCard get the change; any other BaseItem kind is left
                // unchanged.
                if (SelectedItem is Item item)
                {
                    ItemDetailViewModel viewModel = new ItemDetailViewModel(item, false);
                    viewModel.ChangeCategory(category);
                }
                else if (SelectedItem is CreditCard cardBlue)
                {
                    CreditCardDetailViewModel viewModel = new CreditCardDetailViewModel(cardBlue, false);
                    viewModel.ChangeCategory(category);
                }
            }
            // Closes even when nothing was selected or changed.
            CloseCategoryPopup(sender, e);
        }

        async void CloseCategoryPopup(object? sender, EventArgs e)
        {
            await CloseAsync();
        }
    }
}
