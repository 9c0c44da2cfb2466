namespace jalsaTix.Views.Panes;

/// <summary>
/// The row templates of the TOTP list, set in code because their factories subscribe every row
/// to this pane's handlers: the wide row (TotpPaneView.WideRowTemplate) and the compact
/// swipeable row (<see cref="SwipeRowTemplate"/>, TotpPaneView.SwipeRowTemplate).
/// </summary>
public partial class TotpPaneView
{
	private void LoadRowTemplates()
	{
		Resources["TotpWideItemTemplate"] = new DataTemplate(LoadDataTemplate);
		TotpCollectionView.ItemTemplate = new DataTemplate(new SwipeRowTemplate(this).LoadDataTemplate);
	}

	private sealed partial class SwipeRowTemplate
	{
		/// <summary>The pane whose handlers and resources the compact rows use.</summary>
		private readonly TotpPaneView root;

		internal SwipeRowTemplate(TotpPaneView root)
		{
			this.root = root;
		}
	}
}
