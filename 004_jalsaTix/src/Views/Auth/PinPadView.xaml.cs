using System;
using System.Diagnostics;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Vault;
using jalsaTix.Resources;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.Auth;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace jalsaTix.Views.Auth;

/// <summary>
/// Reusable PIN pad. All PIN semantics (FilledCount, digit/erase commands) live
/// in the ViewModels; this view only renders the dots and keys and reports
/// presses. A hardware keyboard handler drives the same public API.
/// </summary>
public partial class PinPadView : Grid, IPinKeyboardTarget
{
	public static readonly BindableProperty FilledCountProperty = BindableProperty.Create(
		nameof(FilledCount), typeof(int), typeof(PinPadView), 0,
		propertyChanged: OnDotsChanged);

	public static readonly BindableProperty ErrorTextProperty = BindableProperty.Create(
		nameof(ErrorText), typeof(string), typeof(PinPadView), null,
		propertyChanged: OnErrorTextChanged);

	public static readonly BindableProperty KeySizeProperty = BindableProperty.Create(
		nameof(KeySize), typeof(double), typeof(PinPadView), 72.0,
		propertyChanged: OnKeysChanged);

	public static readonly BindableProperty KeySpacingProperty = BindableProperty.Create(
		nameof(KeySpacing), typeof(double), typeof(PinPadView), 10.0,
		propertyChanged: OnKeysChanged);

	public static readonly BindableProperty DigitFontSizeProperty = BindableProperty.Create(
		nameof(DigitFontSize), typeof(double), typeof(PinPadView), 30.0,
		propertyChanged: OnKeysChanged);

	/// <summary>
	/// Optional UI-ID prefix. When set, the pad's fixed test-automation ids are derived
	/// from it using the single naming rule "&lt;prefix&gt;.&lt;child&gt;".
	/// </summary>
	public static readonly BindableProperty UiIdPrefixProperty = BindableProperty.Create(
		nameof(UiIdPrefix), typeof(string), typeof(PinPadView), null,
		propertyChanged: OnUiIdPrefixChanged);

	public static readonly BindableProperty IsKeyboardHintVisibleProperty = BindableProperty.Create(
		nameof(IsKeyboardHintVisible), typeof(bool), typeof(PinPadView),
		DeviceInfo.Platform == DevicePlatform.WinUI,
		propertyChanged: OnHintChanged);

	/// <summary>Horizontal shake offsets played after a wrong-PIN error.</summary>
	private static readonly double[] ShakeOffsets = { 10, -10, 10, -10, 5, 0 };
	private const int ShakeDurationMs = 400;

	private readonly Button[] m_digitKeys;
	private readonly Border[] m_dots;
	private bool m_isShaking;

	public PinPadView()
	{
		InitializeComponent();

		// Kept in digit order. OnUiIdPrefixChanged uses the index as the digit in the id.
		m_digitKeys = [Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9];
		// Dots fill from left to right in this order. The dot count sets the clamp limit in
		// ApplyDots.
		m_dots = [Dot1, Dot2, Dot3, Dot4];

		AutomationNameHelper.SetName(EraseKey, AppResource.PinErase);

		ApplyKeys();
		ApplyDots();
		HintLabel.IsVisible = IsKeyboardHintVisible;

		// Registered only while loaded, so the hardware keyboard reaches only pads that are on
		// screen.
		Loaded += (_, _) => PinKeyboardTargets.Register(this);
		Unloaded += OnUnloaded;
	}

	/// <summary>A digit key (or the hardware keyboard) selected a digit 0-9.</summary>
	public event EventHandler<int>? DigitPressed;

	/// <summary>The erase key (or Backspace) was pressed.</summary>
	public event EventHandler? EraseRequested;

	public int FilledCount
	{
		get => (int)GetValue(FilledCountProperty);
		set => SetValue(FilledCountProperty, value);
	}

	public string? ErrorText
	{
		get => (string?)GetValue(ErrorTextProperty);
		set => SetValue(ErrorTextProperty, value);
	}

	public double KeySize
	{
		get => (double)GetValue(KeySizeProperty);
		set => SetValue(KeySizeProperty, value);
	}

	public double KeySpacing
	{
		get => (double)GetValue(KeySpacingProperty);
		set => SetValue(KeySpacingProperty, value);
	}

	public double DigitFontSize
	{
		get => (double)GetValue(DigitFontSizeProperty);
		set => SetValue(DigitFontSizeProperty, value);
	}

	public string? UiIdPrefix
	{
		get => (string?)GetValue(UiIdPrefixProperty);
		set => SetValue(UiIdPrefixProperty, value);
	}

	public bool IsKeyboardHintVisible
	{
		get => (bool)GetValue(IsKeyboardHintVisibleProperty);
		set => SetValue(IsKeyboardHintVisibleProperty, value);
	}

	/// <summary>True while the wrong-PIN shake animation runs; hardware input is blocked meanwhile.</summary>
	public bool IsInputBlocked => m_isShaking;

	/// <summary>The page hosting this pad, if any.</summary>
	public Page? OwnerPage
	{
		get
		{
			Element? element = this;
			// Walks up the parent chain. Returns null if the pad is not attached under a Page.
			while (element != null && element is not Page)
			{
				element = element.Parent;
			}

			return element as Page;
		}
	}

	/// <summary>Applies a keyboard command (hardware keyboard handler entry point).</summary>
	public bool HandleKey(PinKeyCommand command, int digit)
	{
		// Both the on-screen keys and the hardware keyboard come through here, so one check blocks
		// both while the shake runs. Returns false so the keyboard handler knows the key was not
		// used.
		if (m_isShaking)
		{
			return false;
		}

		if (command == PinKeyCommand.Digit)
		{
			DigitPressed?.Invoke(this, digit);
		}
		else
		{
			EraseRequested?.Invoke(this, EventArgs.Empty);
		}

		return true;
	}

	/// <summary>
	/// Shows the error text and plays the horizontal shake once. Further input is
	/// blocked while the shake runs and the dots show the error state until it is over,
	/// so a wrong PIN gets visible feedback before the prompt resets.
	/// </summary>
	public async Task ShowErrorAsync(string? text)
	{
		// A second error during a shake is dropped, and its text is not shown.
		if (m_isShaking)
		{
			return;
		}

		// Set before ApplyDots, because ApplyDots reads the flag to choose the Error state.
		m_isShaking = true;
		ApplyErrorText(text);
		// Show the error state on the dots for the whole shake.
		ApplyDots();

		var stopwatch = Stopwatch.StartNew();
		try
		{
			for (var index = 0; index < ShakeOffsets.Length; index++)
			{
				var remaining = ShakeDurationMs - (int)stopwatch.ElapsedMilliseconds;
				// Spreads the time left evenly over the steps still to play, so the shake ends
				// near ShakeDurationMs even if earlier steps ran late. The first step gets 400 / 6
				// = 66 ms. Math.Max keeps each step at least 1 ms, because a late step makes
				// remaining zero or negative and the cast to uint would wrap it.
				var stepDuration = (uint)Math.Max(1, remaining / (ShakeOffsets.Length - index));
				await DotsRow.TranslateToAsync(ShakeOffsets[index], 0, stepDuration, Easing.Linear);
			}

			// Pads out to the full ShakeDurationMs if the steps finished early, so input stays
			// blocked for at least that long.
			var waitMilliseconds = ShakeDurationMs - (int)stopwatch.ElapsedMilliseconds;
			if (waitMilliseconds > 0)
			{
				await Task.Delay(waitMilliseconds);
			}
		}
		finally
		{
			DotsRow.TranslationX = 0;
			m_isShaking = false;
			ApplyDots();
		}
	}

	private static void OnDotsChanged(BindableObject bindable, object oldValue, object newValue)
		=> ((PinPadView)bindable).ApplyDots();

	private static void OnErrorTextChanged(BindableObject bindable, object oldValue, object newValue)
		=> ((PinPadView)bindable).ApplyErrorText(newValue as string);

	private void ApplyErrorText(string? text)
	{
		ErrorLabel.Text = text ?? string.Empty;
		ErrorLabel.IsVisible = !string.IsNullOrEmpty(text);
	}

	private static void OnKeysChanged(BindableObject bindable, object oldValue, object newValue)
		=> ((PinPadView)bindable).ApplyKeys();

	private static void OnHintChanged(BindableObject bindable, object oldValue, object newValue)
		=> ((PinPadView)bindable).HintLabel.IsVisible = (bool)newValue;

	private static void OnUiIdPrefixChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		var view = (PinPadView)bindable;
		// A null or empty prefix leaves ids that were already assigned as they are.
		if (newValue is not string prefix || string.IsNullOrEmpty(prefix))
		{
			return;
		}

		for (var digit = 0; digit < view.m_digitKeys.Length; digit++)
		{
			// The index of m_digitKeys equals the key's digit, because the constructor lists Key0
			// through Key9 in order.
			view.AssignId(view.m_digitKeys[digit], $"{prefix}.Digit{digit}");
		}

		view.AssignId(view.EraseKey, prefix + ".Erase");
		view.AssignId(view.ErrorLabel, prefix + ".Error");
		view.AssignId(view.HintLabel, prefix + ".KeyboardHint");
	}

	private void AssignId(Element element, string id)
	{
		// An explicit per-view id always wins.
		if (element.AutomationId == null)
		{
			element.AutomationId = UiIdExtension.Resolve(id);
		}
	}

	private void ApplyKeys()
	{
		foreach (var key in m_digitKeys)
		{
			key.WidthRequest = KeySize;
			key.HeightRequest = KeySize;
			key.FontSize = DigitFontSize;
		}

		EraseKey.WidthRequest = KeySize;
		EraseKey.HeightRequest = KeySize;
		KeysGrid.RowSpacing = KeySpacing;
		KeysGrid.ColumnSpacing = KeySpacing;
	}

	private void ApplyDots()
	{
		// FilledCount comes from the ViewModel and is not limited here. Clamping keeps the loop
		// within the four dots, so a count of 7 fills all four and -1 fills none.
		var filled = Math.Clamp(FilledCount, 0, m_dots.Length);
		for (var index = 0; index < m_dots.Length; index++)
		{
			// While shaking, every dot shows Error whatever FilledCount is.
			var state = m_isShaking ? "Error" : (index < filled ? "Filled" : "Empty");
			VisualStateManager.GoToState(m_dots[index], state);
		}
	}

	private void OnUnloaded(object? sender, EventArgs e)
	{
		// Shake state is not reset here. m_isShaking is cleared by the finally block in
		// ShowErrorAsync.
		PinKeyboardTargets.Unregister(this);
		// Stop a running shake so a reloaded page starts neutral.
		DotsRow.CancelAnimations();
		DotsRow.TranslationX = 0;
	}

	private void OnDigitClicked(object? sender, EventArgs e)
	{
		// The digit is read from the button's one-character text, so each digit key's Text must be
		// exactly its digit.
		if (sender is Button { Text: { Length: 1 } text } && int.TryParse(text, out var digit))
		{
			HandleKey(PinKeyCommand.Digit, digit);
		}
	}

	private void OnEraseClicked(object? sender, EventArgs e) => HandleKey(PinKeyCommand.Erase, 0);
}
