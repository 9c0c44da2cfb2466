/*
 * Shows an image in a popup, built either from raw bytes or from an existing ImageSource, with an
 * optional title, and lets the user zoom and pan it. The pinch and double-tap handlers set the
 * image's Scale between 1 and 5. Pan moves the image only while it is zoomed. Both return to an
 * unzoomed, centred state through ResetImage. Fields that persist across gesture events hold the
 * starting scale and translation.
 */
using CommunityToolkit.Maui.Views;
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.Popups
{
    public partial class FullScreenImagePopup : Popup
    {
        /// <summary>
        /// Translation when the pan began; each Running update adds the gesture's total offset to
        /// these, so the image moves relative to its starting position.
        /// </summary>
        private double _startX, _startY;

        public FullScreenImagePopup(byte[] imageData, string title = null)
        {
            InitializeComponent();

            if (imageData != null && imageData.Length > 0)
            {
                // The factory makes a new MemoryStream over the same bytes each time it is called;
                // null or empty data leaves Source unset.
                FullScreenImage.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(imageData));
            }

            SetupTitle(title);
        }

        public FullScreenImagePopup(ImageSource imageSource, string title = null)
        {
            InitializeComponent();
            FullScreenImage.Source = imageSource;
            SetupTitle(title);
        }

        private void SetupTitle(string title)
        {
            // A null or empty title leaves TitleLabel untouched.
            if (!string.IsNullOrEmpty(title))
            {
                TitleLabel.Text = title;
                TitleLabel.IsVisible = true;
            }
        }

        private double _startScale = 1, _currentScale = 1;

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (sender is not Image image)
            {
                return;
            }

            if (e.Status == GestureStatus.Started)
            {
                _startScale = image.Scale;
                image.AnchorX = 0.5;
                image.AnchorY = 0.5;
                return;
            }

            if (e.Status == GestureStatus.Running)
            {
                // Example: a start scale of 2 with pinch factor 3 gives 6, clamped to 5; factor
                // 0.3 gives 0.6, clamped to 1.
                var newScale = Math.Clamp(_startScale * e.Scale, 1.0, 5.0);

                image.Scale = newScale;
                _currentScale = newScale;
                return;
            }

            // A pinch that ends at scale 1 also clears any leftover pan offset.
            if (e.Status == GestureStatus.Completed && _currentScale <= 1.0)
            {
                ResetImage(image);
            }
        }

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            // Pan is ignored at scale 1 or below, so an unzoomed image cannot be dragged.
            if (sender is not Image image || image.Scale <= 1.0)
            {
                return;
            }

            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    _startX = image.TranslationX;
                    _startY = image.TranslationY;
                    break;
                case GestureStatus.Running:
                    image.TranslationX = _startX + e.TotalX;
                    image.TranslationY = _startY + e.TotalY;
                    break;
            }
        }

        private void OnDoubleTapped(object sender, TappedEventArgs e)
        {
            if (sender is not Image image)
            {
                return;
            }

            // Double tap toggles: any zoom resets to 1, otherwise the scale jumps to 2.
            if (image.Scale > 1.0)
            {
                ResetImage(image);
            }
            else
            {
                image.Scale = 2.0;
                _currentScale = 2.0;
            }
        }

        private void ResetImage(Image image)
        {
            image.Scale = 1.0;
            image.TranslationX = 0;
            image.TranslationY = 0;
            // _currentScale must stay in step, because the pinch Completed check reads it.
            _currentScale = 1.0;
        }

        private void OnBackgroundTapped(object sender, TappedEventArgs e) => CloseAsync();

        private void OnCloseButtonTapped(object sender, TappedEventArgs e) => CloseAsync();
    }
}
