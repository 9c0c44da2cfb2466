/*
 * Code-behind for a XAML resource dictionary, filled when constructed.
 */
using jalsaTix.ItemDataLib.Models;
using ZXing.Net.Maui;

namespace jalsaTix.Views.DocumentViews.Templates;

public partial class DefaultCardTemplate : ResourceDictionary
	{
		public DefaultCardTemplate()
		{
			// Loads the resources declared in XAML; without this the dictionary stays empty.
			InitializeComponent();
		}
	}
