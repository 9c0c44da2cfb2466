/*
 * Code-behind for a document record form that connects a DocumentDetailViewModel to its entries,
 * date pickers, gender picker and three photo slots, and lays out the visible fields in a one- or
 * two-column grid. Bind must run first because it stores the view model, which every other method
 * reads and which makes them do nothing while it is null. ApplyMetrics then sizes the controls and
 * rebuilds the grid from the view model's visibility flags. Dates travel both ways:
 * UpdateDatePickers copies them from the item into the pickers, and SaveDatesToViewModel copies
 * them back only for the date fields the document has. Photos pass from the camera or gallery
 * through ProcessPhoto, which processes and size-checks the bytes before storing them on the view
 * model and showing them.
 */
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.Forms;

public partial class DocumentFormView : ContentView, IRecordFormView
{
    /// <summary>
    /// Set by Bind; each handler copies it to a local and returns early while it is still null.
    /// </summary>
    private DocumentDetailViewModel? _viewModel;
    /// <summary>
    /// Page set from outside; GetParentPage returns it before searching the visual tree.
    /// </summary>
    private Page? _host;
    private bool _windowsFileDropAttached;
    /// <summary>
    /// Raised again from EntryText_TextChanged with the original sender and arguments, after the
    /// title notification.
    /// </summary>
    public event EventHandler<TextChangedEventArgs>? TextChanged;

    public DocumentFormView()
    {
        InitializeComponent();
        // Each of these three entries notifies the form's preview on every keystroke, through the
        // shared handler OnPreviewFieldTextChanged.
        FullNameEntry.TextChanged += OnPreviewFieldTextChanged;
        SeriesEntry.TextChanged += OnPreviewFieldTextChanged;
        NumberEntry.TextChanged += OnPreviewFieldTextChanged;
        // The camera buttons are hidden once at construction when the device cannot capture;
        // TakePhoto still checks again and shows an alert instead.
        var captureAvailable = MediaPicker.Default.IsCaptureSupported;
        CameraButton1.IsVisible = captureAvailable;
        CameraButton2.IsVisible = captureAvailable;
        CameraButton3.IsVisible = captureAvailable;
        AttachWindowsFileDrop();
    }

    public Page? Host
    {
        get => _host;
        set
        {
            _host = value;
            // The host page is passed on to the colour picker as well, so that it uses the same
            // page.
            ColorChoice.Host = value;
        }
    }

    public void Bind(DocumentDetailViewModel viewModel)
    {
        // The field is assigned before the picker index is set below, so the SelectedIndexChanged
        // handler that the assignment can fire already sees the view model.
        _viewModel = viewModel;
        BindingContext = viewModel;

        var types = DocumentDetailViewModel.GenderTypes;
        // Selects the first gender entry whose Value equals the item's gender; when nothing
        // matches, the picker index is left as it was.
        for (var i = 0; i < types.Count; i++)
        {
            if (types[i].Value == viewModel.Item.Gender)
            {
                GenderPicker.SelectedIndex = i;
                break;
            }
        }

        // Loads dates, photos and licence categories only after the binding context is set,
        // because each of these reads the view model.
        UpdateDatePickers();
        LoadPhotosToImages();
        InitializeDriverLicenseCategories();
    }

    public void ApplyMetrics(FormMetrics metrics)
    {
        // Горизонтальный padding поля — 14 или 12 в зависимости от радиуса скругления.
        var padding = metrics.FieldCornerRadius >= 10 ? 14d : 12d;

        // All fourteen field frames get the same height, font and corner radius, including the
        // name and note fields that ApplyColumns does not place in its grid loop.
        var fields = new[]
        {
            NameField, FullNameField, SeriesField, NumberField, IssuedByField,
            DepartmentCodeField, IssueDateField, ExpirationDateField, BirthDateField,
            BirthPlaceField, GenderField, PermanentAddressField, TemporaryAddressField,
            NoteField
        };
        foreach (var field in fields)
        {
            field.FieldHeight = metrics.FieldHeight;
            field.FieldFontSize = metrics.FieldFontSize;
            field.FieldCornerRadius = metrics.FieldCornerRadius;
            field.HorizontalPadding = padding;
        }

        var datePickers = new[] { IssueDatePicker, ExpirationDatePicker, BirthDatePicker };
        foreach (var picker in datePickers)
        {
            picker.HeightRequest = metrics.FieldHeight;
            picker.FontSize = metrics.FieldFontSize;
        }

        GenderPicker.HeightRequest = metrics.FieldHeight;
        GenderPicker.FontSize = metrics.FieldFontSize;

        ColorChoice.SwatchSize = metrics.SwatchVisualSize;
        ColorChoice.HitAreaSize = metrics.MinTouchTarget;

        // Grid layout depends on the view model, so calling ApplyMetrics before Bind sizes the
        // controls but leaves the grid untouched.
        ApplyColumns(metrics.Columns);
    }

    private void ApplyColumns(int columns)
    {
        var viewModel = _viewModel;
        if (viewModel == null) return;

        // Rows and columns are rebuilt from scratch on each call, so repeated calls with a
        // changing column count do not pile up definitions.
        FieldsGrid.RowDefinitions.Clear();
        FieldsGrid.ColumnDefinitions.Clear();

        // Порядок визуальных полей с признаком видимости для текущего типа документа.
        var fieldsWithVisibility = new (FormFieldFrame View, bool Visible)[]
        {
            (FullNameField, viewModel.CheckVisibleEditFullName),
            (SeriesField, viewModel.CheckVisibleEditSeries),
            (NumberField, viewModel.CheckVisibleEditNumber),
            (IssuedByField, viewModel.CheckVisibleEditIssuedBy),
            (DepartmentCodeField, viewModel.CheckVisibleEditDepartmentCode),
            (IssueDateField, viewModel.CheckVisibleEditIssueDate),
            (ExpirationDateField, viewModel.CheckVisibleEditExpirationDate),
            (BirthDateField, viewModel.CheckVisibleEditBirthDate),
            (BirthPlaceField, viewModel.CheckVisibleEditBirthPlace),
            (GenderField, viewModel.CheckVisibleEditGender),
            (PermanentAddressField, viewModel.CheckVisibleEditPermanentAddress),
            (TemporaryAddressField, viewModel.CheckVisibleEditTemporaryAddress),
        };

        // Hidden fields are kept out of this list, so they take no grid cell and the visible ones
        // close up without gaps.
        var visibleFields = new System.Collections.Generic.List<FormFieldFrame>();
        foreach (var (field, visible) in fieldsWithVisibility)
        {
            field.IsVisible = visible;
            if (visible)
            {
                visibleFields.Add(field);
            }
        }

        // Any count of 2 or more is clamped to two columns, and 0 or 1 gives a single column.
        var effectiveColumns = columns >= 2 ? 2 : 1;
        FieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        if (effectiveColumns == 2)
        {
            FieldsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        // Название — всегда в первой строке на всю ширину.
        FieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Place(NameField, 0, 0, effectiveColumns);

        var row = 1;
        // Fills two fields per row. With three visible fields in two columns, row 1 holds fields 0
        // and 1, and row 2 holds field 2; because 2 + 1 >= 3 it is the last field, so it spans
        // both columns.
        for (var i = 0; i < visibleFields.Count; i += effectiveColumns)
        {
            FieldsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // This is true only in two-column mode when the field has no partner to its right; in
            // one column every field already fills the single column.
            var isLast = effectiveColumns == 2 && i + 1 >= visibleFields.Count;
            Place(visibleFields[i], row, 0, isLast ? 2 : 1);
            if (effectiveColumns == 2 && i + 1 < visibleFields.Count)
            {
                Place(visibleFields[i + 1], row, 1, 1);
            }

            row++;
        }
    }

    /// <summary>
    /// Sets row, column and span every time, so values left from an earlier layout are overwritten
    /// rather than carried over.
    /// </summary>
    private static void Place(View view, int row, int column, int columnSpan)
    {
        Grid.SetRow(view, row);
        Grid.SetColumn(view, column);
        Grid.SetColumnSpan(view, columnSpan);
    }

    public void FocusFirstField()
    {
        NameEntry.Focus();
    }

    /// <summary>
    /// Returns the key for the entry that has focus, or null when focus is on a picker or outside
    /// the form. FocusField turns the same keys back into focus, so the focused field can be saved
    /// and restored.
    /// </summary>
    public string? GetFocusedFieldKey()
    {
        if (NameEntry.IsFocused) return "text";
        if (FullNameEntry.IsFocused) return "fullName";
        if (SeriesEntry.IsFocused) return "series";
        if (NumberEntry.IsFocused) return "number";
        if (IssuedByEntry.IsFocused) return "issuedBy";
        if (DepartmentCodeEntry.IsFocused) return "departmentCode";
        if (BirthPlaceEntry.IsFocused) return "birthPlace";
        if (PermanentAddressEntry.IsFocused) return "permanentAddress";
        if (TemporaryAddressEntry.IsFocused) return "temporaryAddress";
        if (NoteEditor.IsFocused) return "note";
        return null;
    }

    /// <summary>
    /// Null, "text" and any unknown key all fall back to the name entry.
    /// </summary>
    public void FocusField(string? key)
    {
        switch (key)
        {
            case "fullName":
                FullNameEntry.Focus();
                break;
            case "series":
                SeriesEntry.Focus();
                break;
            case "number":
                NumberEntry.Focus();
                break;
            case "issuedBy":
                IssuedByEntry.Focus();
                break;
            case "departmentCode":
                DepartmentCodeEntry.Focus();
                break;
            case "birthPlace":
                BirthPlaceEntry.Focus();
                break;
            case "permanentAddress":
                PermanentAddressEntry.Focus();
                break;
            case "temporaryAddress":
                TemporaryAddressEntry.Focus();
                break;
            case "note":
                NoteEditor.Focus();
                break;
            default:
                NameEntry.Focus();
                break;
        }
    }

    /// <summary>
    /// Walks up the Parent chain to the nearest Page when no Host is set; returns null when the
    /// view is not attached, and DisplayAlert then shows nothing.
    /// </summary>
    private Page? GetParentPage()
    {
        if (Host != null) return Host;
        Element? parent = Parent;
        while (parent != null)
        {
            if (parent is Page page) return page;
            parent = parent.Parent;
        }
        return null;
    }

    /// <summary>
    /// DateTime.MinValue means "not set". Unset dates open the pickers on today for the issue date,
    /// ten years ahead for expiry and thirty years back for birth.
    /// </summary>
    public void UpdateDatePickers()
    {
        var viewModel = _viewModel;
        if (viewModel == null) return;
        IssueDatePicker.Date = viewModel.Item.IssueDate != DateTime.MinValue ? viewModel.Item.IssueDate : DateTime.Today;
        ExpirationDatePicker.Date = viewModel.Item.ExpirationDate != DateTime.MinValue ? viewModel.Item.ExpirationDate : DateTime.Today.AddYears(10);
        BirthDatePicker.Date = viewModel.Item.BirthDate != DateTime.MinValue ? viewModel.Item.BirthDate : DateTime.Today.AddYears(-30);
    }

    /// <summary>
    /// Only dates the document type has are written back, so pickers for hidden fields never
    /// overwrite the item; a picker without a date stores the current time.
    /// </summary>
    public void SaveDatesToViewModel()
    {
        var viewModel = _viewModel;
        if (viewModel == null) return;
        if (viewModel.HasIssueDateField)
        {
            viewModel.Item.IssueDate = IssueDatePicker.Date ?? DateTime.Now;
        }
        if (viewModel.HasExpirationDateField)
        {
            viewModel.Item.ExpirationDate = ExpirationDatePicker.Date ?? DateTime.Now;
        }
        if (viewModel.HasBirthDateField)
        {
            viewModel.Item.BirthDate = BirthDatePicker.Date ?? DateTime.Now;
        }
    }

    /// <summary>
    /// Only slots that exist for the document and have bytes get a source; any other slot keeps the
    /// image it already has.
    /// </summary>
    public void LoadPhotosToImages()
    {
        var viewModel = _viewModel;
        if (viewModel == null) return;
        if (viewModel.HasPhoto1 && viewModel.Item.Photo1 != null)
        {
            // FromStream takes a factory, so every load of the image gets a new MemoryStream over
            // the stored bytes instead of one stream that has already been read.
            Photo1Image.Source = ImageSource.FromStream(() => new MemoryStream(viewModel.Item.Photo1));
        }
        if (viewModel.HasPhoto2 && viewModel.Item.Photo2 != null)
        {
            Photo2Image.Source = ImageSource.FromStream(() => new MemoryStream(viewModel.Item.Photo2));
        }
        if (viewModel.HasPhoto3 && viewModel.Item.Photo3 != null)
        {
            Photo3Image.Source = ImageSource.FromStream(() => new MemoryStream(viewModel.Item.Photo3));
        }
    }

    private async void OnTakePhoto1Clicked(object? sender, EventArgs e) => await TakePhoto(1);
    private async void OnPickPhoto1Clicked(object? sender, EventArgs e) => await PickPhoto(1);
    private void OnDeletePhoto1Clicked(object? sender, EventArgs e)
    {
        var viewModel = _viewModel;
        if (viewModel == null) return;
        // The view model is cleared before the image, and properties are raised last, so bound
        // elements see both changes at once.
        viewModel.RemovePhoto(1);
        Photo1Image.Source = null;
        viewModel.RaiseAllProperties();
    }

    private async void OnTakePhoto2Clicked(object? sender, EventArgs e) => await TakePhoto(2);
    private async void OnPickPhoto2Clicked(object? sender, EventArgs e) => await PickPhoto(2);
    private void OnDeletePhoto2Clicked(object? sender, EventArgs e)
    {
        var viewModel = _viewModel;
        if (viewModel == null) return;
        viewModel.RemovePhoto(2);
        Photo2Image.Source = null;
        viewModel.RaiseAllProperties();
    }

    private async void OnTakePhoto3Clicked(object? sender, EventArgs e) => await TakePhoto(3);
    private async void OnPickPhoto3Clicked(object? sender, EventArgs e) => await PickPhoto(3);
    private void OnDeletePhoto3Clicked(object? sender, EventArgs e)
    {
        var viewModel = _viewModel;
        if (viewModel == null) return;
        viewModel.RemovePhoto(3);
        Photo3Image.Source = null;
        viewModel.RaiseAllProperties();
    }

    /// <summary>
    /// A cancelled capture returns null and does nothing; permission errors get their own message,
    /// and every other exception appears as an alert with its message.
    /// </summary>
    private async Task TakePhoto(int photoIndex)
    {
        try
        {
            if (MediaPicker.Default.IsCaptureSupported)
            {
                var photo = await MediaPicker.Default.CapturePhotoAsync();
                if (photo != null)
                {
                    await ProcessPhoto(photo, photoIndex);
                }
            }
            else
            {
                await DisplayAlert("Ошибка", "Камера недоступна на этом устройстве");
            }
        }
        catch (PermissionException)
        {
            await DisplayAlert("Разрешение", "Для съёмки фото необходимо разрешение на использование камеры");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка", "Не удалось сделать фото: " + ex.Message);
        }
    }

    /// <summary>
    /// Same flow as TakePhoto, but it picks from the gallery and needs no capture check.
    /// </summary>
    private async Task PickPhoto(int photoIndex)
    {
        try
        {
            var photo = await MediaPicker.Default.PickPhotoAsync();
            if (photo != null)
            {
                await ProcessPhoto(photo, photoIndex);
            }
        }
        catch (PermissionException)
        {
            await DisplayAlert("Разрешение", "Для выбора фото необходимо разрешение на доступ к галерее");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка", "Не удалось выбрать фото: " + ex.Message);
        }
    }

    /// <summary>
    /// An index outside 1–3 maps to no indicator and is ignored.
    /// </summary>
    private void ShowLoadingIndicator(int photoIndex, bool show)
    {
        var indicator = photoIndex switch
        {
            1 => Photo1LoadingIndicator,
            2 => Photo2LoadingIndicator,
            3 => Photo3LoadingIndicator,
            _ => null
        };

        if (indicator != null)
        {
            indicator.IsRunning = show;
            indicator.IsVisible = show;
        }
    }

    private async Task ProcessPhoto(FileResult photo, int photoIndex)
    {
        var viewModel = _viewModel;
        // This return happens before the indicator is shown, so the finally block never hides an
        // indicator that was not shown.
        if (viewModel == null) return;
        try
        {
            ShowLoadingIndicator(photoIndex, true);

            // The picked file is copied whole into memory because the processing service takes a
            // byte array, not a stream.
            using var stream = await photo.OpenReadAsync();
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            var originalImageData = memoryStream.ToArray();

            // Обрабатываем фото через сервис.
            var photoService = new Services.DocumentPhotoService();
            var photoResult = await photoService.ProcessDocumentPhotoAsync(originalImageData, false);

            if (!photoResult.Success || photoResult.ImageData == null)
            {
                await DisplayAlert("Ошибка", photoResult.ErrorMessage ?? "Не удалось обработать фото");
                return;
            }

            var photoData = photoResult.ImageData;

            // Проверяем размер после обработки.
            if (photoData.Length > 5 * 1024 * 1024)
            {
                await DisplayAlert("Предупреждение", "Размер фото превышает 5 МБ даже после оптимизации. Попробуйте использовать другое фото.");
                return;
            }

            // The bytes are stored on the view model first and then shown; the lambda below
            // captures the same array for every reload.
            viewModel.SetPhoto(photoIndex, photoData);

            var imageSource = ImageSource.FromStream(() => new MemoryStream(photoData));
            switch (photoIndex)
            {
                case 1: Photo1Image.Source = imageSource; break;
                case 2: Photo2Image.Source = imageSource; break;
                case 3: Photo3Image.Source = imageSource; break;
            }
            viewModel.RaiseAllProperties();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка", "Не удалось обработать фото: " + ex.Message);
        }
        finally
        {
            ShowLoadingIndicator(photoIndex, false);
        }
    }

    /// <summary>
    /// Shows an alert with an "ОК" button when a page can be found; with no page it finishes
    /// without a message.
    /// </summary>
    private async Task DisplayAlert(string title, string message)
    {
        var page = GetParentPage();
        if (page != null)
        {
            await page.DisplayAlertAsync(title, message, "ОК");
        }
    }

    private void EntryText_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Sends the item's current Text, not the event's new text, so it relies on the binding
        // having updated the item already; with no view model only the event below is raised.
        _viewModel?.Form.NotifyTitleChanged(_viewModel.Item.Text);
        TextChanged?.Invoke(sender, e);
    }

    private void OnPreviewFieldTextChanged(object? sender, TextChangedEventArgs e)
    {
        _viewModel?.Form.NotifyPreviewChanged();
    }

    private void GenderPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // An index of -1 (no selection) is ignored so that the item's gender is not changed; any
        // other index is looked up in the same GenderTypes list that Bind searches.
        if (GenderPicker.SelectedIndex >= 0)
        {
            var viewModel = _viewModel;
            if (viewModel == null) return;
            var selectedType = DocumentDetailViewModel.GenderTypes[GenderPicker.SelectedIndex];
            viewModel.Item.Gender = selectedType.Value;
            viewModel.RaiseAllProperties();
        }
    }
}
