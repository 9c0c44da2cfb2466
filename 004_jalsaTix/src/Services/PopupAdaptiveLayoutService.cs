/*
 * Switches popups that are not full-window between their own look and a centered dialog look
 * whenever the adaptive layout crosses the compact boundary. A modal push whose page is a Grid
 * holding a Border around a Popup is recorded in a static list and given the look for the current
 * layout. A modal pop drops that entry. Each OpenPopup saves the popup, page and card settings
 * before applying the dialog look, and writes them back when the layout turns compact again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Maui.Views;
using jalsaTix.Services.Layout;
using jalsaTix.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace jalsaTix.Services;

/// <summary>
/// Keeps the existing Popup views, but changes their presentation at the
/// platform-neutral adaptive layout boundary.
/// </summary>
public static class PopupAdaptiveLayoutService
{
    private const double WindowMargin = 24;
    private const double DialogCornerRadius = 20;
    private static readonly Color s_overlayColor = Color.FromArgb("#80000000");

    /// <summary>
    /// Guards Attach so the handlers subscribe only once; a second subscription would record each
    /// pushed popup twice.
    /// </summary>
    private static bool s_isAttached;
    private static readonly List<OpenPopup> s_openPopups = new();

    public static void Attach(Application application)
    {
        if (s_isAttached)
        {
            return;
        }

        s_isAttached = true;
        application.ModalPushing += OnModalPushing;
        application.ModalPopped += OnModalPopped;
        AdaptiveLayoutService.Current.LayoutChanged += OnLayoutChanged;
    }

    private static void OnModalPushing(object? sender, ModalPushingEventArgs e)
    {
        if (e.Modal is not ContentPage
            {
                Content: Grid rootGrid
            } page)
        {
            return;
        }

        var host = rootGrid.Children.OfType<Border>()
            .FirstOrDefault(b => b.Content is Popup);
        if (host?.Content is not Popup popup)
        {
            return;
        }

        var size = PopupLayout.GetSize(popup);
        if (size == PopupSize.FullWindow)
        {
            return;
        }

        var openPopup = new OpenPopup(page, host, popup);
        s_openPopups.Add(openPopup);
        // A new entry starts with _isWide false, so in compact layout Apply(false) changes
        // nothing, while in wide layout it saves the current settings and applies the dialog look.
        openPopup.Apply(!AdaptiveLayoutService.Current.CurrentLayout.IsCompact);
    }

    private static void OnModalPopped(object? sender, ModalPoppedEventArgs e)
    {
        // Entries are matched by page reference and dropped without calling Restore.
        s_openPopups.RemoveAll(p => p.Page == e.Modal);
    }

    private static void OnLayoutChanged(object? sender, AdaptiveLayoutChangedEventArgs e)
    {
        // Apply depends only on compact versus not, so resizes within one side are ignored and the
        // width set on entering wide is kept.
        if (!e.IsCompactBoundaryCrossed)
        {
            return;
        }

        foreach (var openPopup in s_openPopups)
        {
            openPopup.Apply(!e.Current.IsCompact);
        }
    }

    private sealed class OpenPopup
    {
        private readonly Border _host;
        private readonly Popup _popup;
        private readonly Border _card;

        private bool _isWide;
        private LayoutOptions _horizontalOptions;
        private LayoutOptions _verticalOptions;
        private Thickness _margin;
        private Thickness _popupPadding;
        private double _widthRequest;
        private Color _overlayColor;
        private IShape? _cardShape;
        private Shadow? _cardShadow;
        private Thickness _cardPadding;

        public OpenPopup(ContentPage page, Border host, Popup popup)
        {
            Page = page;
            _host = host;
            _popup = popup;
            _card = popup.Content as Border ?? host;
        }

        public ContentPage Page { get; }

        public void Apply(bool isWide)
        {
            // Skipping repeats protects the saved values: a second SaveAndApplyWide would
            // overwrite them with the dialog settings, and Restore could no longer return to the
            // originals.
            if (isWide == _isWide)
            {
                return;
            }

            if (isWide)
            {
                SaveAndApplyWide();
            }
            else
            {
                Restore();
            }

            _isWide = isWide;
        }

        private void SaveAndApplyWide()
        {
            _horizontalOptions = _popup.HorizontalOptions;
            _verticalOptions = _popup.VerticalOptions;
            _margin = _popup.Margin;
            _popupPadding = _popup.Padding;
            _widthRequest = _popup.WidthRequest;
            _overlayColor = Page.BackgroundColor;
            _cardShape = _card.StrokeShape;
            _cardShadow = _card.Shadow;
            _cardPadding = _card.Padding;

            var preferredWidth = PopupLayout.GetWidth(PopupLayout.GetSize(_popup));
            var availableWidth = AdaptiveLayoutService.Current.LastWidthDip;
            if (availableWidth > 0)
            {
                // Example: with 500 dip available the width is capped at 500 − 48 = 452; a width
                // of zero or less leaves the preferred width unchanged.
                preferredWidth = Math.Min(preferredWidth, availableWidth - WindowMargin * 2);
            }

            _popup.HorizontalOptions = LayoutOptions.Center;
            _popup.VerticalOptions = LayoutOptions.Center;
            _popup.Margin = new Thickness(WindowMargin);
            _popup.WidthRequest = preferredWidth;
            Page.BackgroundColor = s_overlayColor;

            // Popup padding is zeroed only when the card is a separate Border inside the popup
            // rather than the host itself.
            if (!ReferenceEquals(_card, _host))
            {
                _popup.Padding = new Thickness(0);
            }

            _card.StrokeShape = new RoundRectangle
            {
                CornerRadius = GetDialogCornerRadius(_card.StrokeShape)
            };
            // A shadow is added only if the card has none; Restore puts back the saved value, even
            // when that value is null.
            _card.Shadow ??= new Shadow
            {
                Brush = Brush.Black,
                Opacity = 0.50f,
                Radius = 24,
                Offset = new Point(0, 8)
            };

            var cardPadding = _card.Padding;
            // Example: padding (16, 12, 16, 40) becomes (16, 12, 16, 12), so the bottom never
            // exceeds the top.
            if (cardPadding.Bottom > cardPadding.Top)
            {
                _card.Padding = new Thickness(
                    cardPadding.Left,
                    cardPadding.Top,
                    cardPadding.Right,
                    cardPadding.Top);
            }
        }

        private void Restore()
        {
            _popup.HorizontalOptions = _horizontalOptions;
            _popup.VerticalOptions = _verticalOptions;
            _popup.Margin = _margin;
            _popup.Padding = _popupPadding;
            _popup.WidthRequest = _widthRequest;
            Page.BackgroundColor = _overlayColor;
            _card.StrokeShape = _cardShape;
            _card.Shadow = _cardShadow;
            _card.Padding = _cardPadding;
        }

        private static CornerRadius GetDialogCornerRadius(IShape? shape)
        {
            if (shape is RoundRectangle rr
                && rr.CornerRadius.BottomLeft > 0
                && rr.CornerRadius.BottomRight > 0)
            {
                // A rounded shape is kept only if both bottom corners are rounded; for example,
                // (20, 20, 0, 0) is replaced by a uniform radius of 20.
                return rr.CornerRadius;
            }

            return new CornerRadius(DialogCornerRadius);
        }
    }
}
