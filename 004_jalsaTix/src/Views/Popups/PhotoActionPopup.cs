/*
 * Shows a popup offering gallery, camera, delete and cancel choices with caller-supplied texts.
 * Each tap handler stores its choice in SelectedAction and then closes the popup, so callers can
 * read the choice once it has closed. The camera option appears only where capture is supported,
 * and delete only when requested.
 */
using CommunityToolkit.Maui.Views;

namespace jalsaTix.Views.Popups;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PhotoActionPopup : Popup
{
    public enum PhotoAction
    {
        /// <summary>
        /// Default value, also set by cancel, so SelectedAction reads None unless a photo option
        /// was tapped.
        /// </summary>
        None,
        PickFromGallery,
        TakePhoto,
        Delete
    }

    public PhotoAction SelectedAction { get; private set; } = PhotoAction.None;

    public PhotoActionPopup(string title, string galleryText, string cameraText, string deleteText, string cancelText, bool showDeleteButton = false)
    {
        // Must run first because it creates the labels and buttons assigned below.
        InitializeComponent();

        TitleLabel.Text = title;
        GalleryLabel.Text = galleryText;
        CameraLabel.Text = cameraText;
        DeleteLabel.Text = deleteText;
        CancelButton.Text = cancelText;

        // Delete button visibility
        DeleteButton.IsVisible = showDeleteButton;

        // Camera button visibility
        CameraButton.IsVisible = MediaPicker.Default.IsCaptureSupported;
    }

    private async void OnGalleryTapped(object? sender, TappedEventArgs e)
    {
        SelectedAction = PhotoAction.PickFromGallery;
        // The choice is set before closing so it is already recorded when the popup closes.
        await CloseAsync();
    }

    private async void OnCameraTapped(object? sender, TappedEventArgs e)
    {
        SelectedAction = PhotoAction.TakePhoto;
        await CloseAsync();
    }

    private async void OnDeleteTapped(object? sender, TappedEventArgs e)
    {
        SelectedAction = PhotoAction.Delete;
        await CloseAsync();
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        SelectedAction = PhotoAction.None;
        await CloseAsync();
    }
}
