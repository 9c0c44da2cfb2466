/*
 * Shows one wide TOTP row and turns its clicks, focus, pointer and menu choices into
 * ActionRequested or RowFocused events that carry the bound TotpRowViewModel, the chosen action
 * and a source element. Focus, hover and menu-open state is written back onto the view model. A
 * static list of weak references to live views lets TryFocusRow find a row by Guid and focus it.
 * Binding-context changes swap the PropertyChanged subscription, which keeps the focus button's
 * automation name current.
 */
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Resources;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.CardsTotp;
using jalsaTix.ViewModels;
using jalsaTix.Views.CardsTotp;
using System.ComponentModel;
using Microsoft.Maui.Controls;
using PlatformButton = Microsoft.UI.Xaml.Controls.Button;
using PlatformXYFocusKeyboardNavigationMode = Microsoft.UI.Xaml.Input.XYFocusKeyboardNavigationMode;

namespace jalsaTix.Views.ItemViews;

/// <summary>
/// Широкая строка TOTP: значок сервиса, Issuer и Account, код и таймер.
/// </summary>
public partial class TotpRowWideView : ContentView
{
	/// <summary>
	/// Weak references keep this list from holding views alive; dead entries are pruned only here
	/// at construction and during TryFocusRow.
	/// </summary>
	private static readonly List<WeakReference<TotpRowWideView>> s_instances = [];

	TotpRowViewModel? _row;

	public event EventHandler<TotpRowActionEventArgs>? ActionRequested;
	public event EventHandler<TotpRowActionEventArgs>? RowFocused;

	public TotpRowWideView()
	{
		InitializeComponent();

		// Past 256 entries dead references are cleared before adding, but live ones stay, so the
		// list can still exceed 256.
		if (s_instances.Count > 256)
			s_instances.RemoveAll(reference => !reference.TryGetTarget(out _));
		s_instances.Add(new WeakReference<TotpRowWideView>(this));

		BindingContextChanged += OnBindingContextChangedCore;
		// Removing the border's tap recognizers means Open comes from FocusButton clicks rather
		// than OnRowTapped.
		ApplyWindowsInteractionCore();
	}

	/// <summary>
	/// Source element for menu and context-menu actions; falls back to the whole view when the
	/// focus button is hidden.
	/// </summary>
	public VisualElement FocusTarget => FocusButton.IsVisible ? FocusButton : this;

	public static bool TryFocusRow(string guid)
	{
		// Walking backwards lets RemoveAt drop dead entries without skipping the next one; the
		// newest loaded match wins.
		for (var index = s_instances.Count - 1; index >= 0; index--)
		{
			if (!s_instances[index].TryGetTarget(out var view)) {
				s_instances.RemoveAt(index);
				continue;
			}

			if (!view.IsLoaded)
				continue;

			if (view._row?.Guid == guid && view.FocusButton.IsVisible)
				return view.FocusButton.Focus();
		}

		return false;
	}

	void ApplyWindowsInteractionCore()
	{
		FocusButton.IsVisible = true;
		foreach (var r in RowBorder.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
			RowBorder.GestureRecognizers.Remove(r);
		// The native button only exists once the control is loaded, so setup is deferred until
		// then.
		if (FocusButton.IsLoaded) ConfigureNativeButton();
		else FocusButton.Loaded += OnFocusButtonLoadedForNativeSetup;
	}

	void ApplyWindowsFocusNameCore(string name)
	{
		AutomationNameHelper.SetName(FocusButton, name);
	}

	void OnBindingContextChangedCore(object? sender, EventArgs e)
	{
		// Unsubscribing first stops a previously bound row from updating this view after the
		// context changes.
		if (_row is not null)
			_row.PropertyChanged -= OnRowPropertyChanged;

		_row = BindingContext as TotpRowViewModel;
		// A context that is not a TotpRowViewModel leaves _row null, so every handler below does
		// nothing.
		if (_row is null)
			return;

		_row.PropertyChanged += OnRowPropertyChanged;
		ApplyWindowsFocusNameCore(_row.AutomationName);
		AutomationNameHelper.SetName(CopyButton, _row.CopyButtonName);
		AutomationNameHelper.SetName(MenuButton, AppResource.RowActionsMenu);
	}

	void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(TotpRowViewModel.AutomationName) && _row is not null)
			ApplyWindowsFocusNameCore(_row.AutomationName);
	}

	void Raise(ItemAction action, VisualElement source)
	{
		if (_row is not null)
			ActionRequested?.Invoke(this, new TotpRowActionEventArgs(_row, action, source));
	}

	void OnRowTapped(object? sender, TappedEventArgs e) => Raise(ItemAction.Open, this);

	void OnRowPointerEntered(object? sender, PointerEventArgs e)
	{
		if (_row is not null) _row.IsPointerOver = true;
	}

	void OnRowPointerExited(object? sender, PointerEventArgs e)
	{
		if (_row is not null) _row.IsPointerOver = false;
	}

	void OnFocusButtonFocused(object? sender, FocusEventArgs e)
	{
		if (_row is null)
			return;

		_row.HasFocus = true;
		RowFocused?.Invoke(this, new TotpRowActionEventArgs(_row, ItemAction.Open, FocusButton));
	}

	void OnFocusButtonUnfocused(object? sender, FocusEventArgs e)
	{
		if (_row is not null) _row.HasFocus = false;
	}

	void OnFocusButtonClicked(object? sender, EventArgs e) => Raise(ItemAction.Open, FocusButton);
	void OnCopyButtonClicked(object? sender, EventArgs e) => Raise(ItemAction.CopyTotp, CopyButton);

	async void OnMenuButtonClicked(object? sender, EventArgs e)
	{
		if (_row is null)
			return;

		// The local copy makes the chosen action target the row the menu was opened for, even if
		// the binding context changes during the await.
		var row = _row;
		row.IsMenuOpen = true;
		ItemAction? action;
		try {
			action = await ActionMenuPresenter.ShowAsync(
				MenuButton,
				TotpMenuActions.ForRow(row.IsKeyValid));
		} finally {
			// Runs even if ShowAsync throws, so the row is never left marked as having an open
			// menu.
			row.IsMenuOpen = false;
		}

		// A null result, such as a dismissed menu, raises nothing.
		if (action is { } selected)
			ActionRequested?.Invoke(this, new TotpRowActionEventArgs(row, selected, FocusTarget));
	}

	void OnContextMenuCopy(object? sender, EventArgs e) => Raise(ItemAction.CopyTotp, FocusTarget);
	void OnContextMenuDetails(object? sender, EventArgs e) => Raise(ItemAction.Details, FocusTarget);
	void OnContextMenuDelete(object? sender, EventArgs e) => Raise(ItemAction.Delete, FocusTarget);

	void OnFocusButtonLoadedForNativeSetup(object? sender, EventArgs e)
	{
		// Unsubscribing keeps the native setup to a single run.
		FocusButton.Loaded -= OnFocusButtonLoadedForNativeSetup;
		ConfigureNativeButton();
	}

	void ConfigureNativeButton()
	{
		// Applies only when the platform view is a WinUI Button: arrow keys move focus between
		// elements and the system focus visuals are turned off.
		if (FocusButton.Handler?.PlatformView is PlatformButton nativeButton)
		{
			nativeButton.XYFocusKeyboardNavigation = PlatformXYFocusKeyboardNavigationMode.Enabled;
			nativeButton.UseSystemFocusVisuals = false;
		}
	}
}
