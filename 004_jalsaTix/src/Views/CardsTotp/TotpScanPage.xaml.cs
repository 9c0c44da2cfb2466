/*
 * Runs a QR scanning page for TOTP setup codes. Codes can come from live camera detection, an
 * image file or the clipboard, and all three pass through HandleAsync to the caller-supplied
 * ResultHandler. While a result is being handled, _isHandling blocks any other input. After a
 * success, detection stays off. After an error, the message shows for three seconds and then
 * scanning resumes. Camera permission is checked again on each appearance, and it decides whether
 * the camera view or the denied panel is shown.
 */
using jalsaTix.ItemDataLib.Scanning;
using jalsaTix.Resources;
using jalsaTix.Services.CardsTotp;
using Microsoft.Maui.Controls;
using System.Linq;
using ZXing.Net.Maui;

namespace jalsaTix.Views.CardsTotp;

/// <summary>
/// Modální skener TOTP kódu, sdílený pro přidání 2FA i načtení kódu
/// v detailu existující položky Přihlášení.
/// </summary>
public partial class TotpScanPage : ContentPage
{
	/// <summary>
	/// True while HandleAsync waits on ResultHandler and the error message, so further detections
	/// and button taps are ignored.
	/// </summary>
	private bool _isHandling;
	/// <summary>
	/// Result of the latest permission check; gates whether detection may resume and whether the
	/// hint is visible.
	/// </summary>
	private bool _cameraGranted;

	/// <summary>
	/// Rozhodne o nalezeném kódu. Vrací <c>null</c> pro úspěch (stránka se
	/// zavře), jinak chybovou hlášku — stránka ji zobrazí a skenuje dál.
	/// Volá se z hlavního vlákna.
	/// </summary>
	public Func<CodeSourceResult, bool, Task<string>>? ResultHandler { get; set; }

	/// <summary>
	/// Obrazovka Přidat ručně — volitelná; bez nastavení tlačítko nic neudělá.
	/// </summary>
	public Func<Task>? ManualHandler { get; set; }

	public TotpScanPage(TotpScanPageMode mode)
	{
		InitializeComponent();

		// Stránka nese vlastní hlavičku (✕ + nadpis), systémový NavigationBar
		// by ji zdvojoval.
		NavigationPage.SetHasNavigationBar(this, false);
		// The bottom bar of alternative input buttons appears only in Full mode.
		BottomBar.IsVisible = mode == TotpScanPageMode.Full;

		// Only single QR results are requested, so OnBarcodesDetected reads just the first result.
		CameraView.Options = new BarcodeReaderOptions
		{
			Formats = BarcodeFormat.QrCode,
			AutoRotate = true,
			Multiple = false,
			TryHarder = true,
		};
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		// Rechecked on every appearance, so returning from system settings with permission granted
		// shows the camera without reopening the page.
		await EnsureCameraAsync();
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		// OnAppearing re-enables detection through EnsureCameraAsync.
		CameraView.IsDetecting = false;
	}

	protected override bool OnBackButtonPressed()
	{
		// Returning true suppresses the default back navigation; closing goes through
		// ClosePageAsync instead.
		_ = ClosePageAsync();
		return true;
	}

	private async Task EnsureCameraAsync()
	{
		// Starts as Denied so that a thrown exception leaves the page showing the denied panel.
		PermissionStatus status = PermissionStatus.Denied;
		try
		{
			status = await Permissions.CheckStatusAsync<Permissions.Camera>();
			if (status != PermissionStatus.Granted)
			{
				status = await Permissions.RequestAsync<Permissions.Camera>();
			}
		}
		catch (Exception)
		{
			// Permissions.RequestAsync je jeden ze známých padacích bodů na
			// MAUI; nespadneme a prostě ukážeme stav zamítnutí.
		}

		_cameraGranted = status == PermissionStatus.Granted;
		CameraView.IsVisible = _cameraGranted;
		ViewfinderFrame.IsVisible = _cameraGranted;
		HintLabel.IsVisible = _cameraGranted;
		CameraDeniedPanel.IsVisible = !_cameraGranted;
		// Does not restart detection if a result is still being handled when the page reappears.
		CameraView.IsDetecting = _cameraGranted && !_isHandling;
	}

	private async void OnBarcodesDetected(object? sender, BarcodeDetectionEventArgs e)
	{
		// Detection events may arrive off the main thread; this is a quick filter, and HandleAsync
		// checks the flag again on the main thread.
		if (_isHandling || e.Results.Length == 0)
		{
			return;
		}
		string? content = e.Results[0].Value;
		if (string.IsNullOrEmpty(content))
		{
			return;
		}

		await MainThread.InvokeOnMainThreadAsync(() =>
			HandleAsync(new CodeSourceResult(CodeSourceStatus.Found, [], content)));
	}

	private async Task HandleAsync(CodeSourceResult result, bool fromClipboard = false, ClipboardReadToken? token = null)
	{
		if (_isHandling || ResultHandler == null)
		{
			return;
		}
		// A cancelled source, such as a dismissed picker, returns without calling the handler or
		// showing a message.
		if (result.Status == CodeSourceStatus.Cancelled)
		{
			return;
		}

		_isHandling = true;
		CameraView.IsDetecting = false;
		bool succeeded = false;
		try
		{
			string? error = await ResultHandler(result, fromClipboard);
			if (error == null)
			{
				succeeded = true;
				// The clipboard is cleared only after success, and only if its content still
				// matches what the token captured when it was read.
				if (fromClipboard && token is { } captured)
				{
					await ClipboardCodeSource.ClearIfUnchangedAsync(captured);
				}
				return;
			}
			await ShowMessageAsync(error);
		}
		finally
		{
			_isHandling = false;
			// For example, an error with the camera granted leaves succeeded false, so detection
			// resumes; a success keeps it off.
			CameraView.IsDetecting = _cameraGranted && !succeeded;
		}
	}

	private async Task ShowMessageAsync(string message)
	{
		HintLabel.Text = message;
		HintLabel.IsVisible = true;
		if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("DangerText", out object? red) == true
			&& red is Microsoft.Maui.Graphics.Color dangerColor)
		{
			HintLabel.TextColor = dangerColor;
		}
		// HandleAsync awaits this delay, so new input stays blocked for the full three seconds.
		await Task.Delay(TimeSpan.FromSeconds(3));
		HintLabel.Text = AppResource.TotpScanHint;
		if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("TextColor", out object? normal) == true
			&& normal is Microsoft.Maui.Graphics.Color dimmedColor)
		{
			HintLabel.TextColor = dimmedColor;
		}
		// The hint is hidden again when the camera is denied, because the denied panel takes its
		// place.
		HintLabel.IsVisible = _cameraGranted;
	}

	private async void OnFromImageClicked(object? sender, EventArgs e)
	{
		if (_isHandling)
		{
			return;
		}
		CodeSourceResult result = await CodeCaptureService.FromFileAsync(CodeScanTarget.Totp);
		await HandleAsync(result);
	}

	private async void OnPasteLinkClicked(object? sender, EventArgs e)
	{
		if (_isHandling)
		{
			return;
		}
		(CodeSourceResult result, ClipboardReadToken token) =
			await ClipboardCodeSource.ReadAsync(CodeScanTarget.Totp);
		await HandleAsync(result, fromClipboard: true, token);
	}

	private async void OnManualClicked(object? sender, EventArgs e)
	{
		// Does nothing when no handler is set.
		if (ManualHandler != null)
		{
			await ManualHandler();
		}
	}

	private void OnOpenSettingsClicked(object? sender, EventArgs e)
	{
		AppInfo.ShowSettingsUI();
	}

	private async void OnCloseClicked(object? sender, EventArgs e)
	{
		await ClosePageAsync();
	}

	private async Task ClosePageAsync()
	{
		// The page may be shown modally or pushed, so it pops whichever stack contains it, without
		// animation; if neither contains it, nothing happens.
		if (Navigation.ModalStack.Contains(this))
		{
			await Navigation.PopModalAsync(false);
		}
		else if (Navigation.NavigationStack.Contains(this))
		{
			await Navigation.PopAsync(false);
		}
	}
}
