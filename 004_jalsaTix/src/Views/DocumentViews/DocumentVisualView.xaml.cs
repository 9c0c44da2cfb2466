/*
 * Drives a document's visual carousel and its photo face. It keeps the left and right arrows in
 * step with the carousel position. A tap on a photo slide opens it full screen, and a tap on a
 * label copies its text. Both tap paths for the photo face lead to one action popup, whose choice
 * picks, captures or removes the image through the DocumentDetailViewModel in the binding context.
 * Each flow needs a parent page, found by walking up the element tree, to show popups and alerts.
 * OnBindingContextChanged must run first so that the current carousel items forward their
 * photo-face taps to this view.
 */
using System;
using System.Linq;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using jalsaTix.ViewModels;
using jalsaTix.Views.Popups;
using jalsaTix.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.IO;
using jalsaTix.Resources;


namespace jalsaTix.Views.DocumentViews;

public partial class DocumentVisualView : ContentView
{
    /// <summary>
    /// These localized strings are read once, when the view is constructed, and every later use
    /// sees those captured values.
    /// </summary>
    private string PhotoFaceTitle = AppResource.DocumentPhotoFaceTitle;
    private string PhotoFacePickFromGallery = AppResource.DocumentPhotoFacePickFromGallery;
    private string PhotoFaceTakeSelfie = AppResource.DocumentPhotoFaceTakeSelfie;
    private string PhotoFaceDelete = AppResource.DocumentPhotoFaceDelete;
    private string PhotoFacePermissionTitle = AppResource.CameraPermissionTitle;
    private string PhotoFacePermissionGallery = AppResource.PermissionGallery;
    private string PhotoFacePermissionCamera = AppResource.CameraPermission;
    private string PhotoFaceCameraUnavailable = AppResource.CameraUnavailable;
    private string PhotoFaceProcessError = AppResource.DocumentPhotoFaceProcessError;
    private string PhotoFaceWarningTitle = AppResource.DocumentPhotoFaceWarningTitle;
    private string PhotoFaceTooLarge = AppResource.DocumentPhotoFaceTooLarge;
    private string PhotoFaceAdded = AppResource.DocumentPhotoFaceAdded;
    
    public DocumentVisualView()
    {
        // This call must come before the ChildAdded subscription, because VisualCarousel is only
        // created by it.
        InitializeComponent();
        // The slides' templates are resource dictionaries, which cannot name a handler here: each
        // slide gets the tap as the carousel adds it (the handler opens photo slides only).
        VisualCarousel.ChildAdded += (_, e) =>
        {
            // Each added Border gets its own recognizer. Children that are not a Border get none,
            // because the `as` cast yields null.
            var tap = new TapGestureRecognizer();
            tap.Tapped += OnCarouselPhotoTapped;
            (e.Element as Border)?.GestureRecognizers.Add(tap);
        };
    }
    
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        
        // VisualCarousel is null if the context changes before InitializeComponent has created it,
        // and then nothing is reset or subscribed.
        if (VisualCarousel == null) return;
        
        try
        {
            // Сбрасываем позицию при изменении контекста данных
            VisualCarousel.Position = 0;
            // Resetting to slide 0 before this call means the left arrow comes out hidden for the
            // new context.
            UpdateNavigationArrows();
            
            // Подписываемся на события фото лиц элементов карусели
            if (BindingContext is DocumentDetailViewModel viewModel)
            {
                foreach (var item in viewModel.VisualCarouselItems)
                {
                    // Removing the handler first leaves at most one subscription per item when the
                    // same item survives into a later context, so one tap opens one popup rather
                    // than several.
                    item.PhotoFaceTapped -= OnPhotoFaceTappedFromCommand;
                    item.PhotoFaceTapped += OnPhotoFaceTappedFromCommand;
                }
            }
        }
        catch (Exception)
        {
            // Игнорируем ошибки инициализации
        }
    }
    
    /// <summary>
    /// Sends the item's event, raised from its command, into the same popup flow as a direct tap.
    /// </summary>
    private async void OnPhotoFaceTappedFromCommand(object? sender, System.EventArgs e)
    {
        await OnPhotoFaceTappedInternal();
    }
    
    private void UpdateNavigationArrows()
    {
        try
        {
            // The count is only available when ItemsSource is an IList; null or any other
            // enumerable hides both arrows. With 3 items, position 1 shows both arrows, position 2
            // hides the right one, and position 0 hides the left one.
            if (VisualCarousel?.ItemsSource is System.Collections.IList items && items != null)
            {
                var currentPosition = VisualCarousel.Position;
                var itemsCount = items.Count;
                
                // Левая стрелка видна если позиция > 0
                LeftArrow.IsVisible = currentPosition > 0;
                
                // Правая стрелка видна если позиция < последнего индекса
                RightArrow.IsVisible = currentPosition < itemsCount - 1;
            }
            else
            {
                // Если нет элементов или данные еще не загружены
                LeftArrow.IsVisible = false;
                RightArrow.IsVisible = false;
            }
        }
        catch (Exception)
        {
            // В случае ошибки скрываем стрелки
            LeftArrow.IsVisible = false;
            RightArrow.IsVisible = false;
        }
    }
    
    private void OnCarouselPositionChanged(object? sender, Microsoft.Maui.Controls.PositionChangedEventArgs e)
    {
        // Runs after swipes as well as arrow taps, so arrow visibility follows every position
        // change.
        UpdateNavigationArrows();
    }
    
    private void OnLeftArrowTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        try
        {
            // Stopping at 0 keeps the position from going negative.
            if (VisualCarousel != null && VisualCarousel.Position > 0)
            {
                VisualCarousel.Position--;
            }
        }
        catch (Exception)
        {
            // Игнорируем ошибки навигации
        }
    }
    
    private void OnRightArrowTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        try
        {
            // This needs the same IList as UpdateNavigationArrows. With a single item, Count - 1
            // is 0, so the carousel never moves.
            if (VisualCarousel?.ItemsSource is System.Collections.IList items && 
                items != null && VisualCarousel.Position < items.Count - 1)
            {
                VisualCarousel.Position++;
            }
        }
        catch (Exception)
        {
            // Игнорируем ошибки навигации
        }
    }
    
    private async void OnItemLabelClicked(object? sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        // Находим Label внутри Border
        Label? labelToCopy = null;
        
        // A Border whose content is a Label uses that Label. Otherwise the first Label among a
        // layout's direct children is used, and labels nested deeper are not found.
        if (sender is Border border)
        {
            // Ищем Label внутри контента Border
            labelToCopy = (border.Content as Label) ?? 
                         ((border.Content as Layout)?.Children.OfType<Label>().FirstOrDefault());
        }
        else if (sender is Label label)
        {
            // Если нажали на текст напрямую
            labelToCopy = label;
        }
        
        // A missing label or empty text returns early, so the clipboard is left untouched and no
        // toast appears.
        if (labelToCopy == null || string.IsNullOrEmpty(labelToCopy.Text)) return;
        
        // Копируем в буфер обмена
        await Clipboard.SetTextAsync(labelToCopy.Text);
        
        // Показываем Toast
        await Toast.Make(AppResource.ToastCopyClipboard, ToastDuration.Short).Show();
    }
    
    private Page? GetParentPage()
    {
        // Ищем родительскую страницу
        Element? parent = this.Parent;
        // Returns null while the view is not attached under a page; callers then skip their popups
        // and alerts without telling the user.
        while (parent != null)
        {
            if (parent is Page page)
                return page;
            parent = parent.Parent;
        }
        return null;
    }
    
    // Событие Tap на фото лица
    private async void OnPhotoFaceTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        await OnPhotoFaceTappedInternal();
    }
    
    private async System.Threading.Tasks.Task OnPhotoFaceTappedInternal()
    {
        // Получаем ViewModel
        object? bindingContext = BindingContext;
        // Both a DocumentDetailViewModel context and a parent page are required; without either,
        // the tap does nothing.
        if (bindingContext is not DocumentDetailViewModel viewModel) return;
        
        // Показываем popup с действиями
        if (GetParentPage() is not Page parentPage)
            return;

        try
        {
            // The last argument passes whether a photo face is currently set.
            var popup = new PhotoActionPopup(
                PhotoFaceTitle,
                PhotoFacePickFromGallery,
                PhotoFaceTakeSelfie,
                PhotoFaceDelete,
                AppResource.Cancel,
                viewModel.HasPhotoFace
            );

            // The await returns once the popup closes, so SelectedAction is read only after the
            // user has chosen.
            await parentPage.ShowPopupAsync(popup);

            // Обрабатываем выбор
            if (popup.SelectedAction == PhotoActionPopup.PhotoAction.None)
                return;
            
            switch (popup.SelectedAction)
            {
                case PhotoActionPopup.PhotoAction.PickFromGallery:
                    await PickPhotoFace(viewModel);
                    break;
                    
                case PhotoActionPopup.PhotoAction.TakePhoto:
                    await TakePhotoFace(viewModel);
                    break;
                    
                case PhotoActionPopup.PhotoAction.Delete:
                    viewModel.RemovePhotoFace();
                    break;
            }

            // Saving runs after every chosen action, even when the picker was cancelled or
            // processing failed, because those paths return normally instead of throwing.
            // Exceptions from saving are swallowed by the catch below.
            await viewModel.SaveItem();
        }
        catch (Exception)
        {
            // Игнорируем ошибки popup
        }
    }

    private async void OnCarouselPhotoTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        try
        {
            // Only photo slides that carry data open full screen; taps on other slides do nothing.
            if (sender is Border border &&
                border.BindingContext is DocumentVisualCarouselItem carouselItem &&
                carouselItem.IsPhoto &&
                carouselItem.PhotoData != null)
            {
                await ShowFullScreenPhoto(carouselItem.PhotoData, carouselItem.Title);
            }
        }
        catch (Exception)
        {
            // Игнорируем ошибки показа изображения
        }
    }

    private async System.Threading.Tasks.Task ShowFullScreenPhoto(byte[] photoData, string title)
    {
        try
        {
            var parentPage = GetParentPage();
            // Without a parent page the popup is not shown.
            if (parentPage == null) return;

            var popup = new FullScreenImagePopup(photoData, title);
            await parentPage.ShowPopupAsync(popup);
        }
        catch (Exception)
        {
            // Игнорируем ошибки показа popup
        }
    }
    
    private async System.Threading.Tasks.Task PickPhotoFace(DocumentDetailViewModel viewModel)
    {
        try
        {
            // Вызываем MediaPicker напрямую
            var photo = await MediaPicker.Default.PickPhotoAsync();
            
            // A null result means the user cancelled the picker, and nothing is processed.
            if (photo != null)
            {
                await ProcessPhotoFace(photo, viewModel);
            }
        }
        catch (PermissionException)
        {
            // PermissionException is caught before the general handler, so a denied gallery
            // permission gets its own message, while other failures show the raw exception text.
            await DisplayAlert(PhotoFacePermissionTitle, PhotoFacePermissionGallery);
        }
        catch (Exception ex)
        {
            await DisplayAlert(AppResource.Error, ex.Message);
        }
    }
    
    private async System.Threading.Tasks.Task TakePhotoFace(DocumentDetailViewModel viewModel)
    {
        try
        {
            // Devices that cannot capture get the camera-unavailable alert instead of the capture
            // call.
            if (MediaPicker.Default.IsCaptureSupported)
            {
                // Вызываем MediaPicker напрямую
                var photo = await MediaPicker.Default.CapturePhotoAsync();
                
                if (photo != null)
                {
                    await ProcessPhotoFace(photo, viewModel);
                }
            }
            else
            {
                await DisplayAlert(AppResource.Error, PhotoFaceCameraUnavailable);
            }
        }
        catch (PermissionException)
        {
            // A denied camera permission shows the camera-specific message.
            await DisplayAlert(PhotoFacePermissionTitle, PhotoFacePermissionCamera);
        }
        catch (Exception ex)
        {
            await DisplayAlert(AppResource.Error, ex.Message);
        }
    }
    
    private async System.Threading.Tasks.Task ProcessPhotoFace(FileResult photo, DocumentDetailViewModel viewModel)
    {
        try
        {
            // The loading flag is cleared in finally, so it resets on success, on each early
            // return and on an exception.
            viewModel.IsPhotoFaceLoading = true;
            
            // The whole file is copied into memory, because the photo service takes a byte array.
            using var stream = await photo.OpenReadAsync();
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            byte[] photoData = memoryStream.ToArray();
            
            // Обрабатываем фото для документов
            var photoService = new DocumentPhotoService();
            var result = await photoService.ProcessDocumentPhotoAsync(photoData, true);
            
            // A failed result, or a success without image data, shows the service's message, or a
            // generic one when the service gives none, and leaves the current photo unchanged.
            if (!result.Success || result.ImageData == null)
            {
                await DisplayAlert(
                    AppResource.Error,
                    result.ErrorMessage ?? PhotoFaceProcessError
                );
                return;
            }
            
            var photoBytes = result.ImageData;
            // The 2 MiB limit (2,097,152 bytes) is checked on the processed output, not on the
            // picked file: a 5 MB original whose processed result is 1.5 MB is accepted.
            if (photoBytes.Length > 2 * 1024 * 1024)
            {
                await DisplayAlert(
                    PhotoFaceWarningTitle,
                    PhotoFaceTooLarge
                );
                return;
            }
            
            // The photo is only set after processing succeeds and the size check passes; the
            // caller then saves it.
            viewModel.SetPhotoFace(photoBytes);
            
            await Toast.Make(
                PhotoFaceAdded,
                ToastDuration.Short
            ).Show();
        }
        catch (Exception ex)
        {
            await DisplayAlert(AppResource.Error, ex.Message);
        }
        finally
        {
            viewModel.IsPhotoFaceLoading = false;
        }
    }
    
    private async System.Threading.Tasks.Task DisplayAlert(string title, string message)
    {
        // Without a parent page the alert is dropped silently, so errors in a detached view go
        // unseen.
        if (GetParentPage() is Page parentPage)
        {
            await parentPage.DisplayAlert(title, message, AppResource.OK);
        }
    }
}
