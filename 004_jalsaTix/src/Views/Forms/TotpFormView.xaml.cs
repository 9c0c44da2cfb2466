/*
 * Code-behind for the TOTP record form: it keeps the pickers, the advanced block and the secret
 * toggle in step with a TotpFormViewModel, and it turns scan results into form data. Bind must run
 * before most actions, because every handler returns early while no view model is attached.
 * Changes to view model properties reach the view through OnViewModelPropertyChanged, and picker
 * selections flow back through the Changed handlers, with _isSyncing keeping the two directions
 * apart. Screen, image, link, paste and dropped-image input all lead into ApplyResultAsync or
 * ApplyStepAsync. Those methods fill the account, show a status message or start a migration
 * import.
 */
using jalsaTix.Resources;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.CardsTotp;
using jalsaTix.Services.Forms;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Scanning;
using jalsaTix.ItemDataLib.Totp;
using jalsaTix.ViewModels.Forms;
using jalsaTix.Views.CardsTotp;

namespace jalsaTix.Views.Forms;

/// <summary>
/// Форма TOTP: способы добавления, ручной ввод и режим редактирования.
/// В режиме редактирования секрет раскрывается кнопкой после проверки PIN.
/// </summary>
public partial class TotpFormView : ContentView, IRecordFormView
{
    /// <summary>
    /// Set by Bind. While it is null, the event handlers and sync methods do nothing.
    /// </summary>
    private TotpFormViewModel? _viewModel;
    private Page? _host;
    /// <summary>
    /// True only while SyncPickers assigns picker items and selections, so the picker Changed
    /// handlers do not write those programmatic values back into the view model.
    /// </summary>
    private bool _isSyncing;
    /// <summary>
    /// Shared by RunMethodAsync and OnPasteSecretClicked, so a second tap cannot start another
    /// capture or clipboard read while one is still running.
    /// </summary>
    private bool _isScanRunning;
    private const string SecretMaskPlaceholder = "●●●●";

    public TotpFormView()
    {
        InitializeComponent();
        // Android gets its own image-method hint, and every other platform gets the Windows text.
        ImageHintLabel.Text = DeviceInfo.Platform == DevicePlatform.Android
            ? AppResource.TotpMethodImageHintAndroid
            : AppResource.TotpMethodImageHintWin;
        // The method tiles depend only on the platform, not on the view model, so they are laid
        // out once here, before any Bind.
        ApplyScanMethods();
        AutomationNameHelper.SetName(PasteSecretButton, AppResource.TotpPaste);
        AutomationNameHelper.SetName(ButtonScreen, AppResource.TotpMethodScreen);
        AutomationNameHelper.SetName(ButtonImage, AppResource.TotpMethodImage);
        AutomationNameHelper.SetName(ButtonCamera, AppResource.TotpMethodCamera);
        AutomationNameHelper.SetName(ButtonLink, AppResource.TotpMethodLink);
        // Gives the Advanced button its collapsed label and accessible name before a view model
        // exists. SyncAdvanced later replaces them with the real state.
        UpdateAdvancedButton(false);
        // Рамка поля секрета отражает фокус его поля ввода.
        SecretEntry.Focused += (_, _) => SecretField.NotifyFocusChanged(true);
        SecretEntry.Unfocused += (_, _) => SecretField.NotifyFocusChanged(false);
    }

    /// <summary>Хост карточки.</summary>
    public Page? Host
    {
        get => _host;
        set => _host = value;
    }

    /// <summary>Привязывает VM и калибрует пикеры по её значениям.</summary>
    public void Bind(TotpFormViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // Unsubscribes from the previous view model, so after a rebind the old model's property
        // and focus events no longer drive this view.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.FocusFieldRequested -= OnFocusFieldRequested;
        }

        _viewModel = viewModel;
        BindingContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        viewModel.FocusFieldRequested += OnFocusFieldRequested;
        // The sync calls run after subscribing, so the controls show the new model's current
        // values at once instead of waiting for the next change.
        SyncPickers();
        SyncAdvanced();
        ApplyEditMode(viewModel);
    }

    private void ApplyEditMode(TotpFormViewModel viewModel)
    {
        var isEdit = viewModel.IsEditMode;
        // Paste is offered only for a new record, and the reveal toggle only when editing an
        // existing one.
        PasteSecretButton.IsVisible = !isEdit;
        ToggleSecretButton.IsVisible = isEdit;
        if (!isEdit)
        {
            return;
        }

        // Редактирование: способы и «или» не нужны.
        HideMethods();
        SyncSecretToggle();
    }

    private void SyncSecretPlaceholder()
    {
        // The dot mask is shown only in edit mode while the secret field is Masked. A new record,
        // or a revealed secret, gets the normal secret label with a trailing asterisk.
        var masked = _viewModel?.IsEditMode == true
            && _viewModel.SecretField?.Mode == SecretFieldMode.Masked;
        SecretEntry.Placeholder = masked
            ? SecretMaskPlaceholder
            : AppResource.NewTOTPPageSecret + " *";
    }

    internal void HideMethods()
    {
        MethodsGrid.IsVisible = false;
        OrManualRow.IsVisible = false;
        ScanStatusLabel.IsVisible = false;
    }

    /// <summary>Применяет местные метрики полей к общему числу suite.</summary>
    public void ApplyMetrics(FormMetrics metrics)
    {
        // All six frames get the corner radius and padding, but only Issuer and Account get height
        // and font size through their frame.
        var everyField = new[]
        {
            IssuerField, AccountField, SecretField,
            AlgorithmField, DigitsField, PeriodField
        };
        foreach (var frame in new[] { IssuerField, AccountField })
        {
            frame.FieldHeight = metrics.FieldHeight;
            frame.FieldFontSize = metrics.FieldFontSize;
        }

        foreach (var frame in everyField)
        {
            frame.FieldCornerRadius = metrics.FieldCornerRadius;
        }

        // Высота и шрифт поля секрета задаются самому полю ввода.
        SecretEntry.HeightRequest = metrics.FieldHeight;
        SecretEntry.FontSize = metrics.FieldFontSize;

        // Larger corners get more inner padding so text keeps clear of the curve. For example,
        // radius 12 gives padding 14, and radius 8 gives 12.
        var padding = metrics.FieldCornerRadius >= 10d ? 14d : 12d;
        foreach (var frame in everyField)
        {
            frame.HorizontalPadding = padding;
        }

        // Both buttons keep at least the minimum touch-target height, even when the field height
        // is smaller.
        PasteSecretButton.MinimumHeightRequest = metrics.MinTouchTarget;
        AdvancedButton.MinimumHeightRequest = metrics.MinTouchTarget;
        AlgorithmPicker.HeightRequest = metrics.FieldHeight;
        DigitsPicker.HeightRequest = metrics.FieldHeight;
        PeriodPicker.HeightRequest = metrics.FieldHeight;
    }

    /// <summary>Открытие записи переносит первый фокус на «Имя».</summary>
    public void FocusFirstField() => IssuerEntry.Focus();

    /// <summary>Ключ поля в фокусе; пикеры не учитываются.</summary>
    public string? GetFocusedFieldKey()
    {
        // Maps focus to the keys that FocusField accepts. The account entry reports "text", and a
        // focused picker or no focus gives null.
        if (IssuerEntry.IsFocused)
        {
            return "issuer";
        }

        if (AccountEntry.IsFocused)
        {
            return "text";
        }

        return SecretEntry.IsFocused ? "secret" : null;
    }

    /// <summary>Восстановление фокуса после перестроения формы.</summary>
    public void FocusField(string key)
    {
        // Any key other than "text" or "secret", including "issuer" and unknown keys, falls back
        // to the Issuer entry.
        switch (key)
        {
            case "text": AccountEntry.Focus(); break;
            case "secret": SecretEntry.Focus(); break;
            default: IssuerEntry.Focus(); break;
        }
    }

    /// <summary>Модель просит поле сама (ввод в заголовок карточки).</summary>
    private void OnFocusFieldRequested(object? sender, string key) => FocusField(key);

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(TotpFormViewModel.Algorithm):
            case nameof(TotpFormViewModel.Digits):
            case nameof(TotpFormViewModel.Period):
            case nameof(TotpFormViewModel.PeriodOptions):
                // The picker items depend on PeriodOptions too, so a change of options rebuilds
                // and reselects the period list.
                SyncPickers();
                break;
            case nameof(TotpFormViewModel.IsAdvancedExpanded):
                SyncAdvanced();
                break;
            case nameof(TotpFormViewModel.SecretToggleText):
            case nameof(TotpFormViewModel.SecretInput):
                SyncSecretToggle();
                break;
            case nameof(TotpFormViewModel.KeyCheckKind):
            case nameof(TotpFormViewModel.KeyCheckText):
            // An empty property name, the INotifyPropertyChanged signal that every property
            // changed, also refreshes the key-check help text and the toggle state.
            case "":
                // Текст проверки ключа попадает в подсказку: его озвучивает
                // средство чтения с экрана.
                AutomationProperties.SetHelpText(
                    KeyCheckLabel, _viewModel?.KeyCheckText ?? string.Empty);
                // Состояние кнопки отражается и в её имени.
                SyncSecretToggle();
                break;
        }
    }

    private void SyncSecretToggle()
    {
        // The toggle and the masked placeholder exist only in edit mode, so nothing is updated for
        // a new record.
        if (_viewModel is not { IsEditMode: true } viewModel)
        {
            return;
        }

        AutomationNameHelper.SetName(ToggleSecretButton, viewModel.SecretToggleText);
        SyncSecretPlaceholder();
    }

    private async void OnToggleSecretClicked(object? sender, EventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        var host = GetParentPage();
        // The view model decides whether to reveal or hide. It calls this delegate to ask for the
        // PIN check, and only a Passed result counts as permission.
        await _viewModel.ToggleSecretAsync(async () =>
        {
            // Without a parent page the PIN prompt cannot be shown, so permission is refused
            // without asking.
            var allowed = host != null && await PinGateService.RequireAsync(
                host, AppResource.TotpKeyShowPrompt) == PinGateResult.Passed;
            return allowed;
        });
    }

    private void OnAdvancedClicked(object? sender, EventArgs e)
    {
        if (_viewModel is not null)
        {
            // Only the view model flag is flipped here. The block and button update through the
            // IsAdvancedExpanded notification, which calls SyncAdvanced.
            _viewModel.IsAdvancedExpanded = !_viewModel.IsAdvancedExpanded;
        }
    }

    private void SyncAdvanced()
    {
        var expanded = _viewModel?.IsAdvancedExpanded ?? false;
        AdvancedBlock.IsVisible = expanded;
        UpdateAdvancedButton(expanded);
    }

    private void UpdateAdvancedButton(bool expanded)
    {
        AdvancedButton.Text = $"{AppResource.TotpAdvanced} {(expanded ? "▾" : "▸")}";
        AutomationNameHelper.SetName(
            AdvancedButton,
            $"{AppResource.TotpAdvanced}, {(expanded ? AppResource.StateExpanded : AppResource.StateCollapsed)}");
    }

    private void SyncPickers()
    {
        if (_viewModel is not { } viewModel)
        {
            return;
        }

        _isSyncing = true;
        try
        {
            // Текст пикеров — отображаемые имена; порядок = порядок значений.
            if (AlgorithmPicker.ItemsSource is null)
            {
                AlgorithmPicker.ItemsSource = AlgorithmNames;
                DigitsPicker.ItemsSource = DigitsOptions
                    .Select(d => d.ToString(System.Globalization.CultureInfo.CurrentCulture))
                    .ToArray();
            }

            // The selected index is the enum's numeric value, so AlgorithmNames must list the
            // names in TotpAlgorithm value order. OnAlgorithmChanged casts back the same way.
            AlgorithmPicker.SelectedIndex = (int)viewModel.Algorithm;
            // A digit count that is not in DigitsOptions gives -1, which leaves the picker with no
            // selection.
            DigitsPicker.SelectedIndex = Array.IndexOf(DigitsOptions, viewModel.Digits);

            var periods = viewModel.PeriodOptions;
            var labels = periods
                .Select(p => string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    AppResource.TotpPeriodValue, p))
                .ToArray();
            // The period labels are replaced only when their text differs, so an unchanged list is
            // not reassigned on every sync.
            if (PeriodPicker.ItemsSource is not string[] current
                || !current.SequenceEqual(labels))
            {
                PeriodPicker.ItemsSource = labels;
            }

            // As with digits, a period that is not in the options gives index -1 and no selection.
            PeriodPicker.SelectedIndex = periods.ToList().IndexOf(viewModel.Period);
        }
        finally
        {
            _isSyncing = false;
        }
    }

    private void OnAlgorithmChanged(object? sender, EventArgs e)
    {
        // A negative index, meaning no selection, is ignored, so a cleared picker never pushes a
        // value into the model.
        if (!_isSyncing && _viewModel is not null && AlgorithmPicker.SelectedIndex >= 0)
        {
            _viewModel.Algorithm = (TotpAlgorithm)AlgorithmPicker.SelectedIndex;
        }
    }

    private void OnDigitsChanged(object? sender, EventArgs e)
    {
        if (!_isSyncing && _viewModel is not null && DigitsPicker.SelectedIndex >= 0)
        {
            _viewModel.Digits = DigitsOptions[DigitsPicker.SelectedIndex];
        }
    }

    private void OnPeriodChanged(object? sender, EventArgs e)
    {
        if (_isSyncing || _viewModel is null || PeriodPicker.SelectedIndex < 0)
        {
            return;
        }

        var periods = _viewModel.PeriodOptions;
        // The index is checked against the model's current options, because the picker can still
        // hold an older list with more entries.
        if (PeriodPicker.SelectedIndex < periods.Count)
        {
            _viewModel.Period = periods[PeriodPicker.SelectedIndex];
        }
    }

    // ---- Способы добавления ----

    private static ScanPlatform CurrentScanPlatform =>
        DeviceInfo.Platform == DevicePlatform.Android ? ScanPlatform.Android : ScanPlatform.Windows;

    private void ApplyScanMethods()
    {
        // Перетаскивание плиткой не показывается.
        var methods = ScanMethodDecision
            .Resolve(CodeScanTarget.Totp, CurrentScanPlatform)
            .Where(m => m != ScanMethod.Drop)
            .ToList();

        var tiles = new Dictionary<ScanMethod, Grid>
        {
            [ScanMethod.Screen] = TileScreen,
            [ScanMethod.Image] = TileImage,
            [ScanMethod.Camera] = TileCamera,
            [ScanMethod.Link] = TileLink
        };

        MethodsGrid.RowDefinitions.Clear();
        // Two tiles per row, rounded up. For example, three methods give two rows, and the third
        // method (index 2) goes to row 1, column 0.
        var rows = (methods.Count + 1) / 2;
        for (var i = 0; i < rows; i++)
        {
            MethodsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        foreach (var (method, tile) in tiles)
        {
            var index = methods.IndexOf(method);
            // Tiles for methods that the platform does not offer are hidden and keep no grid
            // position.
            tile.IsVisible = index >= 0;
            if (index >= 0)
            {
                Grid.SetRow(tile, index / 2);
                Grid.SetColumn(tile, index % 2);
            }
        }

        // With no methods left, the whole grid is hidden instead of showing empty rows.
        MethodsGrid.IsVisible = methods.Count > 0;
    }

    private async void OnMethodScreenClicked(object? sender, EventArgs e) =>
        await RunMethodAsync(ScanMethod.Screen);

    private async void OnMethodImageClicked(object? sender, EventArgs e) =>
        await RunMethodAsync(ScanMethod.Image);

    private async void OnMethodCameraClicked(object? sender, EventArgs e) =>
        await RunMethodAsync(ScanMethod.Camera);

    private async void OnMethodLinkClicked(object? sender, EventArgs e) =>
        await RunMethodAsync(ScanMethod.Link);

    private async Task RunMethodAsync(ScanMethod method)
    {
        if (_isScanRunning || _viewModel is null)
        {
            return;
        }

        _isScanRunning = true;
        try
        {
            // Clears any message from an earlier attempt before the new result can set one.
            ClearScanStatus();
            switch (method)
            {
                case ScanMethod.Screen:
                    await ApplyResultAsync(await CodeCaptureService.FromScreenAsync(
                        CodeScanTarget.Totp), fromClipboard: false, null);
                    break;
                case ScanMethod.Image:
                    await ApplyResultAsync(await CodeCaptureService.FromFileAsync(
                        CodeScanTarget.Totp), fromClipboard: false, null);
                    break;
                case ScanMethod.Link:
                    // The clipboard read returns a token with the result, so the clipboard can
                    // later be cleared only if it still holds what was read.
                    var (clip, token) = await ClipboardCodeSource.ReadAsync(CodeScanTarget.Totp);
                    await ApplyResultAsync(clip, fromClipboard: true, token);
                    break;
                case ScanMethod.Camera:
                    await StartCameraScanAsync();
                    break;
            }
        }
        finally
        {
            // Reset in finally, so a failed or thrown capture does not leave every method blocked.
            _isScanRunning = false;
        }
    }

    private async Task ApplyResultAsync(CodeSourceResult result, bool fromClipboard,
        ClipboardReadToken? token)
    {
        var step = TotpScanFlow.Interpret(result, fromClipboard);
        await ApplyStepAsync(step, fromClipboard, token);
    }

    /// <summary>
    /// Применяет шаг сканирования: учётную запись, сообщение или запуск
    /// импорта переноса (TotpScanFlow.StartMigrationImport).
    /// </summary>
    private async Task ApplyStepAsync(TotpScanStep step, bool fromClipboard,
        ClipboardReadToken? token)
    {
        if (_viewModel is null)
        {
            return;
        }

        switch (step.Kind)
        {
            // Silent and Message results return early, so the clipboard is not cleared and the
            // form stays open.
            case TotpScanStepKind.Silent:
                return;
            case TotpScanStepKind.Message:
                SetScanStatus(step.Message);
                return;
            case TotpScanStepKind.Account:
                // A recognized account fills the form. The string tells the view model that the
                // values came from a QR code.
                _viewModel.ApplyAccount(step.Account!, "qr_code");
                break;
            case TotpScanStepKind.Migration:
                // Импорт переноса запускается со страницы-хоста; при отказе
                // показывается сообщение.
                var host = GetParentPage();
                // Without a host page the import cannot start, so the not-TOTP message is shown
                // instead. Otherwise StartMigrationImport returns a message only when it refuses.
                var notice = host is null
                    ? AppResource.TotpQrNotTotp
                    : TotpScanFlow.StartMigrationImport(host, step.MigrationUri!);
                if (notice is not null)
                {
                    SetScanStatus(notice);
                    return;
                }

                break;
        }

        // Буфер очищается, только если его содержимое не изменилось с момента чтения.
        if (fromClipboard && token is { } clip)
        {
            await ClipboardCodeSource.ClearIfUnchangedAsync(clip);
        }

        if (step.Kind == TotpScanStepKind.Migration)
        {
            // Импорт стартовал: форма закрывается без вопроса.
            InlineFormCoordinator.Current.CloseWithoutQuestion();
        }
    }

    /// <summary>
    /// Кнопка «Вставить»: ключ из буфера идёт в поле секрета, прочее
    /// разбирается как результат сканирования.
    /// </summary>
    private async void OnPasteSecretClicked(object? sender, EventArgs e)
    {
        // Uses the same running flag as the scan methods, so pasting and scanning cannot overlap.
        if (_viewModel is not { } viewModel || _isScanRunning)
        {
            return;
        }

        _isScanRunning = true;
        try
        {
            ClearScanStatus();
            var (result, token) = await ClipboardCodeSource.ReadAsync(CodeScanTarget.Totp);
            // An empty clipboard, or one with nothing usable, does nothing and shows no message.
            if (result.Status != CodeSourceStatus.Found
                || string.IsNullOrEmpty(result.Text))
            {
                return;
            }

            // Text that does not look like any TOTP content is taken as a raw secret, trimmed, and
            // placed in the field. The clipboard is left as it is on this path.
            if (ScanResultDecision.ForTotpText(result.Text)
                    .Kind == TotpScanOutcomeKind.NotTotp)
            {
                viewModel.SecretInput = result.Text.Trim();
                return;
            }

            // Text that is recognized, such as an account or migration link, goes through the same
            // step handling as a scan, including the clipboard clear.
            await ApplyStepAsync(TotpScanFlow.Interpret(result, fromClipboard: true),
                fromClipboard: true, token);
        }
        finally
        {
            _isScanRunning = false;
        }
    }

    /// <summary>
    /// Изображение с кодом, перетащенное в форму: распознаётся и применяется
    /// как результат сканирования.
    /// </summary>
    public async Task ApplyDroppedCodeImageAsync(byte[] image)
    {
        // Dropped images do not set _isScanRunning, so they only need a bound view model.
        if (_viewModel is null)
        {
            return;
        }

        ClearScanStatus();
        // Recognition from raw bytes runs behind the busy indicator, and its result is then
        // handled like a file capture, without clipboard handling.
        var result = await AwaitWithBusyIndicatorAsync(
            CodeCaptureService.FromBytesAsync(image, CodeScanTarget.Totp));
        await ApplyResultAsync(result, fromClipboard: false, null);
    }

    /// <summary>Файл отвергнут слоем подачи (не подходит / много файлов).</summary>
    public void ShowDropRejected(string message) => SetScanStatus(message);
}
