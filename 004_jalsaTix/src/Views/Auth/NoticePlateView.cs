/*
 * Shows a notice plate whose look follows Kind and whose label shows Text. A change to Kind picks
 * a style from the app-wide resources and sets which icon is visible, a change to Text goes into
 * the label, and TextUiId gives the label an automation id.
 */
using Microsoft.Maui.Controls.Shapes;

namespace jalsaTix.Views.Auth;

public partial class NoticePlateView : Border
{
	public static readonly BindableProperty KindProperty =
		BindableProperty.Create(
			nameof(Kind),
			typeof(NoticeKind),
			typeof(NoticePlateView),
			NoticeKind.Success,
			BindingMode.OneWay,
			propertyChanged: OnKindChanged);

	public static readonly BindableProperty TextProperty =
		BindableProperty.Create(
			nameof(Text),
			typeof(string),
			typeof(NoticePlateView),
			string.Empty,
			BindingMode.OneWay,
			propertyChanged: OnTextChanged);

	public static readonly BindableProperty TextUiIdProperty =
		BindableProperty.Create(
			nameof(TextUiId),
			typeof(string),
			typeof(NoticePlateView),
			propertyChanged: OnTextUiIdChanged);

	public NoticePlateView()
	{
		InitializeComponent();
	}

	public NoticeKind Kind
	{
		get => (NoticeKind)GetValue(KindProperty);
		set => SetValue(KindProperty, value);
	}

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public string? TextUiId
	{
		get => (string?)GetValue(TextUiIdProperty);
		set => SetValue(TextUiIdProperty, value);
	}

	private static void OnKindChanged(BindableObject bindable, object oldValue, object newValue)
	{
		((NoticePlateView)bindable).ApplyKind();
	}

	private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
	{
		((NoticePlateView)bindable).PlateLabel.Text = newValue as string ?? string.Empty;
	}

	private static void OnTextUiIdChanged(BindableObject bindable, object oldValue, object newValue)
	{
		NoticePlateView view = (NoticePlateView)bindable;
		// Only the first id is applied: once the label has an automation id, later values are
		// ignored, and a null value changes nothing.
		if (newValue is string textUiId && view.PlateLabel.AutomationId is null)
		{
			view.PlateLabel.AutomationId = textUiId;
		}
	}

	private void ApplyKind()
	{
		// Any kind other than Error or Warning, Success included, uses the success style.
		string styleKey = Kind switch
		{
			NoticeKind.Error => "AuthNoticeErrorStyle",
			NoticeKind.Warning => "AuthNoticeWarningStyle",
			_ => "AuthNoticeSuccessStyle"
		};

		// If there is no current application or the key is missing, the current Style stays as it
		// is.
		if (Application.Current?.Resources.TryGetValue(styleKey, out object? style) == true)
		{
			Style = style as Style;
		}
		// Each icon is tied to one kind, so Kind Error shows only ErrorIcon.
		SuccessIcon.IsVisible = Kind == NoticeKind.Success;
		ErrorIcon.IsVisible = Kind == NoticeKind.Error;
		WarningIcon.IsVisible = Kind == NoticeKind.Warning;
	}
}
