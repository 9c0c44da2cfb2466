/*
 * Drives the edit form for a discount card, working on the DiscountCardDetailViewModel handed to
 * Bind. Bind must run before anything else works, because every handler returns early while
 * _viewModel is null. A card number can be typed, read by the camera, read from a file or the
 * screen, or read from a dropped image. Each of these paths ends in a view-model call, a barcode
 * preview refresh and RaiseAllProperties. The card photo can be picked, generated, dropped or
 * removed, and each action writes Item.CardPhoto and Item.CardPhotoSource before the preview is
 * redrawn. The shared _isBinding flag stops picker and number handlers from reacting to values
 * that Bind itself sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using CommunityToolkit.Maui.Extensions;
using jalsaTix.Resources;
using jalsaTix.ItemDataLib.Scanning;
using jalsaTix.Services;
using jalsaTix.Services.Accessibility;
using jalsaTix.Services.CardsTotp;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Services.Vault;
using jalsaTix.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using static jalsaTix.Services.StoreRecognitionService;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.Windows;

namespace jalsaTix.Views.Forms
{
    public partial class DiscountCardFormView : ContentView, IRecordFormView
    {
        /// <summary>
        /// Each form creates its own service instances here, and the same instances are reused for
        /// the life of the view.
        /// </summary>
        private readonly StoreRecognitionService _storeRecognitionService = new();
        private readonly CardPhotoService _cardPhotoService = new();
        private readonly CardDesignService _cardDesignService = new();
        /// <summary>
        /// Holds the stores last loaded by InitializeStorePicker, in service order. The picker
        /// shows only names, so a selection is mapped back to a StoreInfo through this list.
        /// </summary>
        private List<StoreInfo> _stores = new();
        /// <summary>
        /// Set only by Bind. While it is null, the handlers that check it return at once.
        /// </summary>
        private DiscountCardDetailViewModel? _viewModel;
        /// <summary>
        /// The page set by the owner. GetParentPage prefers it to walking the visual tree.
        /// </summary>
        private Page? _host;
        /// <summary>
        /// True only while Bind runs. It stops StorePicker_SelectedIndexChanged and
        /// CardNumber_TextChanged from treating values set during binding as user edits.
        /// </summary>
        private bool _isBinding;
        /// <summary>
        /// Makes AttachPlatformDrop idempotent, so the drop zones are registered at most once per
        /// instance.
        /// </summary>
        private bool _windowsFileDropAttached;

        public DiscountCardFormView()
        {
            InitializeComponent();

            // Drop zones and scan links are set up here, before any view model exists. The drop
            // callbacks check _viewModel themselves, and the scan links depend only on the
            // platform.
            AttachPlatformDrop();
            ApplyScanMethods();

            AutomationNameHelper.SetName(ScanBarcodeButton, AppResource.DiscountCardScan);

            // The entry's focus changes are passed to NumberField so it can show its focus state
            // for the inner entry.
            CardNumberEntry.Focused += (_, _) => NumberField.NotifyFocusChanged(true);
            CardNumberEntry.Unfocused += (_, _) => NumberField.NotifyFocusChanged(false);
        }

        /// <summary>
        /// Registers this form's drop zones: the card preview accepts card photos, while the
        /// number field (with its error slot) and the scan row accept code images to decode.
        /// </summary>
        private void AttachPlatformDrop()
        {
            // A second call returns here, so handlers are not attached twice to the same zones.
            if (_windowsFileDropAttached)
                return;
            _windowsFileDropAttached = true;

            // The predicate passed to Attach reports whether the vault is unlocked, and it is read
            // again at each call rather than fixed once. A rejected photo drop is sent to a popup,
            // while a rejected code drop is shown in the scan status label.
            WindowsFileDropService.Attach(
                CardPreviewHost,
                DropTargetKind.DiscountCardImage,
                () => !VaultLockService.IsLocked,
                ApplyDroppedCardPhotoAsync,
                OnDroppedPhotoRejected);

            // Code drops: number field with its error slot and the scan button row, never the scan status.
            foreach (View codeDropZone in new View[] { NumberField, ScanMethodsRow })
            {
                // The lambda unwraps DroppedFileContent into its raw bytes, because
                // ApplyDroppedCodeImageAsync takes only a byte array.
                WindowsFileDropService.Attach(
                    codeDropZone,
                    DropTargetKind.CodeImage,
                    () => !VaultLockService.IsLocked,
                    async content => await ApplyDroppedCodeImageAsync(content.Content),
                    OnDroppedCodeRejected);
            }
        }

        #region IRecordFormView

        public Page? Host
        {
            get => _host;
            set => _host = value;
        }

        /// <summary>
        /// Sets the view model and then fills the picker and both previews from it. The try/finally
        /// clears _isBinding even if one of these steps throws, so later user edits are not
        /// ignored.
        /// </summary>
        public void Bind(DiscountCardDetailViewModel viewModel)
        {
            _isBinding = true;
            try
            {
                _viewModel = viewModel;
                BindingContext = viewModel;

                InitializeStorePicker();
                UpdateBarcodePreview();
                UpdateCardPhotoPreview();
            }
            finally
            {
                _isBinding = false;
            }
        }

        /// <summary>
        /// Copies the shared metrics onto each field. Only NameField gets height and font size
        /// through its own properties; the card number gets them on its inner entry instead.
        /// </summary>
        public void ApplyMetrics(FormMetrics metrics)
        {
            NameField.FieldHeight = metrics.FieldHeight;
            NameField.FieldFontSize = metrics.FieldFontSize;
            NameField.FieldCornerRadius = metrics.FieldCornerRadius;
            NumberField.FieldCornerRadius = metrics.FieldCornerRadius;
            StoreField.FieldCornerRadius = metrics.FieldCornerRadius;

            CardNumberEntry.HeightRequest = metrics.FieldHeight;
            CardNumberEntry.FontSize = metrics.FieldFontSize;
            // The horizontal padding follows the corner radius. For example, a radius of 12 gives
            // padding 14, and a radius of 8 gives padding 12.
            double numericPadding = metrics.FieldCornerRadius >= 10 ? 14 : 12;
            NameField.HorizontalPadding = numericPadding;
            NumberField.HorizontalPadding = numericPadding;
            StoreField.HorizontalPadding = numericPadding;

            ScanBarcodeButton.WidthRequest = metrics.FieldButtonVisualSize;
            ScanBarcodeButton.HeightRequest = metrics.FieldButtonVisualSize;
        }

        public void FocusFirstField()
        {
            NameEntry.Focus();
        }

        /// <summary>
        /// Returns "text" for the name entry and "cardNumber" for the number entry, and null when
        /// neither has focus. These keys are the ones FocusField accepts.
        /// </summary>
        public string? GetFocusedFieldKey()
        {
            if (NameEntry.IsFocused)
                return "text";
            if (CardNumberEntry.IsFocused)
                return "cardNumber";
            return null;
        }

        /// <summary>
        /// Any key other than "cardNumber", including an unknown one or null, moves focus to the
        /// name entry.
        /// </summary>
        public void FocusField(string key)
        {
            if (key == "cardNumber")
                CardNumberEntry.Focus();
            else
                NameEntry.Focus();
        }

        /// <summary>
        /// Needed for alerts, action sheets and modal navigation. When it returns null, the callers
        /// leave without showing anything.
        /// </summary>
        private Page? GetParentPage()
        {
            if (Host != null)
                return Host;

            // Walks up the logical parents until the first Page is found. It returns null if the
            // view is not yet attached to a page.
            Element? parent = Parent;
            while (parent != null)
            {
                if (parent is Page page)
                    return page;
                parent = parent.Parent;
            }

            return null;
        }

        #endregion

        #region Store Picker

        /// <summary>
        /// Index 0 is always the localized "Other" entry, and the store names follow it sorted
        /// alphabetically. For example, stores B, A and C appear as Other, A, B, C, so store A gets
        /// index 1.
        /// </summary>
        private void InitializeStorePicker()
        {
            if (_viewModel == null)
                return;

            _stores = _storeRecognitionService.GetAllStores();
            StorePicker.Items.Clear();

            string otherOption = AppResource.Other;
            StorePicker.Items.Add(otherOption);

            foreach (StoreInfo store in _stores.OrderBy(s => s.Name))
            {
                StorePicker.Items.Add(store.Name);
            }

            // The current store is matched by name. If that name is not in the list, the picker
            // falls back to "Other" instead of keeping a stale selection.
            if (_viewModel.StoreInfo != null)
            {
                int storeIndex = StorePicker.Items.IndexOf(_viewModel.StoreInfo.Name);
                StorePicker.SelectedIndex = storeIndex >= 0 ? storeIndex : 0;
            }
            else
            {
                StorePicker.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Skipped while binding or scanning, because those paths set the store themselves and
        /// refresh the view model afterwards.
        /// </summary>
        private async void StorePicker_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_isBinding || _viewModel == null || _viewModel.IsScanning)
                return;

            // Index 0 ("Other") and -1 (no selection) both clear the store, and the barcode
            // preview is refreshed from the view model.
            if (StorePicker.SelectedIndex <= 0)
            {
                _viewModel.SelectStore(null);
                UpdateBarcodePreview();
                _viewModel.RaiseAllProperties();
                return;
            }

            // The name is mapped back through _stores, so the first store in service order with
            // that name is used. If no store matches, nothing changes.
            string? selectedStoreName = StorePicker.Items[StorePicker.SelectedIndex];
            StoreInfo? selectedStore = _stores.FirstOrDefault(s => s.Name == selectedStoreName);

            if (selectedStore == null)
                return;

            _viewModel.SelectStore(selectedStore);
            // The item text is sent as the title again after the store selection is applied to the
            // view model.
            _viewModel.Form.NotifyTitleChanged(_viewModel.Item.Text);

            // A barcode image is generated again only when a card number is already present. With
            // an empty number, only the store changes.
            if (!string.IsNullOrEmpty(_viewModel.Item.CardNumber))
            {
                await _viewModel.GenerateBarcodeImage();
                UpdateBarcodePreview();
            }

            _viewModel.RaiseAllProperties();
        }

        /// <summary>
        /// A null or empty BarcodeImage hides the whole preview layout rather than showing an empty
        /// image.
        /// </summary>
        private void UpdateBarcodePreview()
        {
            byte[]? barcodeImage = _viewModel?.Item.BarcodeImage;

            if (barcodeImage != null && barcodeImage.Length > 0)
            {
                var barcodeService = new BarcodeService();
                BarcodePreviewImage.Source = barcodeService.ByteArrayToImageSource(barcodeImage);
                BarcodePreviewLayout.IsVisible = true;
            }
            else
            {
                BarcodePreviewLayout.IsVisible = false;
            }
        }

        /// <summary>
        /// A non-empty photo shows the photo view and its remove button. Otherwise the standard
        /// card view comes back, and the photo controls are hidden together.
        /// </summary>
        private void UpdateCardPhotoPreview()
        {
            var photo = _viewModel?.Item.CardPhoto;

            if (photo != null && photo.Length > 0)
            {
                CardPhotoImage.Source = _cardPhotoService.ByteArrayToImageSource(photo);
                CardPhotoView.IsVisible = true;
                CardStandardView.IsVisible = false;
                RemoveCardPhotoButton.IsVisible = true;
            }
            else
            {
                CardPhotoView.IsVisible = false;
                CardStandardView.IsVisible = true;
                RemoveCardPhotoButton.IsVisible = false;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Unlike the number handler, this one does not check _isBinding, so text set during
        /// binding is also forwarded as the title.
        /// </summary>
        private void EntryText_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_viewModel == null || _viewModel.IsScanning)
                return;

            _viewModel.Form.NotifyTitleChanged(e.NewTextValue);
        }

        /// <summary>
        /// Notifies the form of the field change first, then lets the view model react to the new
        /// number before the preview is redrawn from the resulting BarcodeImage.
        /// </summary>
        private async void CardNumber_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_isBinding || _viewModel == null || _viewModel.IsScanning)
                return;

            _viewModel.Form.NotifyFieldChanged("cardNumber");
            await _viewModel.OnCardNumberChangedAsync();
            UpdateBarcodePreview();
            _viewModel.RaiseAllProperties();
        }

        #endregion

        #region Barcode Scanner

        /// <summary>
        /// Any platform other than Android is mapped to the Windows scan policy.
        /// </summary>
        private static ScanPlatform CurrentScanPlatform =>
            DeviceInfo.Platform == DevicePlatform.Android ? ScanPlatform.Android : ScanPlatform.Windows;

        /// <summary>
        /// Shows exactly the scan entry points the card-number scan policy allows on this platform.
        /// </summary>
        private void ApplyScanMethods()
        {
            // The link visibility follows the resolved list exactly. The whole row is hidden when
            // none of the three methods is allowed.
            IReadOnlyList<ScanMethod> methods = ScanMethodDecision.Resolve(CodeScanTarget.Card, CurrentScanPlatform);
            bool canCamera = methods.Contains(ScanMethod.Camera);
            bool canFile = methods.Contains(ScanMethod.Image);
            bool canScreen = methods.Contains(ScanMethod.Screen);

            ScanCameraLink.IsVisible = canCamera;
            ScanFileLink.IsVisible = canFile;
            ScanScreenLink.IsVisible = canScreen;
            // Each separator is shown only between two visible links. Camera and screen gives the
            // first separator only, file and screen gives the second only, and all three gives
            // both.
            ScanSeparatorFirst.IsVisible = canCamera && (canFile || canScreen);
            ScanSeparatorSecond.IsVisible = canFile && canScreen;
            ScanMethodsRow.IsVisible = canCamera || canFile || canScreen;
        }

        /// <summary>
        /// The launchable scan methods (camera, file, screen) for this target on this platform.
        /// </summary>
        private List<ScanMethod> GetLaunchableMethods()
        {
            // Keeps only camera, image and screen, in the order Resolve returns them.
            // ScanBarcode_Clicked relies on that order.
            return ScanMethodDecision.Resolve(CodeScanTarget.Card, CurrentScanPlatform)
                .Where(m => m == ScanMethod.Camera || m == ScanMethod.Image || m == ScanMethod.Screen)
                .ToList();
        }

        /// <summary>
        /// With no launchable method nothing happens. With exactly one, that method runs directly
        /// and no menu is shown.
        /// </summary>
        private async void ScanBarcode_Clicked(object? sender, EventArgs e)
        {
            ClearScanStatus();
            List<ScanMethod> launchable = GetLaunchableMethods();

            if (launchable.Count == 0)
                return;

            if (launchable.Count == 1)
            {
                await RunScanMethodAsync(launchable[0]);
                return;
            }

            // A menu is needed only when there are two or more methods, so only this path requires
            // a host page.
            Page? page = GetParentPage();
            if (page == null)
                return;

            string cameraName = AppResource.ScanCamera;
            string fileName = AppResource.ScanFile;
            string screenName = AppResource.ScanScreen;
            // The names array keeps the same order as launchable, so the chosen name's index maps
            // straight back to its method. Every method other than Image and Screen falls to the
            // camera label.
            string[] names = launchable.Select(m => m switch
            {
                ScanMethod.Image => fileName,
                ScanMethod.Screen => screenName,
                _ => cameraName
            }).ToArray();

            string action = await page.DisplayActionSheetAsync(AppResource.DiscountCardScan, AppResource.Cancel, null, names);
            // Cancelling gives the cancel label or null, which is not in names, so the index is -1
            // and no scan runs.
            int index = Array.IndexOf(names, action);
            if (index >= 0)
                await RunScanMethodAsync(launchable[index]);
        }

        private async void ScanCamera_Clicked(object? sender, EventArgs e)
        {
            ClearScanStatus();
            await RunScanMethodAsync(ScanMethod.Camera);
        }

        private async void ScanFile_Clicked(object? sender, EventArgs e)
        {
            ClearScanStatus();
            await RunScanMethodAsync(ScanMethod.Image);
        }

        private async void ScanScreen_Clicked(object? sender, EventArgs e)
        {
            ClearScanStatus();
            await RunScanMethodAsync(ScanMethod.Screen);
        }

        /// <summary>
        /// The camera path reports its result later through OnBarcodeScanned. The file and screen
        /// paths return a result that is applied right away.
        /// </summary>
        private async Task RunScanMethodAsync(ScanMethod method)
        {
            switch (method)
            {
                case ScanMethod.Camera:
                    await StartCameraScanAsync();
                    break;
                case ScanMethod.Image:
                {
                    CodeSourceResult fileResult = await CodeCaptureService.FromFileAsync(CodeScanTarget.Card);
                    await ApplyCodeResultAsync(fileResult);
                    break;
                }
                case ScanMethod.Screen:
                {
                    CodeSourceResult screenResult = await CodeCaptureService.FromScreenAsync(CodeScanTarget.Card);
                    await ApplyCodeResultAsync(screenResult);
                    break;
                }
            }
        }

        /// <summary>
        /// Maps a capture result to the form. Cancelled leaves the form unchanged with no message.
        /// Found is filtered by the card policy. Unreadable shows the unsupported-file message, and
        /// any other status shows "not found".
        /// </summary>
        private async Task ApplyCodeResultAsync(CodeSourceResult result)
        {
            if (_viewModel == null)
                return;

            switch (result.Status)
            {
                case CodeSourceStatus.Cancelled:
                    break;
                case CodeSourceStatus.Found:
                    // Card policy maps to the card number and symbology.
                    CardScanOutcome cardOutcome = ScanResultDecision.ForCard(result.Candidates);
                    // A Found result can still give no message-free outcome: if the policy does
                    // not produce a non-empty number, the user sees "not found" instead.
                    if (cardOutcome.Kind == CardScanOutcomeKind.Number && !string.IsNullOrEmpty(cardOutcome.Number))
                    {
                        // A missing symbology is passed to the view model as an empty string but
                        // logged to analytics as "Unknown".
                        await _viewModel.ApplyScannedCode(cardOutcome.Number, cardOutcome.Symbology ?? string.Empty);
                        UpdateBarcodePreview();
                        _viewModel.RaiseAllProperties();
                        AnalyticsService.TrackDiscountCardBarcodeScanned(cardOutcome.Symbology ?? "Unknown");
                    }
                    else
                    {
                        SetScanStatus(AppResource.ScanNotFound);
                    }
                    break;
                case CodeSourceStatus.Unreadable:
                    SetScanStatus(AppResource.WindowsDropFileUnsupported);
                    break;
                default:
                    SetScanStatus(AppResource.ScanNotFound);
                    break;
            }
        }

        /// <summary>
        /// Null or empty text hides the label, so ClearScanStatus is simply SetScanStatus(null).
        /// </summary>
        private void SetScanStatus(string? message)
        {
            ScanStatusLabel.Text = message ?? string.Empty;
            ScanStatusLabel.IsVisible = !string.IsNullOrEmpty(message);
        }

        private void ClearScanStatus()
        {
            SetScanStatus(null);
        }

        /// <summary>
        /// Requests camera permission only when it is not already granted. If it is still not
        /// granted after the request, an alert is shown and the scanner never opens.
        /// </summary>
        private async Task StartCameraScanAsync()
        {
            Page? page = GetParentPage();
            if (page == null)
                return;

            try
            {
                PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.Camera>();
                if (status != PermissionStatus.Granted)
                {
                    status = await Permissions.RequestAsync<Permissions.Camera>();
                }

                if (status != PermissionStatus.Granted)
                {
                    await page.DisplayAlertAsync(
                        AppResource.CameraPermissionTitle,
                        AppResource.NewTOTPCameraPermissionMessage,
                        AppResource.OK);
                    AnalyticsService.TrackDiscountCardError("camera_permission", "Camera permission denied");
                    return;
                }

                // The handler is attached before the modal is pushed, so a scan is not missed.
                // OnBarcodeScanned detaches it after handling.
                var scannerPage = new BarcodeScannerPage();
                scannerPage.BarcodeScanned += OnBarcodeScanned;

                await page.Navigation.PushModalAsync(scannerPage);
            }
            catch (Exception ex)
            {
                // Any failure while checking permission or opening the scanner ends up here and is
                // shown on the same page that was resolved at the start.
                await page.DisplayAlertAsync(AppResource.Error, "Ошибка запуска сканера: " + ex.Message, AppResource.OK);
                AnalyticsService.TrackDiscountCardError("barcode_scan_error", ex.Message);
            }
        }

        /// <summary>
        /// Empty scan data is ignored. The null-conditional check also covers null event args.
        /// </summary>
        private async void OnBarcodeScanned(object? sender, BarcodeScannedEventArgs e)
        {
            if (_viewModel == null || string.IsNullOrEmpty(e?.BarcodeData))
                return;

            // The view model update and UI refresh are run on the main thread, because they change
            // controls and the event's thread is not fixed here.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await _viewModel.ApplyScannedCode(e.BarcodeData, e.BarcodeFormat);
                UpdateBarcodePreview();
                _viewModel.RaiseAllProperties();

                AnalyticsService.TrackDiscountCardBarcodeScanned(e.BarcodeFormat ?? "Unknown");
            });

            if (sender is BarcodeScannerPage scannerPage)
            {
                scannerPage.BarcodeScanned -= OnBarcodeScanned;
            }
        }

        /// <summary>
        /// Wraps <paramref name="work"/> so the busy indicator appears only when it takes
        /// longer than 500 ms.
        /// </summary>
        private async Task<CodeSourceResult> AwaitWithBusyIndicatorAsync(Task<CodeSourceResult> work)
        {
            // The capture task is raced against a 500 ms timer. For example, a decode that ends at
            // 300 ms never shows the indicator, while one that takes 800 ms shows it from 500 ms
            // until the finally block.
            Task delay = Task.Delay(TimeSpan.FromMilliseconds(500));
            bool busyShown = false;

            // The IsCompleted check skips the indicator when the work finished at about the same
            // moment the delay won the race.
            if (await Task.WhenAny(work, delay) == delay && !work.IsCompleted)
            {
                busyShown = true;
                ScanBusyIndicator.IsVisible = true;
                ScanBusyIndicator.IsRunning = true;
            }

            try
            {
                return await work;
            }
            finally
            {
                // The indicator is hidden in finally, so a faulted capture still hides it, but
                // only if this call turned it on.
                if (busyShown)
                {
                    ScanBusyIndicator.IsRunning = false;
                    ScanBusyIndicator.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// A dropped code image follows the same result handling as the file and screen scans, with
        /// the busy indicator added because decoding can be slow.
        /// </summary>
        private async Task ApplyDroppedCodeImageAsync(byte[] image)
        {
            ClearScanStatus();
            CodeSourceResult result = await AwaitWithBusyIndicatorAsync(CodeCaptureService.FromBytesAsync(image, CodeScanTarget.Card));
            await ApplyCodeResultAsync(result);
        }

        #endregion

        #region Card Photo

        /// <summary>
        /// Pick, then process without card detection, then compress, then store. The processed
        /// bitmap is disposed once its bytes are taken.
        /// </summary>
        private async void PickCardPhoto_Clicked(object? sender, EventArgs e)
        {
            Page? page = GetParentPage();
            if (_viewModel == null || page == null)
                return;

            try
            {
                CardPhotoService.PhotoResult result = await _cardPhotoService.PickCardPhotoAsync();

                if (result.Success && result.ImageData != null)
                {
                    CardPhotoService.PhotoResult processedResult = await _cardPhotoService.ProcessCardPhotoFullAsync(result.ImageData, detectCard: false);

                    if (processedResult.Success && processedResult.ImageData != null)
                    {
                        // Only the compressed bytes are kept on the item. The SKBitmap from
                        // processing is released right after.
                        byte[] compressedBytes = _cardPhotoService.CompressBitmap(processedResult.ImageData, 85);
                        processedResult.ImageData.Dispose();

                        _viewModel.Item.CardPhoto = compressedBytes;
                        _viewModel.Item.CardPhotoSource = "Photo";

                        UpdateCardPhotoPreview();
                        _viewModel.RaiseAllProperties();
                        AnalyticsService.TrackDiscountCardPhotoAdded();
                    }
                    else
                    {
                        await page.DisplayAlertAsync(AppResource.Error, processedResult.ErrorMessage ?? "Ошибка обработки фото", AppResource.OK);
                        AnalyticsService.TrackDiscountCardError("photo_processing", processedResult.ErrorMessage);
                    }
                }
                else if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    // A failed pick with an error message is only tracked and not shown. A failed
                    // pick with no message is dropped without any feedback.
                    AnalyticsService.TrackDiscountCardError("photo_pick", result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                await page.DisplayAlertAsync(AppResource.Error, "Ошибка: " + ex.Message, AppResource.OK);
                AnalyticsService.TrackDiscountCardError("photo_pick", ex.Message);
            }
        }

        /// <summary>
        /// Builds a synthetic card image from the name, number, a colour and the view model's
        /// LogoUrl, and stores it as the card photo with source "Synthetic".
        /// </summary>
        private async void GenerateCardDesign_Clicked(object? sender, EventArgs e)
        {
            Page? page = GetParentPage();
            if (_viewModel == null || page == null)
                return;

            try
            {
                if (string.IsNullOrEmpty(_viewModel.Item.Text))
                {
                    await page.DisplayAlertAsync(AppResource.Error, "Укажите название карты для создания дизайна", AppResource.OK);
                    return;
                }

                // The store colour wins over the item's stored colour, which is read as a packed
                // uint.
                Color? magazineColor = _viewModel.StoreInfo?.Color ?? Color.FromUint(_viewModel.Item.Color);

                // When the chosen colour equals the app's default discount card background, null
                // is passed instead of that colour.
                if (Application.Current != null && Application.Current.Resources.TryGetValue("DefaultBGColorDiscountCard", out var defaultBgColorObj))
                {
                    if (magazineColor.Equals((Color)defaultBgColorObj))
                    {
                        magazineColor = null;
                    }
                }

                CardDesignService.DesignResult result = await _cardDesignService.GenerateCardDesignAsync(
                    _viewModel.Item.Text,
                    _viewModel.Item.CardNumber,
                    magazineColor,
                    _viewModel.LogoUrl);

                if (result.Success && result.ImageData != null)
                {
                    _viewModel.Item.CardPhoto = result.ImageData;
                    _viewModel.Item.CardPhotoSource = "Synthetic";
                    UpdateCardPhotoPreview();
                    _viewModel.RaiseAllProperties();
                    AnalyticsService.TrackDiscountCardDesignGenerated();
                }
                else
                {
                    await page.DisplayAlertAsync(AppResource.Error, result.ErrorMessage ?? "Ошибка создания дизайна", AppResource.OK);
                    AnalyticsService.TrackDiscountCardError("design_generation", result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                await page.DisplayAlertAsync(AppResource.Error, "Ошибка: " + ex.Message, AppResource.OK);
                AnalyticsService.TrackDiscountCardError("design_generation", ex.Message);
            }
        }

        /// <summary>
        /// Clearing the bytes and setting the source to "None" makes UpdateCardPhotoPreview switch
        /// back to the standard card view.
        /// </summary>
        private void RemoveCardPhoto_Clicked(object? sender, EventArgs e)
        {
            if (_viewModel == null)
                return;

            _viewModel.Item.CardPhoto = null;
            _viewModel.Item.CardPhotoSource = "None";
            UpdateCardPhotoPreview();
            _viewModel.RaiseAllProperties();
        }

        #endregion

        #region Windows drag & drop

        /// <summary>
        /// Shows a rejected code drop in the form's own scan status.
        /// </summary>
        private void OnDroppedCodeRejected(DropVerdict verdict)
        {
            SetScanStatus(WindowsFileDropService.DescribeRejection(verdict));
        }

#pragma warning disable CA1416
        /// <summary>
        /// Does the same as the picked-photo path, but starts from dropped bytes. Decode and
        /// processing failures are both reported as an unsupported drop through the photo popup.
        /// </summary>
        private async Task ApplyDroppedCardPhotoAsync(DroppedFileContent content)
        {
            if (_viewModel == null)
                return;

            // The decoded bitmap is disposed when the method exits, after processing has finished
            // reading it.
            using var bitmap = SKBitmap.Decode(content.Content);
            if (bitmap == null)
            {
                OnDroppedPhotoRejected(DropVerdict.RejectUnsupported);
                return;
            }

            CardPhotoService.PhotoResult processedResult = await _cardPhotoService
                .ProcessCardPhotoFullAsync(bitmap, detectCard: false);
            if (!processedResult.Success || processedResult.ImageData == null)
            {
                OnDroppedPhotoRejected(DropVerdict.RejectUnsupported);
                return;
            }

            // The processed bitmap is disposed as soon as its compressed bytes exist. The decoded
            // source bitmap is released later by its using declaration.
            byte[] compressedBytes = _cardPhotoService.CompressBitmap(processedResult.ImageData, 85);
            processedResult.ImageData.Dispose();

            _viewModel.Item.CardPhoto = compressedBytes;
            _viewModel.Item.CardPhotoSource = "Photo";

            UpdateCardPhotoPreview();
            _viewModel.RaiseAllProperties();
            AnalyticsService.TrackDiscountCardPhotoAdded();
        }
#pragma warning restore CA1416

        /// <summary>
        /// Shows a rejected card-photo drop as an error popup on the host page.
        /// </summary>
        private void OnDroppedPhotoRejected(DropVerdict verdict)
        {
            // A verdict with no description (null) is ignored, so not every rejection shows a
            // popup.
            string? message = WindowsFileDropService.DescribeRejection(verdict);
            if (message == null)
                return;

            // Without a host page the rejection is dropped without any message.
            Page? host = GetParentPage();
            if (host == null)
                return;

            MessagePopup alert = new MessagePopup(AppResource.ImportErrorTitle, message, MessagePopup.MessageType.Error);
            host.ShowPopup(alert);
        }

        #endregion
    }
}
