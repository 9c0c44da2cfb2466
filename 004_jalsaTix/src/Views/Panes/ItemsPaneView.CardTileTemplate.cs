/*
 * Sets CardTileTemplate to a template that builds a new discount card tile view on each call and
 * routes its tap and action events to this pane's handlers.
 */
using jalsaTix.ItemDataLib;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Services;
using jalsaTix.Services.Layout;
using jalsaTix.Views.CardsTotp;
using jalsaTix.Views.ItemViews;
using Microsoft.Maui.ApplicationModel;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace jalsaTix.Views.Panes;

public partial class ItemsPaneView : ContentView, IPaneView
{
	private void LoadDataTemplate()
	{
			CardTileTemplate =
				new DataTemplate(() =>
				{
					var view = new DiscountCardTileView();
					// Each created tile is subscribed separately, so every tile reports back to
					// this same pane.
					view.TileTapped += OnCardTileTapped;
					view.ActionRequested += OnCardTileActionRequested;
					return view;
				});
	}
}
