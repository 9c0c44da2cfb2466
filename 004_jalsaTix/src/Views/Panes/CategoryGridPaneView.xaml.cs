using System.Collections.ObjectModel;
using System.Collections.Specialized;

using jalsaTix.Models;
using jalsaTix.Services.Layout;
using jalsaTix.ViewModels;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ItemDataLib.Forms;
using jalsaTix.Views.Forms;

namespace jalsaTix.Views.Panes
{
    public partial class CategoryGridPaneView : ContentView
    {
        // SwipeMenu
        private readonly double m_fSwipeMIN = 4;
        private bool m_bSwipeSelectItem = false;
        private double m_fSwipeOffset = 0.0;
        private Category SelectedItem = null;

        /// <summary>
        /// Raised when the user taps a category tile to open it.
        /// </summary>
        public event EventHandler<Category> CategoryOpenRequested;

        /// <summary>
        /// Raised when the user requests (swipe-left) the edit action on
        /// a category tile.
        /// </summary>
        public event EventHandler<Category> CategoryEditRequested;

        /// <summary>
        /// Raised when the user requests (swipe-right) the delete action
        /// on a category tile.
        /// </summary>
        public event EventHandler<Category> CategoryDeleteRequested;

        /// <summary>
        /// Raised when an "add category" trigger fires.
        /// </summary>
        public event EventHandler AddCategoryRequested;

        // Interaction callbacks, wired by the parent.
        public Func<Task> NotifyUserInteractedAsync { get; set; }
        public Func<Task> RequestSubscriptionPanelCollapseAsync { get; set; }

        /// <summary>
        /// True when the current adaptive layout is not compact.
        /// </summary>
        private readonly bool m_isWideLayout =
            !AdaptiveLayoutService.Current.CurrentLayout.IsCompact;

        internal const double WideItemSpacing = 4;
        internal const double PanePadding = 16;

        private TrailingItemCollection<Category> m_adapter;
        private CategoryGridMetrics? m_lastMetrics;
        private int m_firstVisibleIndex;   // top visible item, anchored on resize

        private SectionFormView m_activeForm;
        private string m_editedSectionGuid;
        private readonly bool m_manualGrid;
        private int m_manualSpan;
        private bool m_manualRebuildScheduled;
        private ObservableCollection<Category> m_observedCategories;
        private const double FormArrowRowHeight = 14;
        private SectionLiveTile m_liveTile;

        public CategoryGridPaneView()
        {
            InitializeComponent();
            LoadCategoryTemplates();

            if (m_isWideLayout)
            {
                // Public Margin is the outer inset.
                CategoriesListView.Margin = new Thickness(PanePadding);
                FormModeScroll.Margin = new Thickness(PanePadding);
                // Clear XAML's default Add footer: WideItemTemplateSelector
                // supplies one trailing Add tile.
                CategoriesListView.Footer = null;
#if WINDOWS
                CategoriesListView.ItemTemplate =
                    (DataTemplate) Resources["WideItemTemplateSelector"];
#endif

                bool manualGrid = false;
                UseManualGrid(ref manualGrid);
                m_manualGrid = manualGrid;
                if (m_manualGrid)
                {
                    CategoriesListView.IsVisible = false;
                    FormModeScroll.IsVisible = true;

                    RootLayout.SizeChanged += OnManualGridSizeChanged;
                    FormModeScroll.Scrolled += OnManualGridScrolled;
                }
                else
                {
                    CategoriesListView.SizeChanged += OnCategoriesListViewSizeChanged;
                }
            }
        }

        /// <summary>
        /// Scroll to bring the category's tile into view. Called by the
        /// hosting page after an operation.
        /// </summary>
        internal void ScrollToCategory(Category category)
        {
            if (m_manualGrid)
            {
                var tile = FormModeGrid.Children.OfType<View>()
                    .FirstOrDefault(v => v.BindingContext == category);
                if (tile != null)
                    _ = FormModeScroll.ScrollToAsync(tile,
                        ScrollToPosition.MakeVisible, false);
                return;
            }
            CategoriesListView.ScrollTo(category, position: ScrollToPosition.MakeVisible, animate: false);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            m_adapter?.Detach();
            m_adapter = null;

            if (m_observedCategories != null)
            {
                m_observedCategories.CollectionChanged -= OnManualGridCategoriesChanged;
                m_observedCategories = null;
            }

            if (BindingContext is CategoryViewModel viewModel)
            {
                if (m_manualGrid)
                {
                    m_observedCategories = viewModel.Categories;
                    m_observedCategories.CollectionChanged += OnManualGridCategoriesChanged;
                    ScheduleManualGridRebuild();
                }
                else if (m_isWideLayout)
                {
                    // The category list followed by a trailing Add tile.
                    m_adapter = new TrailingItemCollection<Category>(
                        viewModel.Categories, AddCategoryTile.Instance);
                    CategoriesListView.ItemsSource = m_adapter;
                }
                else
                {
                    CategoriesListView.ItemsSource = viewModel.Categories;
                }
            }
        }

        private void OnCategoriesListViewSizeChanged(object sender, EventArgs e)
        {
            double width = CategoriesListView.Width;
            if (width <= 0) return;

            if (CategoriesListView.ItemsLayout is not GridItemsLayout layout)
                return;

            var metrics = CategoryGridSpanDecision.Resolve(width);
            if (!m_lastMetrics.HasValue || m_lastMetrics.Value.Span != metrics.Span)
            {
                layout.Span = metrics.Span;
                layout.HorizontalItemSpacing = WideItemSpacing;
                layout.VerticalItemSpacing = WideItemSpacing;
                Dispatcher.Dispatch(() =>
                    CategoriesListView.ScrollTo(m_firstVisibleIndex, -1,
                        ScrollToPosition.Start, false));
            }
            m_lastMetrics = metrics;
        }

        public void SetListInputTransparent(bool isTransparent)
        {
            CategoriesListView.InputTransparent = isTransparent;
            if (m_manualGrid)
                FormModeScroll.InputTransparent = isTransparent;
        }

        /// <summary>
        /// Moves keyboard focus to the tile of the given category.
        /// </summary>
        public void FocusCategory(Category category)
        {
            VisualElement container = m_manualGrid
                ? FormModeScroll
                : CategoriesListView;

            SectionsPaneView.FocusTileButton(container, category, 5);
        }

        public void RequestFocus()
        {
            if (m_manualGrid)
            {
                FormModeScroll.Focus();
                return;
            }

            CategoriesListView.Focus();
        }

        public bool IsFormModeActive => m_activeForm != null;

        // Shows the live tile of the edited section in its grid position,
        // followed by the form spanning the full grid width.
        public void ShowSectionForm(SectionFormView form, Category editedSection)
        {
            m_activeForm = form;
            m_editedSectionGuid = editedSection?.GUID;
            RebuildFormModeGrid(form);
            CategoriesListView.IsVisible = false;
            FormModeScroll.IsVisible = true;
        }

        public void HideSectionForm()
        {
            m_activeForm = null;
            m_editedSectionGuid = null;
            DetachLiveTile();
            if (m_manualGrid)
            {
                RebuildFormModeGrid(null);
                return;
            }
            FormModeScroll.IsVisible = false;
            FormModeGrid.Children.Clear();
            FormModeGrid.RowDefinitions.Clear();
            CategoriesListView.IsVisible = true;
        }

        public void RefreshFormModeRows()
        {
            if (m_activeForm != null || m_manualGrid)
                RebuildFormModeGrid(m_activeForm);
        }

        private void RebuildFormModeGrid(SectionFormView form)
        {
            if (BindingContext is not CategoryViewModel viewModel)
                return;

            ObservableCollection<Category> categories = viewModel.Categories;
            var metrics = m_lastMetrics
                ?? CategoryGridSpanDecision.Resolve(Math.Max(
                    CategoriesListView.Width, RootLayout.Width));
            int span = Math.Max(metrics.Span, 1);
            int tileCount = categories.Count + 1;

            // Detach the old live-tile bindings before the tiles are removed
            // from the grid.
            DetachLiveTile();

            FormModeGrid.Children.Clear();
            FormModeGrid.RowDefinitions.Clear();
            FormModeGrid.ColumnDefinitions.Clear();
            for (int column = 0; column < span; column++)
            {
                FormModeGrid.ColumnDefinitions.Add(
                    new ColumnDefinition(GridLength.Star));
            }

            if (form == null)
            {
                // Exact ordinary build: tiles in the original ordinal order.
                int gridRows = (tileCount + span - 1) / span;
                for (int row = 0; row < gridRows; row++)
                {
                    FormModeGrid.RowDefinitions.Add(
                        new RowDefinition(GridLength.Auto));
                }
                for (int ordinal = 0; ordinal < tileCount; ordinal++)
                {
                    AddFormModeTile(CreateFormModeTile(categories, ordinal),
                        ordinal / span, ordinal % span);
                }
                return;
            }

            int? editedIndex = null;
            if (m_editedSectionGuid != null)
            {
                for (int index = 0; index < categories.Count; index++)
                {
                    if (string.Equals(categories[index].GUID,
                        m_editedSectionGuid, StringComparison.Ordinal))
                    {
                        editedIndex = index;
                        break;
                    }
                }
            }
            int formOrdinal = editedIndex ?? tileCount - 1;

            var plan = SectionFormLayoutDecision.ResolveGrid(tileCount, span, formOrdinal);
            int rowBeforeForm = formOrdinal / span;

            // The arrow row follows the live tile's row, and the form begins
            // after that row.
            int rowCount = plan.TotalRows + 2;
            for (int row = 0; row < rowCount; row++)
            {
                FormModeGrid.RowDefinitions.Add(
                    new RowDefinition(row == rowBeforeForm + 1
                        ? new GridLength(FormArrowRowHeight)
                        : GridLength.Auto));
            }

            for (int ordinal = 0; ordinal < tileCount; ordinal++)
            {
                View child;
                if (ordinal == formOrdinal &&
                    form.BindingContext is CategoryDetailViewModel source)
                {
                    m_liveTile = new SectionLiveTile(source,
                        editedIndex.HasValue
                            ? categories[editedIndex.Value]
                            : null);
                    child = m_liveTile.View;
                }
                else
                {
                    child = CreateFormModeTile(categories, ordinal);
                }
                AddFormModeTile(child,
                    ordinal / span
                        + (ordinal < plan.TilesBeforeForm ? 0 : 2),
                    ordinal % span);
            }

            var arrow = new Border
            {
                WidthRequest = FormArrowRowHeight,
                HeightRequest = FormArrowRowHeight,
                Rotation = 45,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                StrokeThickness = 1,
                Stroke = Application.Current?.Resources["FocusStrokeDark"]
                    as Color ?? Colors.Transparent,
                BackgroundColor = Application.Current?.Resources[
                    "AuthCardBackgroundColor"] as Color ?? Colors.Transparent
            };
            Grid.SetRow(arrow, rowBeforeForm + 1);
            Grid.SetColumn(arrow,
                Math.Clamp(plan.ArrowColumn, 0, span - 1));
            FormModeGrid.Children.Add(arrow);

            var formScroll = new ContentView { Content = form };
            Grid.SetRow(formScroll, rowBeforeForm + 2);
            Grid.SetColumn(formScroll, 0);
            Grid.SetColumnSpan(formScroll, span);
            FormModeGrid.Children.Add(formScroll);
        }

        private void AddFormModeTile(View tile, int row, int column)
        {
            MatchNativeGridTileMargin(tile);
            Grid.SetRow(tile, row);
            Grid.SetColumn(tile, column);
            FormModeGrid.Children.Add(tile);
        }

        private static void MatchNativeGridTileMargin(View tile)
        {
            tile.Margin = new Thickness(0);
        }

        private static void UseManualGrid(ref bool value)
        {
            value = true;
        }

        private void OnManualGridSizeChanged(object sender, EventArgs e)
        {
            double width = RootLayout.Width - (PanePadding * 2);
            if (width <= 0) return;

            var metrics = CategoryGridSpanDecision.Resolve(width);
            m_lastMetrics = metrics;
            if (metrics.Span != m_manualSpan)
            {
                m_manualSpan = metrics.Span;
                RebuildFormModeGrid(m_activeForm);
            }
        }

        private void OnManualGridScrolled(object sender, ScrolledEventArgs e)
        {
            _ = NotifyUserInteractedAsync?.Invoke();
        }

        private void OnManualGridCategoriesChanged(object sender,
            NotifyCollectionChangedEventArgs e)
        {
            ScheduleManualGridRebuild();
        }

        private void ScheduleManualGridRebuild()
        {
            if (m_manualRebuildScheduled) return;
            m_manualRebuildScheduled = true;
            Dispatcher.Dispatch(() =>
            {
                m_manualRebuildScheduled = false;
                RebuildFormModeGrid(m_activeForm);
            });
        }

        private void DetachLiveTile()
        {
            m_liveTile?.Detach();
            m_liveTile = null;
        }

        private View CreateFormModeTile(
            ObservableCollection<Category> categories, int index)
        {
            var selector = (CategoryGridItemTemplateSelector)
                Resources["WideItemTemplateSelector"];
            if (index < categories.Count)
            {
                View content = (View)selector.CategoryTemplate.CreateContent();
                content.BindingContext = categories[index];
                return content;
            }

            View addTile = (View)selector.AddTileTemplate.CreateContent();
            addTile.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                    AddCategoryRequested?.Invoke(this, EventArgs.Empty))
            });
            return addTile;
        }

        // Used by parent when an external state changes swipe contents
        public void ResetSwipeState ()
        {
            m_fSwipeOffset = 0.0;
        }

        private void OnCollectionViewScrolled(object sender, ItemsViewScrolledEventArgs e)
        {
            if (m_isWideLayout && e.FirstVisibleItemIndex >= 0)
                m_firstVisibleIndex = e.FirstVisibleItemIndex;
            _ = NotifyUserInteractedAsync?.Invoke();
        }

        private async void OnItemSelected(object sender, SelectionChangedEventArgs args)
        {
            if (NotifyUserInteractedAsync != null)
                await NotifyUserInteractedAsync();

            if (m_bSwipeSelectItem) return;

            if (args.CurrentSelection.Count > 0)
            {
                var item = args.CurrentSelection[0];

                // Add-tile tap: route up to the pane host
                if (item is AddCategoryTile)
                {
                    CategoriesListView.SelectedItem = null;
                    AddCategoryRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                if (item is Category category)
                {
                    CategoryOpenRequested?.Invoke(this, category);
                }
                CategoriesListView.SelectedItem = null;
            }
        }

        private void OnAddCollection(object sender, TappedEventArgs e)
        {
            AddCategoryRequested?.Invoke(this, EventArgs.Empty);
        }

        #region // SwipeMenu Handling
        private async void SwipeView_SwipeStarted(object sender, SwipeStartedEventArgs e)
        {
            if (NotifyUserInteractedAsync != null)
                await NotifyUserInteractedAsync();

            m_bSwipeSelectItem = true;
            m_fSwipeOffset = 0.0;
        }

        private void SwipeView_SwipeEnded(object sender, SwipeEndedEventArgs swipeEvent)
        {
            if (swipeEvent.IsOpen)
            {
                if (CategoriesListView.SelectedItem != null)
                {
                    SelectedItem = CategoriesListView.SelectedItem as Category;
                }
                else
                {
                    SelectedItem = null;
                }

                CategoriesListView.SelectedItem = null;   // Force to reset ListView.SelectedItem
                m_bSwipeSelectItem = false;
                SwipeView swipeView = sender as SwipeView;
                if (swipeView == null)
                    return;

                if (SelectedItem == null)
                {
                    Category category = (swipeView as SwipeView)?.BindingContext as Category;
                    if (category != null)
                        SelectedItem = category;
                }

                SetSwipeItemViewColor(swipeView, swipeEvent.SwipeDirection);
                BaseViewModel.SafeVibrate(null);

                if (SelectedItem != null)
                {
                    if (swipeEvent.SwipeDirection == SwipeDirection.Right)
                        CategoryDeleteRequested?.Invoke(this, SelectedItem);
                    else if (swipeEvent.SwipeDirection == SwipeDirection.Left)
                        CategoryEditRequested?.Invoke(this, SelectedItem);
                }
            }
            else
            {
                double density = DeviceDisplay.MainDisplayInfo.Density;
                if (Math.Abs(m_fSwipeOffset * density) < m_fSwipeMIN)
                {
                    Category category = (sender as SwipeView)?.BindingContext as Category;

                    // User maybe tap the item, open category item
                    if (category != null)
                        CategoryOpenRequested?.Invoke(this, category);

                    CategoriesListView.SelectedItem = null;   // Force to reset ListView.SelectedItem
                }

                m_bSwipeSelectItem = false;
                SelectedItem = null;
                CategoriesListView.SelectedItem = null;   // Force to reset ListView.SelectedItem
            }
        }

        private void SwipeView_SwipeChanging(object sender, SwipeChangingEventArgs swipeEvent)
        {
            SwipeView swipeView = sender as SwipeView;
            if (swipeView == null)
                return;

            m_fSwipeOffset = swipeEvent.Offset;
            int threshold = swipeEvent.SwipeDirection == SwipeDirection.Right
                ? 100 : 200;
            SetSwipeItemViewColor(swipeView, (float) Math.Abs(swipeEvent.Offset / threshold), swipeEvent.SwipeDirection);
        }

        private async void OnPageBackgroundTapped(object sender, TappedEventArgs e)
        {
            if (sender is BoxView || sender is Grid)
            {
                if (RequestSubscriptionPanelCollapseAsync != null)
                    await RequestSubscriptionPanelCollapseAsync();
            }
        }

        private Color InterpolateColor(Color color, float factor)
        {
            factor = Math.Clamp(factor, 0, 1);
            return new Color(color.Red * factor, color.Green * factor, color.Blue * factor, color.Alpha * factor);
        }

        private void SetSwipeItemViewColor(SwipeView swipeView, float factor, SwipeDirection direction)
        {
            SwipeItems swipeItems = (direction == SwipeDirection.Right) ? swipeView.LeftItems : swipeView.RightItems;
            if (swipeItems == null)
                return;

            object color = Colors.Black;
            if (direction == SwipeDirection.Right)
                Application.Current?.Resources.TryGetValue("SwipeDelete", out color);
            else
                Application.Current?.Resources.TryGetValue("SwipeChange", out color);

            foreach (var item in swipeItems)
            {
                if (item is SwipeItemView swipeItem && swipeItem.Content is Border border)
                    border.BackgroundColor = InterpolateColor((Color)color, factor);
            }
        }

        private void SetSwipeItemViewColor(SwipeView swipeView, SwipeDirection direction)
        {
            SwipeItems swipeItems = (direction == SwipeDirection.Right) ? swipeView.LeftItems : swipeView.RightItems;
            if (swipeItems == null)
                return;

            object color = Colors.Black;
            if (direction == SwipeDirection.Right)
                Application.Current?.Resources.TryGetValue("SwipeDelete", out color);
            else
                Application.Current?.Resources.TryGetValue("SwipeChange", out color);

            foreach (var item in swipeItems)
            {
                if (item is SwipeItemView swipeItem && swipeItem.Content is Border border)
                    border.BackgroundColor = (Color)color;
            }
        }
        #endregion

        #region // Context menu (desktop)

        private void OnCategoryCardTapped(object sender, TappedEventArgs e)
        {
            if (sender is Border border
                && border.BindingContext is Category category)
            {
                CategoryOpenRequested?.Invoke(this, category);
            }
        }

        private void OnContextMenuCategoryOpen(object sender, EventArgs e)
        {
            if (sender is MenuFlyoutItem item
                && item.CommandParameter is Category category)
            {
                CategoryOpenRequested?.Invoke(this, category);
            }
        }
        #endregion
    }
}
