/*
 * Builds tappable driver-license category tiles and routes Windows file drops into three document
 * photo slots. Category state lives only in the item's DriverLicenseCategories as a
 * comma-separated string: initialization parses it to colour the tiles, and each tap parses it
 * again, flips one code and writes back a sorted join. Drop handlers are attached at most once per
 * view instance. Accepted drops update both the view model and the matching image, and rejections
 * become an error popup. Both the tap path and the accepted-drop path end with RaiseAllProperties
 * so bindings refresh.
 */
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ItemDataLib.Services;
using jalsaTix.Resources;
using jalsaTix.Services.Vault;
using jalsaTix.ViewModels;
using jalsaTix.Views;
using WinUiDropTargetKind = jalsaTix.ItemDataLib.Services.DropTargetKind;
using jalsaTix.Windows;

namespace jalsaTix.Views.Forms;

public partial class DocumentFormView : ContentView, IRecordFormView
{
    /// <summary>
    /// Инициализирует поле выбора категорий водительского удостоверения
    /// </summary>
    private void InitializeDriverLicenseCategories()
    {
        // Clearing first means repeated calls rebuild the tiles instead of appending duplicates.
        // Because it runs before the early return, a view model without this field leaves the
        // layout empty.
        CategoriesFlexLayout.Children.Clear();
        
        var viewModel = _viewModel;
        if (viewModel == null || !viewModel.HasDriverLicenseCategoriesField)
            return;
        
        var selectedCategories = new HashSet<string>();
        if (!string.IsNullOrEmpty(viewModel.Item.DriverLicenseCategories))
        {
            // Empty entries are dropped and codes are trimmed, so "B, C,,BE" yields {B, C, BE}.
            // The set uses the default case-sensitive comparer, so "b" does not match the "B"
            // tile.
            selectedCategories = new HashSet<string>(
                viewModel.Item.DriverLicenseCategories.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => c.Trim())
            );
        }

        // This sets the tile order. A stored code missing from this list gets no tile, but the tap
        // handler keeps it in the string.
        var allCategories = new[] { "A", "A1", "B", "B1", "BE", "C", "C1", "CE", "C1E", "D", "D1", "DE", "D1E", "M", "Tm", "Tb" };

        // Each colour falls back to a literal when there is no current Application or the named
        // resource is absent.
        var primaryColor = Microsoft.Maui.Controls.Application.Current?.Resources.ContainsKey("Primary") == true
            ? (Microsoft.Maui.Graphics.Color)Microsoft.Maui.Controls.Application.Current.Resources["Primary"]!
            : Microsoft.Maui.Graphics.Color.FromArgb("#4285f4");
        
        var grayColor = Microsoft.Maui.Controls.Application.Current?.Resources.ContainsKey("Gray400") == true
            ? (Microsoft.Maui.Graphics.Color)Microsoft.Maui.Controls.Application.Current.Resources["Gray400"]!
            : Microsoft.Maui.Graphics.Color.FromArgb("#BDBDBD");
        
        var textColor = Microsoft.Maui.Controls.Application.Current?.Resources.ContainsKey("TextColor") == true
            ? (Microsoft.Maui.Graphics.Color)Microsoft.Maui.Controls.Application.Current.Resources["TextColor"]!
            : Microsoft.Maui.Graphics.Colors.Black;

        // Создаем квадратики для каждой категории
        foreach (var category in allCategories)
        {
            var categoryCode = category;
            var categoryName = category;
            var isSelected = selectedCategories.Contains(categoryCode);

            var categoryBorder = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Stroke = isSelected ? primaryColor : grayColor,
                StrokeThickness = 2,
                BackgroundColor = isSelected ? primaryColor : Microsoft.Maui.Graphics.Colors.Transparent,
                WidthRequest = 50,
                HeightRequest = 50,
                Margin = new Thickness(0, 5, 10, 5),
                Padding = 0
            };

            var categoryLabel = new Label
            {
                Text = categoryName,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = isSelected ? Microsoft.Maui.Graphics.Colors.White : textColor,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            categoryBorder.Content = categoryLabel;

            var tapGesture = new TapGestureRecognizer();
            // The tap closure captures the colours resolved here, so a later change to the app
            // resources is not picked up until the tiles are rebuilt.
            tapGesture.Tapped += (s, e) => OnCategoryTapped(categoryCode, categoryBorder, categoryLabel, primaryColor, grayColor, textColor);
            categoryBorder.GestureRecognizers.Add(tapGesture);

            CategoriesFlexLayout.Children.Add(categoryBorder);
        }
    }

    /// <summary>
    /// Обработчик нажатия на квадратик категории
    /// </summary>
    private void OnCategoryTapped(string categoryCode, Border border, Label label, 
        Microsoft.Maui.Graphics.Color primaryColor, Microsoft.Maui.Graphics.Color grayColor, Microsoft.Maui.Graphics.Color textColor)
    {
        var viewModel = _viewModel;
        if (viewModel == null)
            return;

        // Получаем текущие выбранные категории
        var selectedCategories = new HashSet<string>();
        // Selection is read from the stored string on every tap rather than from tile state, so
        // the item string stays the single source of truth. Only the tapped tile's visuals are
        // updated.
        if (!string.IsNullOrEmpty(viewModel.Item.DriverLicenseCategories))
        {
            selectedCategories = new HashSet<string>(
                viewModel.Item.DriverLicenseCategories.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => c.Trim())
            );
        }

        // Переключаем состояние категории
        if (selectedCategories.Contains(categoryCode))
        {
            selectedCategories.Remove(categoryCode);
            border.Stroke = grayColor;
            border.BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
            label.TextColor = textColor;
        }
        else
        {
            selectedCategories.Add(categoryCode);
            border.Stroke = primaryColor;
            border.BackgroundColor = primaryColor;
            label.TextColor = Microsoft.Maui.Graphics.Colors.White;
        }

        // Сохраняем выбранные категории
        var sortedCategories = selectedCategories.OrderBy(c => c).ToList();
        viewModel.Item.DriverLicenseCategories = string.Join(",", sortedCategories);
        viewModel.RaiseAllProperties();
    }

    private void AttachWindowsFileDrop()
    {
        if (_windowsFileDropAttached)
            return;

        // The flag is set before attaching, so a second call does nothing; this method never
        // clears it.
        _windowsFileDropAttached = true;

        const WinUiDropTargetKind kind = WinUiDropTargetKind.DocumentImage;

        // The unlock lambda reads VaultLockService.IsLocked at drop time, not at attach time. Each
        // image's accept callback carries its fixed slot number.
        WindowsFileDropService.Attach(
            Photo1Image,
            kind,
            isVaultUnlocked: () => !VaultLockService.IsLocked,
            onAccepted: content => ApplyDroppedPhotoAsync(1, content),
            onRejected: OnDroppedPhotoRejected);
        WindowsFileDropService.Attach(
            Photo2Image,
            kind,
            isVaultUnlocked: () => !VaultLockService.IsLocked,
            onAccepted: content => ApplyDroppedPhotoAsync(2, content),
            onRejected: OnDroppedPhotoRejected);
        WindowsFileDropService.Attach(
            Photo3Image,
            kind,
            isVaultUnlocked: () => !VaultLockService.IsLocked,
            onAccepted: content => ApplyDroppedPhotoAsync(3, content),
            onRejected: OnDroppedPhotoRejected);
    }

    /// <summary>
    /// All work is synchronous and a completed task is returned. With no view model the drop is
    /// ignored.
    /// </summary>
    private Task ApplyDroppedPhotoAsync(int photoIndex, DroppedFileContent content)
    {
        var viewModel = _viewModel;
        if (viewModel == null)
            return Task.CompletedTask;

        var photoData = content.Content;

        // The bytes go to the view model first, so the stored photo does not depend on the preview
        // switch below.
        viewModel.SetPhoto(photoIndex, photoData);

        // The factory creates a fresh MemoryStream over the same array each time the source is
        // loaded. An index other than 1 to 3 is still stored but updates no image.
        ImageSource imageSource = ImageSource.FromStream(() => new MemoryStream(photoData));
        switch (photoIndex)
        {
            case 1:
                Photo1Image.Source = imageSource;
                break;
            case 2:
                Photo2Image.Source = imageSource;
                break;
            case 3:
                Photo3Image.Source = imageSource;
                break;
        }

        viewModel.RaiseAllProperties();
        return Task.CompletedTask;
    }

    private void OnDroppedPhotoRejected(DropVerdict verdict)
    {
        // A null description means this verdict shows nothing.
        var message = WindowsFileDropService.DescribeRejection(verdict);
        if (message == null)
            return;

        // Host is preferred over the parent page. If neither exists, the rejection is dropped
        // silently.
        var page = Host ?? GetParentPage();
        if (page == null)
            return;

        var popup = new MessagePopup(
            AppResource.ImportErrorTitle,
            message,
            MessagePopup.MessageType.Error);
        page.ShowPopup(popup);
    }
}
