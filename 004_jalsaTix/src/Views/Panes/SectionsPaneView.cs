/*
 * Shows the categories of a bound CategoryViewModel as a list of tiles that ends with an add tile,
 * and switches to a form mode in which an inline section form replaces the list. In form mode,
 * fixed rows and a live tile are built around the form following a plan from
 * SectionFormLayoutDecision. The list's selection follows
 * AdaptiveSessionState.Current.SelectedCategory while the pane is showing. Taps, selections and
 * row actions are not handled here; they are passed on as events. AlignWithGrid splits the grid
 * inset between MAUI margins and padding on the native list control.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services.Forms;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using jalsaTix.Views.Forms;
using jalsaTix.Views.ItemViews;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.Panes
{
    public partial class SectionsPaneView : ContentView, IPaneView
    {
        /// <summary>
        /// Form-mode rows carry their own 8-unit side margin (FormModeRowMargin), so this amount is
        /// taken back off the form insets to line those rows up with the list tiles.
        /// </summary>
        private const double FormRowSideMargin = 8d;
        /// <summary>
        /// At most this much of the right inset goes into native list padding; whatever is left of
        /// the inset becomes the list's outer right margin.
        /// </summary>
        private const double ScrollBarGutter = 16d;

        private static readonly Thickness FormModeRowMargin = new Thickness(8d, 4d, 8d, 4d);

        /// <summary>
        /// Presents viewModel.Categories followed by AddCategoryTile.Instance as the list source;
        /// it is detached and replaced whenever the binding context changes.
        /// </summary>
        private TrailingItemCollection<Category> m_adapter;
        private SectionFormView m_activeForm;
        /// <summary>
        /// The GUID is kept rather than an index, so each rebuild finds the edited row again even
        /// after the collection has changed.
        /// </summary>
        private string m_editedSectionGuid;
        private SectionLiveTile m_liveTile;
        /// <summary>
        /// Kept so that the padding can be applied again once the native handler exists, because
        /// AlignWithGrid may run before it does.
        /// </summary>
        private double m_nativeListRightPadding;

        public event EventHandler<Category> SectionOpenRequested;
        public event EventHandler AddCategoryRequested;
        public event EventHandler<Category> CategoryEditRequested;
        public event EventHandler<Category> CategoryDeleteRequested;

        public SectionsPaneView()
        {
            InitializeComponent();
            ApplyNativeListSpacing();
        }

        public bool IsFormModeActive => m_activeForm != null;

        private void ApplyNativeListSpacing()
        {
            SectionsListView.Margin = new Thickness(8d, 4d, 8d, 0d);
            SectionsListView.ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 4d };
            // The platform view does not exist until a handler is attached, so the stored padding
            // is applied again at that point.
            SectionsListView.HandlerChanged += (_, _) => ApplyNativeListRightPadding();
        }

        public void FocusSection(Category category)
        {
            FocusTileButton(SectionsListView, category, 5);
        }

        /// <summary>
        /// Looks for a realized Button whose BindingContext is this very category and tries to
        /// focus it, 30 ms after each call. If no button is found or Focus returns false, it
        /// schedules itself again with one attempt fewer. From FocusSection, which passes 5, that
        /// gives up to six tries, about 180 ms in all.
        /// </summary>
        internal static void FocusTileButton(VisualElement root, Category category, int attemptsLeft)
        {
            root.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(30), () =>
            {
                Button button = root.GetVisualTreeDescendants()
                    .OfType<Button>()
                    .FirstOrDefault(b => ReferenceEquals(b.BindingContext, category) && b.Handler != null);

                if (button != null && button.Focus())
                {
                    return;
                }

                if (attemptsLeft > 0)
                {
                    FocusTileButton(root, category, attemptsLeft - 1);
                }
            });
        }

        /// <summary>
        /// Example: tileInset 24 gives native padding 16 and right margin 8, so the list margin is
        /// (24, top, 8, 0). The form scroll gets left 16 and right 8, and the stack padding is 8;
        /// together with the rows' own 8 margin, each side again totals 24. With tileInset 10,
        /// native padding is 10, the right margin is 0, the form left is 2 and the stack padding is
        /// 2.
        /// </summary>
        public void AlignWithGrid(double tileInset, double topInset)
        {
            double nativeRightPadding = Math.Min(ScrollBarGutter, tileInset);
            double rightMargin = tileInset - nativeRightPadding;

            Thickness listMargin = new Thickness(tileInset, topInset, rightMargin, 0d);
            if (SectionsListView.Margin != listMargin)
            {
                SectionsListView.Margin = listMargin;
            }

            SetNativeListRightPadding(nativeRightPadding);

            double formLeft = Math.Max(tileInset - FormRowSideMargin, 0d);
            Thickness formMargin = new Thickness(formLeft, topInset, rightMargin, 0d);
            if (FormModeScroll.Margin != formMargin)
            {
                FormModeScroll.Margin = formMargin;
            }

            Thickness stackPadding = new Thickness(0d, 0d, Math.Max(nativeRightPadding - FormRowSideMargin, 0d), 0d);
            if (FormModeStack.Padding != stackPadding)
            {
                FormModeStack.Padding = stackPadding;
            }
        }

        private void SetNativeListRightPadding(double right)
        {
            m_nativeListRightPadding = right;
            ApplyNativeListRightPadding();
        }

        /// <summary>
        /// The state fields are set before RebuildFormModeRows, because it reads both of them. A
        /// null editedSection means no existing row is being edited.
        /// </summary>
        public void ShowSectionForm(SectionFormView form, Category editedSection)
        {
            m_activeForm = form;
            m_editedSectionGuid = editedSection?.GUID;
            FormHostContainer.Content = form;
            RebuildFormModeRows();
            SectionsListView.IsVisible = false;
            FormModeScroll.IsVisible = true;
        }

        /// <summary>
        /// The live tile is detached before its row stacks are cleared. The list becomes visible
        /// again only after all form-mode state is gone.
        /// </summary>
        public void HideSectionForm()
        {
            m_activeForm = null;
            m_editedSectionGuid = null;
            DetachLiveTile();
            FormModeScroll.IsVisible = false;
            FormHostContainer.Content = null;
            RowsBeforeStack.Children.Clear();
            RowsAfterStack.Children.Clear();
            SectionsListView.IsVisible = true;
        }

        public void RefreshFormModeRows()
        {
            if (m_activeForm != null)
            {
                RebuildFormModeRows();
            }
        }

        /// <summary>
        /// Does nothing unless the context is a CategoryViewModel. The edited index stays null when
        /// adding, or when no GUID matches under ordinal comparison. For instance, if the plan for
        /// five categories gives RowsBeforeForm 2 and ReplacesEditedRow true, rows 0–1 go above,
        /// then the live tile, and rows 3–4 go below.
        /// </summary>
        private void RebuildFormModeRows()
        {
            if (BindingContext is not CategoryViewModel viewModel)
            {
                return;
            }

            ObservableCollection<Category> categories = viewModel.Categories;
            int? editedIndex = null;

            if (m_editedSectionGuid != null)
            {
                for (int i = 0; i < categories.Count; i++)
                {
                    if (string.Equals(categories[i].GUID, m_editedSectionGuid, StringComparison.Ordinal))
                    {
                        editedIndex = i;
                        break;
                    }
                }
            }

            SectionListPlan plan = SectionFormLayoutDecision.ResolveList(categories.Count, editedIndex);

            // Any previous live tile is detached before a new one is created, so no old tile stays
            // attached.
            DetachLiveTile();
            RowsBeforeStack.Children.Clear();
            RowsAfterStack.Children.Clear();

            // The loop is also bounded by Count, so a plan asking for more rows than exist cannot
            // index past the end.
            for (int i = 0; i < plan.RowsBeforeForm && i < categories.Count; i++)
            {
                RowsBeforeStack.Children.Add(CreateFormModeRow(categories[i]));
            }

            // The live tile is added only when the form is bound to a CategoryDetailViewModel. It
            // goes at the end of the rows placed before the form.
            if (m_activeForm?.BindingContext is CategoryDetailViewModel detailViewModel)
            {
                Category editedCategory = editedIndex.HasValue ? categories[editedIndex.Value] : null;
                m_liveTile = new SectionLiveTile(detailViewModel, editedCategory);
                m_liveTile.View.Margin = FormModeRowMargin;
                RowsBeforeStack.Children.Add(m_liveTile.View);
            }

            // When the live tile stands in for the edited row, that row is skipped here so it does
            // not appear twice.
            for (int i = plan.RowsBeforeForm + (plan.ReplacesEditedRow ? 1 : 0); i < categories.Count; i++)
            {
                RowsAfterStack.Children.Add(CreateFormModeRow(categories[i]));
            }

            if (plan.ShowAddRow)
            {
                RowsAfterStack.Children.Add(CreateFormModeAddRow());
            }
        }

        private void DetachLiveTile()
        {
            m_liveTile?.Detach();
            m_liveTile = null;
        }

        private View CreateFormModeRow(Category category)
        {
            // Form-mode rows come from page resource templates, each bound to its category by
            // hand.
            View row = (View)((DataTemplate)Resources["SectionRowTemplate"]).CreateContent();
            row.BindingContext = category;
            return row;
        }

        private View CreateFormModeAddRow()
        {
            View row = (View)((DataTemplate)Resources["SectionAddRowTemplate"]).CreateContent();
            row.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => AddCategoryRequested?.Invoke(this, EventArgs.Empty))
            });
            return row;
        }

        /// <summary>
        /// The previous adapter is detached first. If the new context is not a CategoryViewModel,
        /// no new adapter is built.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            m_adapter?.Detach();
            m_adapter = null;

            if (BindingContext is not CategoryViewModel viewModel)
            {
                return;
            }

            m_adapter = new TrailingItemCollection<Category>(viewModel.Categories, AddCategoryTile.Instance);
            SectionsListView.ItemsSource = m_adapter;
            SyncSelection();
        }

        /// <summary>
        /// The subscription lives only while the pane is showing; each call must be paired with
        /// OnPaneDisappearing, or the handler is added again.
        /// </summary>
        public void OnPaneAppearing()
        {
            AdaptiveSessionState.Current.SelectionChanged += OnSessionSelectionChanged;
            SyncSelection();
        }

        public void OnPaneDisappearing()
        {
            AdaptiveSessionState.Current.SelectionChanged -= OnSessionSelectionChanged;
        }

        private void OnSessionSelectionChanged(object sender, EventArgs e)
        {
            SyncSelection();
        }

        public void RefreshSelection()
        {
            SyncSelection();
        }

        private void SyncSelection()
        {
            SectionsListView.SelectedItem = AdaptiveSessionState.Current.SelectedCategory;
        }

        /// <summary>
        /// Picking the add tile resets the selection to the session's category before raising
        /// AddCategoryRequested, so the add tile never stays selected. A category is opened only if
        /// it differs from the session selection. This ignores the selection change that
        /// SyncSelection itself causes.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.CurrentSelection.Count == 0)
            {
                return;
            }

            object selected = e.CurrentSelection[0];

            if (selected is AddCategoryTile)
            {
                SectionsListView.SelectedItem = AdaptiveSessionState.Current.SelectedCategory;
                AddCategoryRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (selected is Category category && !ReferenceEquals(category, AdaptiveSessionState.Current.SelectedCategory))
            {
                SectionOpenRequested?.Invoke(this, category);
            }
        }

        /// <summary>
        /// Outside form mode, only a tap on the already selected category opens it here; a tap on
        /// an unselected category arrives through OnSelectionChanged instead.
        /// </summary>
        private void OnSectionRowTapped(object sender, TappedEventArgs e)
        {
            if (sender is not Border { BindingContext: Category category })
            {
                return;
            }

            if (m_activeForm != null)
            {
                // Run without awaiting, because the tap handler cannot await; the leave request
                // decides whether the open goes ahead.
                _ = OpenSectionFromFormModeAsync(category);
                return;
            }

            if (ReferenceEquals(category, AdaptiveSessionState.Current.SelectedCategory))
            {
                SectionOpenRequested?.Invoke(this, category);
            }
        }

        private async Task OpenSectionFromFormModeAsync(Category category)
        {
            // A false result means leaving the form was refused, so no open is raised.
            if (!await InlineFormCoordinator.Current.RequestLeaveAsync(FormTrigger.SelectOtherSection))
            {
                return;
            }

            SectionOpenRequested?.Invoke(this, category);
        }

        private void OnRowPointerEntered(object sender, PointerEventArgs e)
        {
            // Hover and focus changes are passed on to whatever RowActionsPanel the locator finds
            // near the row; if none is found, nothing happens.
            RowActionsPanelLocator.FindNear(sender as Element)?.NotifyPointerOver(true);
        }

        private void OnRowPointerExited(object sender, PointerEventArgs e)
        {
            RowActionsPanelLocator.FindNear(sender as Element)?.NotifyPointerOver(false);
        }

        private void OnRowFocused(object sender, FocusEventArgs e)
        {
            RowActionsPanelLocator.FindNear(sender as Element)?.NotifyFocusChanged(true);
        }

        private void OnRowUnfocused(object sender, FocusEventArgs e)
        {
            RowActionsPanelLocator.FindNear(sender as Element)?.NotifyFocusChanged(false);
        }

        private void OnRowFocusButtonClicked(object sender, EventArgs e)
        {
            if (sender is Button { BindingContext: Category category })
            {
                SectionOpenRequested?.Invoke(this, category);
            }
        }

        /// <summary>
        /// The category name is set both as the MAUI automation name and on the native button; a
        /// null name becomes empty.
        /// </summary>
        private void OnRowFocusButtonBindingContextChanged(object sender, EventArgs e)
        {
            if (sender is not Button button || button.BindingContext is not Category category)
            {
                return;
            }

            string name = category.Name ?? string.Empty;
            AutomationProperties.SetName(button, name);
            SetNativeAutomationName(button, name);
        }

        /// <summary>
        /// Takes effect only when the platform view is a WinUI Button; for other platform views it
        /// does nothing.
        /// </summary>
        private static void SetNativeAutomationName(Button button, string name)
        {
            if (button.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button platformButton)
            {
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(platformButton, name);
            }
        }

        /// <summary>
        /// Edit and Rename both raise CategoryEditRequested; any other action is ignored.
        /// </summary>
        private void OnRowActionInvoked(object sender, ItemActionInvokedEventArgs e)
        {
            if (sender is not RowActionsPanel panel || panel.BindingContext is not Category category)
            {
                return;
            }

            switch (e.Action)
            {
                case ItemAction.Open:
                    SectionOpenRequested?.Invoke(this, category);
                    return;
                case ItemAction.Edit:
                case ItemAction.Rename:
                    CategoryEditRequested?.Invoke(this, category);
                    return;
                case ItemAction.Delete:
                    CategoryDeleteRequested?.Invoke(this, category);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Does nothing until the list has a WinUI Control as its platform view. The HandlerChanged
        /// hook calls it again once that view exists.
        /// </summary>
        private void ApplyNativeListRightPadding()
        {
            if (SectionsListView.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.Control platformList)
            {
                return;
            }

            Microsoft.UI.Xaml.Thickness padding = new Microsoft.UI.Xaml.Thickness(0d, 0d, m_nativeListRightPadding, 0d);
            if (platformList.Padding != padding)
            {
                platformList.Padding = padding;
            }
        }
    }
}
