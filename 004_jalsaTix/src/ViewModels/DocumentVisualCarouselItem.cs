using System.Windows.Input;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using jalsaTix.Resources;

namespace jalsaTix.ViewModels;

/// <summary>
/// Poze scanate, surse și overlay pentru UI.
/// </summary>
public class DocumentVisualCarouselItem
{
	// Colours, watermark, subtitle and visual type name serve as per-card overrides.
	// When set to a non-null value they override the document-level defaults from BaseModel.
	// When null, the card falls back to the shared document-level values.
	private readonly Microsoft.Maui.Graphics.Color? _documentBackgroundColor;
	private readonly Microsoft.Maui.Graphics.Color? _documentTextColor;
	private readonly Microsoft.Maui.Graphics.Color? _documentSubtitleColor;
	private readonly Microsoft.Maui.Graphics.Color? _documentBorderColor;
	private readonly string? _documentWatermark;
	/// <summary>
	/// Unlike the other overrides this is not nullable, so photo items always report false rather
	/// than falling back to BaseModel.
	/// </summary>
	private readonly bool _isWatermarkImage;
	private readonly string? _documentSubtitle;
	private readonly string? _documentVisualTypeName;

	/// <summary>True = card fizic; false = poză document</summary>
	public bool IsCard { get; }

	/// <summary>True = poză document</summary>
	public bool IsPhoto => !IsCard;

	/// <summary>
	/// Null for cards, since CreateCard always passes null.
	/// </summary>
	public byte[]? PhotoData { get; }

	/// <summary>
	/// Title of the document photo this item represents.
	/// Empty for card items.
	/// </summary>
	public string Title { get; }

	/// <summary>
	/// The document whose properties (colours, etc.) should be used when this item is displayed.
	/// Set to the primary document for the primary item, and to each secondary document for
	/// the secondary items.
	/// </summary>
	public DocumentDetailViewModel? BaseModel { get; set; }

	/// <summary>Card background color — returns the per-card override or the document default.</summary>
	public Microsoft.Maui.Graphics.Color DocumentBackgroundColor => _documentBackgroundColor ?? Microsoft.Maui.Graphics.Color.FromArgb(BaseModel!.DocumentBackgroundColor);

	/// <summary>Card primary text color — returns the per-card override or the document default.</summary>
	public Microsoft.Maui.Graphics.Color DocumentTextColor => _documentTextColor ?? Microsoft.Maui.Graphics.Color.FromArgb(BaseModel!.DocumentTextColor);

	/// <summary>Card secondary text color — returns the per-card override or the document default.</summary>
	public Microsoft.Maui.Graphics.Color DocumentSubtitleColor => _documentSubtitleColor ?? Microsoft.Maui.Graphics.Color.FromArgb(BaseModel!.DocumentSubtitleColor);

	/// <summary>Card border color — returns the per-card override or the document default.</summary>
	public Microsoft.Maui.Graphics.Color DocumentBorderColor => _documentBorderColor ?? Microsoft.Maui.Graphics.Color.FromArgb(BaseModel!.DocumentBorderColor);

	/// <summary>Watermark — returns the per-card override or the document default.</summary>
	public string? DocumentWatermark => _documentWatermark ?? BaseModel!.DocumentWatermark;

	/// <summary>True when the watermark is an image (captured at construction time for cards).</summary>
	public bool IsWatermarkImage => _isWatermarkImage;

	/// <summary>Card subtitle — returns the per-card override or the document default.</summary>
	public string? DocumentSubtitle => _documentSubtitle ?? BaseModel!.DocumentSubtitle;

	/// <summary>Card type name — returns the per-card override or the document default.</summary>
	public string? DocumentVisualTypeName => _documentVisualTypeName ?? BaseModel!.DocumentVisualTypeName;

	public ImageSource? PhotoImageSource
	{
		get
		{
			// Null or empty photo bytes yield no image source rather than an empty stream.
			if (PhotoData == null || PhotoData.Length == 0) return null;
			// A fresh stream per call lets the image be reloaded repeatedly; a single shared
			// stream would be read to its end after the first load.
			return ImageSource.FromStream(() => new MemoryStream(PhotoData));
		}
	}

	public ICommand CopyToClipboardCommand { get; }

	/// <summary>
	/// Command executed when the photo face is tapped.
	/// Raises the PhotoFaceTapped event.
	/// </summary>
	public ICommand PhotoFaceTappedCommand { get; }

	// Private constructor — use factory methods below
	private DocumentVisualCarouselItem(
		bool isCard,
		byte[]? photoData,
		string title,
		DocumentDetailViewModel baseModel)
	{
		// BaseModel is set first; the getters dereference it with ! whenever an override is null,
		// so clearing it later makes those getters throw for photo items.
		BaseModel = baseModel;
		IsCard = isCard;
		PhotoData = photoData;
		Title = title;
		// The async lambda is fire-and-forget; CopyToClipboard catches its own exceptions.
		CopyToClipboardCommand = new Command<string?>(async (text) => await CopyToClipboard(text));
		PhotoFaceTappedCommand = new Command(OnPhotoFaceTapped);

		// Only cards freeze the document's values here; photo items leave every override null and
		// keep reading BaseModel, so they follow later edits.
		if (isCard)
		{
			// Capture the current document-level values as per-field overrides
			_documentBackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(baseModel.DocumentBackgroundColor);
			_documentTextColor = Microsoft.Maui.Graphics.Color.FromArgb(baseModel.DocumentTextColor);
			_documentSubtitleColor = Microsoft.Maui.Graphics.Color.FromArgb(baseModel.DocumentSubtitleColor);
			_documentBorderColor = Microsoft.Maui.Graphics.Color.FromArgb(baseModel.DocumentBorderColor);
			_documentWatermark = baseModel.DocumentWatermark;
			_isWatermarkImage = baseModel.IsWatermarkImage;
			_documentSubtitle = baseModel.DocumentSubtitle;
			_documentVisualTypeName = baseModel.DocumentVisualTypeName;
		}
	}

	private async Task CopyToClipboard(string? text)
	{
		// Null or empty text is skipped, so no toast appears.
		if (string.IsNullOrEmpty(text)) return;
		try
		{
			// Any clipboard or toast failure is swallowed, so the command never faults; the toast
			// only shows after the copy succeeds.
			await Clipboard.SetTextAsync(text);
			await Toast.Make(AppResource.ToastCopyClipboard, ToastDuration.Short).Show();
		}
		catch { /* ignore clipboard errors silently */ }
	}

	private void OnPhotoFaceTapped()
	{
		// No handler attached means the tap does nothing.
		PhotoFaceTapped?.Invoke(this, EventArgs.Empty);
	}

	public event EventHandler? PhotoFaceTapped;

	/// <summary>Factory pentru un item de tip card fizic.</summary>
	public static DocumentVisualCarouselItem CreateCard(DocumentDetailViewModel baseModel) =>
		new(true, null, string.Empty, baseModel);

	/// <summary>Factory pentru un item de tip poză document.</summary>
	public static DocumentVisualCarouselItem CreatePhoto(DocumentDetailViewModel baseModel, byte[]? photoData, string title) =>
		new(false, photoData, title, baseModel);
}
