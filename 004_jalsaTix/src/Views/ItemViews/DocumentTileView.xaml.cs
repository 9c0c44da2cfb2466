using System;
using Microsoft.Maui.Controls;
using PointerEventArgs = Microsoft.Maui.Controls.PointerEventArgs;
using ResourceDictionary = Microsoft.Maui.Controls.ResourceDictionary;

namespace jalsaTix.Views.ItemViews
{
    /// <summary>
    /// Card-like document tile.
    /// </summary>
    public partial class DocumentTileView : ContentView
    {
        /// <summary>Raised when the user opens the item.</summary>
        public event EventHandler<ItemDataLib.Models.BaseItem> OpenItemRequested;

        /// <summary>Raised when the user asks to edit the item.</summary>
        public event EventHandler<ItemDataLib.Models.BaseItem> EditItemRequested;

        /// <summary>WinUI right-click delete (row action also supports delete).</summary>
        public event EventHandler<ItemDataLib.Models.BaseItem> WindowsDeleteRequested;

        public DocumentTileView()
        {
            InitializeComponent();
            ApplyCornerRadius(
                Services.Layout.AdaptiveLayoutService.Current.CurrentLayout.IsCompact ? 8 : 12);
        }

        /// <summary>
        /// Turns the tile into a non-interactive preview card.
        /// </summary>
        public void EnterPreviewMode()
        {
            InputTransparent = true;
            ApplyPreviewMode();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is ItemDataLib.Models.DocumentItem document)
            {
                var typeName = new Converters.DocumentTypeToStringConverter()
                           .Convert(document.DocumentType, typeof(string), null,
                               System.Globalization.CultureInfo.CurrentUICulture) as string
                       ?? string.Empty;
                ApplyAccessibleName($"{typeName}: {document.Text}");
            }
        }

        private void ApplyCornerRadius(double radius)
        {
#if WINDOWS
            foreach (var border in new[] { RootBorderWinUI, HoverFrameWinUI, SelectionFrameWinUI })
            {
                if (border.StrokeShape is Microsoft.Maui.Controls.Shapes.RoundRectangle shape)
                    shape.CornerRadius = radius;
            }
#endif
        }

        private void ApplyAccessibleName(string name)
        {
#if WINDOWS
            Services.Accessibility.AutomationNameHelper.SetName(FocusButtonWinUI, name);
#endif
        }

        private void ApplyPreviewMode()
        {
#if WINDOWS
            FocusButtonWinUI.IsVisible = false;
            RowActionsWinUI.IsVisible = false;
#endif
        }

        private void OnPointerOverChanged(bool isOver)
        {
#if WINDOWS
            HoverFrameWinUI.IsVisible = isOver;
            RowActionsWinUI.NotifyPointerOver(isOver);
#endif
        }

        private void OnFocusChanged(bool isFocused)
        {
#if WINDOWS
            RowActionsWinUI.NotifyFocusChanged(isFocused);
#endif
        }

        private void OnTileTapped(object sender, TappedEventArgs e)
        {
            RaiseOpen();
        }

        private void OnRowFocusButtonClicked(object sender, EventArgs e) => RaiseOpen();

        private void OnContextMenuOpen(object sender, EventArgs e)
        {
            RaiseOpen();
        }

        private void OnContextMenuEdit(object sender, EventArgs e)
        {
            if (BindingContext is ItemDataLib.Models.BaseItem item)
                EditItemRequested?.Invoke(this, item);
        }

        private void OnContextMenuDelete(object sender, EventArgs e)
        {
            if (BindingContext is ItemDataLib.Models.BaseItem item)
                WindowsDeleteRequested?.Invoke(this, item);
        }

        private void OnRowPointerEntered(object sender, PointerEventArgs e)
        {
            OnPointerOverChanged(true);
        }

        private void OnRowPointerExited(object sender, PointerEventArgs e)
        {
            OnPointerOverChanged(false);
        }

        private void OnRowFocused(object sender, FocusEventArgs e)
        {
            OnFocusChanged(true);
        }

        private void OnRowUnfocused(object sender, FocusEventArgs e)
        {
            OnFocusChanged(false);
        }

        private void OnRowActionInvoked(object sender, ItemActionInvokedEventArgs e)
        {
            if (!(BindingContext is ItemDataLib.Models.BaseItem item))
                return;

            switch (e.Action)
            {
                case ItemDataLib.Layout.ItemAction.Open:
                    OpenItemRequested?.Invoke(this, item);
                    break;
                case ItemDataLib.Layout.ItemAction.Edit:
                    EditItemRequested?.Invoke(this, item);
                    break;
                case ItemDataLib.Layout.ItemAction.Delete:
                    WindowsDeleteRequested?.Invoke(this, item);
                    break;
            }
        }

        private void RaiseOpen()
        {
            if (BindingContext is ItemDataLib.Models.BaseItem item)
                OpenItemRequested?.Invoke(this, item);
        }
    }
}
