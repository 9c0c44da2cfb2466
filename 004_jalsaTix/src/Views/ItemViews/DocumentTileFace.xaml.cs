/*
 * Styles a document tile in two independent passes: sizes, spacing and corner radii are set once
 * at construction from whether the current adaptive layout is compact, and colors are set whenever
 * the binding context becomes a DocumentItem, using a palette resolved from its document type. The
 * two passes touch disjoint properties, so their order does not matter.
 */
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services.Layout;

namespace jalsaTix.Views.ItemViews;

public partial class DocumentTileFace : ContentView
{
	public DocumentTileFace()
	{
		InitializeComponent();
		// Layout is read only here, so a later compact or regular switch leaves an existing tile's
		// metrics unchanged.
		ApplyMetrics(AdaptiveLayoutService.Current.CurrentLayout.IsCompact);
	}

	protected override void OnBindingContextChanged()
	{
		base.OnBindingContextChanged();
		// Any other binding context, including null, keeps the previously applied colors.
		if (BindingContext is DocumentItem item)
			ApplyPalette(DocumentTileDecision.ResolvePalette(item.DocumentType));
	}

	private void ApplyMetrics(bool compact)
	{
		PaperShape.CornerRadius = compact ? 8 : 12;
		TypeLabel.FontSize = compact ? 9 : 11;
		TypeLabel.Margin = compact ? new Thickness(6, 8, 6, 0) : new Thickness(8, 12, 8, 0);
		Schema.Margin = compact ? new Thickness(8, 28, 0, 0) : new Thickness(12, 38, 0, 0);
		Schema.Spacing = compact ? 5 : 8;
		PhotoFrame.WidthRequest = compact ? 26 : 36;
		PhotoFrame.HeightRequest = compact ? 34 : 46;
		PhotoFrameShape.CornerRadius = compact ? 3 : 5;
		PersonIcon.WidthRequest = compact ? 10 : 14;
		PersonIcon.HeightRequest = compact ? 11 : 15;
		FieldLines.Spacing = compact ? 4 : 6;
		FieldLines.Padding = new Thickness(0, compact ? 2 : 4, 0, 0);
		double lineHeight = compact ? 2 : 4;
		// Widths pair by index with Line1 to Line4, so in compact mode Line2 becomes 38 wide and 2
		// high.
		double[] lineWidths = compact ? [52, 38, 46, 29] : [70, 52, 62, 40];
		var lines = new[] { Line1, Line2, Line3, Line4 };
		for (var index = 0; index < lines.Length; index++)
		{
			lines[index].WidthRequest = lineWidths[index];
			lines[index].HeightRequest = lineHeight;
			lines[index].CornerRadius = 2;
		}
		FooterText.Padding = compact ? new Thickness(8, 6, 8, 7) : new Thickness(12, 9, 12, 10);
		TitleLabel.FontSize = compact ? 11 : 13;
		NumberLabel.FontSize = compact ? 9 : 11;
	}

	private void ApplyPalette(DocumentTilePalette palette)
	{
		// Each palette entry is a hex string parsed by Color.FromArgb.
		var background = Color.FromArgb(palette.Background);
		var text = Color.FromArgb(palette.Text);
		var line = Color.FromArgb(palette.Line);

		Paper.BackgroundColor = background;
		TypeLabel.TextColor = text;
		TitleLabel.TextColor = text;
		NumberLabel.TextColor = text;
		PhotoFrame.Stroke = line;
		PersonIcon.Stroke = line;
		Line1.Color = line;
		Line2.Color = line;
		Line3.Color = line;
		Line4.Color = line;
		FooterLine.Color = line;
	}
}
