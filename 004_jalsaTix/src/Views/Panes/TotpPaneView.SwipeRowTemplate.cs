/*
 * Builds one swipeable entry for a TOTP list: a SwipeView whose content is a compact TOTP row and
 * whose left side holds a single delete item. LoadDataTemplate builds the whole tree in code on
 * each call and connects the swipe events and the row tap to handlers on root, so every row
 * reports to the same owning pane. Styles and colours come from FindResource, which looks in
 * root's resources first and then in the application's.
 */
#pragma warning disable
namespace jalsaTix.Views.Panes;
public partial class TotpPaneView : global::Microsoft.Maui.Controls.ContentView, global::jalsaTix.Services.Layout.IPaneView
{
private sealed partial class SwipeRowTemplate
{
	/// <summary>
	/// Each call returns a fresh SwipeView with its own controls, so rows share no element
	/// instances; only the handlers on root are common to all of them.
	/// </summary>
	internal object LoadDataTemplate()
	{
		global::Microsoft.Maui.Controls.SwipeView __that = new global::Microsoft.Maui.Controls.SwipeView();
		// Start, end and changing events all go to root, which lets the pane follow a swipe
		// gesture from beginning to end for any row.
		__that.SwipeStarted += new global::System.EventHandler<Microsoft.Maui.Controls.SwipeStartedEventArgs>(root.SwipeView_SwipeStarted);
		__that.SwipeEnded += new global::System.EventHandler<Microsoft.Maui.Controls.SwipeEndedEventArgs>(root.SwipeView_SwipeEnded);
		__that.SwipeChanging += new global::System.EventHandler<Microsoft.Maui.Controls.SwipeChangingEventArgs>(root.SwipeView_SwipeChanging);
		__that.SetValue(global::Microsoft.Maui.Controls.View.MarginProperty, new global::Microsoft.Maui.Thickness(2.0));
		__that.SetValue(global::Microsoft.Maui.Controls.VisualElement.InputTransparentProperty, false);
		// This is an Android-specific attached property; Reveal keeps the items fixed while the
		// content slides away over them, and other platforms ignore it.
		__that.SetValue(global::Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.SwipeView.SwipeTransitionModeProperty, global::Microsoft.Maui.SwipeTransitionMode.Reveal);
		global::Microsoft.Maui.Controls.SwipeItems __swipeitems = new global::Microsoft.Maui.Controls.SwipeItems();
		// Execute mode invokes the item once the swipe is completed instead of leaving the items
		// open for a tap, and Close then returns the row to rest.
		__swipeitems.SetValue(global::Microsoft.Maui.Controls.SwipeItems.ModeProperty, global::Microsoft.Maui.SwipeMode.Execute);
		__swipeitems.SetValue(global::Microsoft.Maui.Controls.SwipeItems.SwipeBehaviorOnInvokedProperty, global::Microsoft.Maui.SwipeBehaviorOnInvoked.Close);
		global::Microsoft.Maui.Controls.Border __swipeitem_1 = new global::Microsoft.Maui.Controls.Border();
		// If the key is in neither dictionary, FindResource returns null and this Border gets no
		// style from here.
		__swipeitem_1.SetValue(global::Microsoft.Maui.Controls.VisualElement.StyleProperty, FindResource("BorderSwipeItem"));
		// The 100-unit width sets how wide the revealed delete area is.
		__swipeitem_1.SetValue(global::Microsoft.Maui.Controls.VisualElement.WidthRequestProperty, 100.0);
		global::Microsoft.Maui.Controls.Grid __swipeitem_1_content = new global::Microsoft.Maui.Controls.Grid();
		__swipeitem_1_content.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, global::Microsoft.Maui.Controls.LayoutOptions.Fill);
		__swipeitem_1_content.SetValue(global::Microsoft.Maui.Controls.View.VerticalOptionsProperty, global::Microsoft.Maui.Controls.LayoutOptions.Center);
		// Two Auto rows stack the 24x24 icon in row 0 above the text in row 1, each sized to its
		// content.
		global::Microsoft.Maui.Controls.RowDefinition __row_0 = new global::Microsoft.Maui.Controls.RowDefinition();
		__row_0.SetValue(global::Microsoft.Maui.Controls.RowDefinition.HeightProperty, global::Microsoft.Maui.GridLength.Auto);
		__swipeitem_1_content.RowDefinitions.Add(__row_0);
		global::Microsoft.Maui.Controls.RowDefinition __row_1 = new global::Microsoft.Maui.Controls.RowDefinition();
		__row_1.SetValue(global::Microsoft.Maui.Controls.RowDefinition.HeightProperty, global::Microsoft.Maui.GridLength.Auto);
		__swipeitem_1_content.RowDefinitions.Add(__row_1);
		global::Microsoft.Maui.Controls.Image __image_0 = new global::Microsoft.Maui.Controls.Image();
		__image_0.SetValue(global::Microsoft.Maui.Controls.Image.SourceProperty, global::Microsoft.Maui.Controls.ImageSource.FromFile("delete.png"));
		__image_0.SetValue(global::Microsoft.Maui.Controls.VisualElement.HeightRequestProperty, 24.0);
		__image_0.SetValue(global::Microsoft.Maui.Controls.VisualElement.WidthRequestProperty, 24.0);
		__image_0.SetValue(global::Microsoft.Maui.Controls.View.VerticalOptionsProperty, global::Microsoft.Maui.Controls.LayoutOptions.Center);
		__image_0.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 0);
		__swipeitem_1_content.Children.Add(__image_0);
		global::Microsoft.Maui.Controls.Label __label_0 = new global::Microsoft.Maui.Controls.Label();
		__label_0.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, jalsaTix.Resources.AppResource.TOTPPageDelete);
		__label_0.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, global::Microsoft.Maui.Controls.LayoutOptions.Center);
		__label_0.SetValue(global::Microsoft.Maui.Controls.View.VerticalOptionsProperty, global::Microsoft.Maui.Controls.LayoutOptions.End);
		__label_0.SetValue(global::Microsoft.Maui.Controls.Label.TextColorProperty, FindResource("White"));
		__label_0.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 1);
		__swipeitem_1_content.Children.Add(__label_0);
		__swipeitem_1.SetValue(global::Microsoft.Maui.Controls.Border.ContentProperty, __swipeitem_1_content);
		// A Border cannot be added to SwipeItems directly, so it is wrapped in a SwipeItemView,
		// which serves as a custom swipe item.
		global::Microsoft.Maui.Controls.SwipeItemView __swipeitem_1_wrap = new global::Microsoft.Maui.Controls.SwipeItemView();
		__swipeitem_1_wrap.SetValue(global::Microsoft.Maui.Controls.ContentView.ContentProperty, __swipeitem_1);
		__swipeitems.Add(__swipeitem_1_wrap);
		// As LeftItems, the delete item appears when the row is dragged from its left edge toward
		// the right.
		__that.SetValue(global::Microsoft.Maui.Controls.SwipeView.LeftItemsProperty, __swipeitems);
		global::jalsaTix.Views.ItemViews.TotpRowCompactView __totprowcompactview_2 = new global::jalsaTix.Views.ItemViews.TotpRowCompactView();
		__totprowcompactview_2.SetValue(global::Microsoft.Maui.Controls.View.MarginProperty, new global::Microsoft.Maui.Thickness(0.0));
		// The compact row raises RowTapped with a TotpRowViewModel, which is passed unchanged to
		// root's handler.
		__totprowcompactview_2.RowTapped += new global::System.EventHandler<jalsaTix.ViewModels.TotpRowViewModel>(root.OnCompactRowTapped);
		__that.SetValue(global::Microsoft.Maui.Controls.ContentView.ContentProperty, __totprowcompactview_2);
		return __that;
	}

	/// <summary>
	/// The first match wins, so a key defined on root shadows the same key at application level.
	/// </summary>
	private object FindResource(string key)
	{
		if (root.Resources.TryGetValue(key, out object value))
			return value;
		// Application.Current can be null, which the check below handles before reading its
		// resources.
		global::Microsoft.Maui.Controls.Application app = global::Microsoft.Maui.Controls.Application.Current;
		if (app != null && app.Resources.TryGetValue(key, out value))
			return value;
		return null;
	}
}
}
