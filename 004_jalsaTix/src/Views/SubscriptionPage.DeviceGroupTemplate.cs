/*
 * Builds the row template for a list of subscription device groups: each row binds to one
 * SubscriptionDeviceGroup, showing a checkbox and title, and tapping the row hands that group to
 * the enclosing SubscriptionsViewModel's select command.
 */
using jalsaTix.Models;
using jalsaTix.ViewModels;

namespace jalsaTix.Views;

public partial class SubscriptionPage : ContentPage
{
    private DataTemplate CreateDeviceGroupItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var selectedCheckBox = new CheckBox();
            // TwoWay lets a checkbox toggle write straight back into IsSelected.
            selectedCheckBox.SetBinding(
                CheckBox.IsCheckedProperty,
                static (SubscriptionDeviceGroup group) => group.IsSelected,
                mode: BindingMode.TwoWay);

            var selectTap = new TapGestureRecognizer();
            // The row's context is the group, so the command is looked up on the nearest ancestor
            // whose binding context is a SubscriptionsViewModel.
            selectTap.SetBinding(
                TapGestureRecognizer.CommandProperty,
                static (SubscriptionsViewModel vm) => vm.SelectDeviceGroupCommand,
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(SubscriptionsViewModel)));
            // "." passes the bound group itself as the command parameter.
            selectTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));

            var titleLabel = new Label { VerticalOptions = LayoutOptions.Center };
            titleLabel.SetBinding(
                Label.TextProperty,
                static (SubscriptionDeviceGroup group) => group.Title);

            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                }
            };
            row.Add(selectedCheckBox, 0);
            row.Add(titleLabel, 1);
            // Attached to the whole grid, so a tap on either column fires the command.
            row.GestureRecognizers.Add(selectTap);

            return row;
        });
    }
}
