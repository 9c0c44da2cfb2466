/*
 * Hosts PIN entry for first-time setup or a PIN change in settings, with all PIN logic in
 * PinSetupViewModel. The constructor builds the view model, then hands it the keypad's error
 * display and a yes/no fingerprint prompt. Keypad and cancel events forward to the view model, and
 * layout changes resize the pad. In setup flow the navigation bar is hidden and hardware back goes
 * to AuthSystemBack.
 */
using jalsaTix.Services.Auth.Flow;
using jalsaTix.ViewModels.Auth;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Resources;

namespace jalsaTix.Views;

/// <summary>
/// Setup PIN или смена PIN в настройках.
/// </summary>
public partial class PinSettingPage : ContentPage
{
	private readonly AuthFlowContext m_context;

	private readonly PinSetupViewModel m_viewModel;

	public PinSettingPage(
		PinSetupContext setupContext,
		AuthFlowContext? context = null)
	{
		m_context = AuthFlowContext.OrProduction(context);

		m_viewModel = new PinSetupViewModel(m_context, setupContext);

		// Must run before BrandFrame and Pad are touched, since those XAML elements are created
		// here.
		InitializeComponent();
		BindingContext = m_viewModel;

		BrandFrame.FlowContext = m_context;
		BrandFrame.ShowBrandPanel = m_viewModel.IsSetupFlow;

		m_viewModel.ErrorPresenter = Pad.ShowErrorAsync;
		m_viewModel.FingerprintQuestion = AskFingerprintAsync;

		if (m_viewModel.IsSetupFlow)
		{
			NavigationPage.SetHasNavigationBar(this, false);
			NavigationPage.SetHasBackButton(this, false);
		}

		// Applies the frame's current layout once at construction; OnLayoutChanged handles later
		// switches.
		ApplyLayout(BrandFrame.CurrentLayout);
	}

	protected override bool OnBackButtonPressed()
	{
		// Outside setup flow this returns false, so default back navigation proceeds.
		return m_viewModel.IsSetupFlow
			&& AuthSystemBack.OnBackOnRootSetupScreen(m_context);
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		m_viewModel.OnShown();
	}

	private async void OnDigitPressed(
		object? sender,
		int digit)
	{
		await m_viewModel.PressDigitAsync(digit, this);
	}

	private void OnEraseRequested(
		object? sender,
		EventArgs e)
	{
		m_viewModel.Erase();
	}

	private async void OnCancelClicked(
		object? sender,
		EventArgs e)
	{
		await m_viewModel.CancelAsync(this);
	}

	private void OnLayoutChanged(
		object? sender,
		AuthLayout layout)
	{
		ApplyLayout(layout);
	}

	private void ApplyLayout(AuthLayout layout)
	{
		// TwoColumn gets a 48 top margin and bigger keys (84 vs 72).
		var horizontal = layout == AuthLayout.TwoColumn;

		ContentRoot.Margin = horizontal
			? new Thickness(0, 48, 0, 0)
			: new Thickness(0);

		Pad.KeySize = horizontal ? 84 : 72;
		Pad.KeySpacing = horizontal ? 14 : 10;
		Pad.DigitFontSize = horizontal ? 35 : 30;
	}

	private Task<bool> AskFingerprintAsync()
	{
		// Resolves true when the user picks the Yes button.
		return DisplayAlertAsync(
			AppResource.DetectFingerprintTitle,
			AppResource.DetectFingerprintDesc,
			AppResource.AnswerYes,
			AppResource.AnswerNo);
	}
}
