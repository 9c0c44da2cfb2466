using jalsaTix.ItemDataLib.Models;
using jalsaTix.ViewModels;
using System;
using System.ComponentModel;

namespace jalsaTix.Services.Layout
{
    /// <summary>
    /// Process-lifetime session state shared between the Three-Pane Shell
    /// and Single-Pane content pages.
    /// </summary>
    public sealed class AdaptiveSessionState : INotifyPropertyChanged
    {
        private static readonly Lazy<AdaptiveSessionState> s_instance =
            new(() => new AdaptiveSessionState());

        public static AdaptiveSessionState Current => s_instance.Value;

        private AdaptiveSessionState() { }

        // ------------------------------------------------------------------
        // Active shell tab
        // ------------------------------------------------------------------

        /// <summary>
        /// The tab the user last selected in <see cref="AdaptiveShellPage"/>.
        /// Kept here rather than in the page so it survives root swaps.
        /// </summary>
        public ShellSection SelectedSection { get; set; }

        // ------------------------------------------------------------------
        // Category identity
        // ------------------------------------------------------------------

        private Category? _selectedCategory;

        public Category? SelectedCategory
        {
            get => _selectedCategory;
            private set
            {
                // Reference comparison, so a reloaded instance with the same GUID still raises a
                // change.
                if (_selectedCategory == value)
                    return;
                _selectedCategory = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedCategory)));
            }
        }

        /// <summary>
        /// True while the Categories pane is open. Unlike SelectedCategory
        /// this stays true after the selected category is cleared.
        /// </summary>
        public bool IsCategorySectionOpen { get; private set; }

        /// <summary>
        /// Paid-gate category selection for the adaptive pane.
        /// Locked → shows subscription offer, returns false.
        /// </summary>
        public async Task<bool> TrySelectCategoryAsync(Category? category, Page host)
        {
            // Locked categories never become selected. The subscription offer is shown and
            // selection state stays untouched.
            if (category is { IsLocked: true })
            {
                await Views.SubscriptionView.ShowSubscriptionOfferAsync(host);
                return false;
            }

            SelectedCategory = category;
            // Selecting null closes the section. Use ClearSelectedCategoryKeepingSectionOpen to
            // clear the selection but leave it open.
            IsCategorySectionOpen = category != null;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Rebinds the selected category instance from a freshly-loaded list.
        /// </summary>
        public void RebindSelectedCategory(IEnumerable<Category> reloaded)
        {
            ArgumentNullException.ThrowIfNull(reloaded);
            if (_selectedCategory == null)
                return;

            // Matches by GUID so the selection points at the new instance. If the category is gone
            // from the list, the stale instance stays selected.
            var fresh = reloaded.FirstOrDefault(c => c.GUID == _selectedCategory.GUID);
            if (fresh == null)
                return;

            SelectedCategory = fresh;
        }

        /// <summary>
        /// Clears the selected category but keeps the Categories pane open,
        /// returning it to its idle state (e.g. after a category delete).
        /// </summary>
        public void ClearSelectedCategoryKeepingSectionOpen()
        {
            SelectedCategory = null;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        // ------------------------------------------------------------------
        // Item identity
        // ------------------------------------------------------------------

        private BaseItem? _selectedItem;

        /// <summary>
        /// The item the user selected in Pane 2.
        /// Pages subscribe to PropertyChanged to respond to selection changes.
        /// </summary>
        public BaseItem? SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem == value)
                    return;
                _selectedItem = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItem)));
            }
        }

        /// <summary>
        /// Rebinds the selected item instance from a freshly-loaded list.
        /// </summary>
        public void RebindSelectedItem(IEnumerable<BaseItem> reloaded)
        {
            ArgumentNullException.ThrowIfNull(reloaded);
            if (_selectedItem == null)
                return;

            // Same GUID rebinding as for categories. Items missing from the list leave the old
            // instance selected.
            var fresh = reloaded.FirstOrDefault(i => i.GUID == _selectedItem.GUID);
            if (fresh == null)
                return;

            SelectedItem = fresh;
        }

        // ------------------------------------------------------------------
        // TOTP
        // ------------------------------------------------------------------

        private string? _selectedTotpGuid;

        public string? SelectedTotpGuid
        {
            get => _selectedTotpGuid;
            set
            {
                if (_selectedTotpGuid == value)
                    return;
                _selectedTotpGuid = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedTotpGuid)));
            }
        }

        private bool _isTotpDetailsOpen;

        /// <summary>
        /// True while the user is viewing Pane 2 TOTP details.
        /// </summary>
        public bool IsTotpDetailsOpen
        {
            get => _isTotpDetailsOpen;
            set
            {
                if (_isTotpDetailsOpen == value)
                    return;
                _isTotpDetailsOpen = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTotpDetailsOpen)));
            }
        }

        // ------------------------------------------------------------------
        // Highlight after navigation
        // ------------------------------------------------------------------

        private BaseItem? _highlightedItem;
        private Microsoft.Maui.Dispatching.IDispatcherTimer? _highlightTimer;

        /// <summary>
        /// Item the Items list should tint briefly.
        /// In-memory only; cleared on reset.
        /// </summary>
        public BaseItem? HighlightedItem
        {
            get => _highlightedItem;
            private set
            {
                if (_highlightedItem == value)
                    return;
                _highlightedItem = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HighlightedItem)));
            }
        }

        public void HighlightForTwoSeconds(BaseItem item)
        {
            ArgumentNullException.ThrowIfNull(item);

            // The earlier timer is stopped so its tick cannot clear a newer highlight early.
            _highlightTimer?.Stop();
            HighlightedItem = item;

            var dispatcher = Microsoft.Maui.Controls.Application.Current?.Dispatcher;
            // Without a dispatcher the highlight is set but never cleared automatically.
            if (dispatcher == null)
                return;

            var timer = dispatcher.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(2);
            timer.IsRepeating = false;
            timer.Tick += (_, _) => HighlightedItem = null;
            _highlightTimer = timer;
            timer.Start();
        }

        private void ClearHighlight()
        {
            _highlightTimer?.Stop();
            _highlightTimer = null;
            HighlightedItem = null;
        }

        // ------------------------------------------------------------------
        // Row preview
        // ------------------------------------------------------------------

        private BaseItem? _rowPreviewItem;

        public BaseItem? RowPreviewItem
        {
            get => _rowPreviewItem;
            private set
            {
                if (_rowPreviewItem == value)
                    return;
                _rowPreviewItem = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowPreviewItem)));
            }
        }

        public void SetRowPreview(BaseItem? preview)
        {
            RowPreviewItem = preview;
        }

        // ------------------------------------------------------------------
        // Shared pane view models
        // ------------------------------------------------------------------

        private CategoryViewModel? _categories;
        private ItemsViewModel? _items;
        private TOTPPageViewModel? _totp;
        private SettingsViewModel? _settings;

        public CategoryViewModel Categories =>
            _categories ??= new CategoryViewModel(false);

        /// <summary>
        /// Replaces the shared items view model; the replaced one is detached.
        /// </summary>
        public void ReplaceItems(ItemsViewModel items)
        {
            // The old view model is detached before replacement. The item selection and highlight
            // belonged to the old list, so they are cleared too.
            _items?.Detach();
            _items = items;
            SelectedItem = null;
            ClearHighlight();
        }

        public ItemsViewModel? Items => _items;

        public TOTPPageViewModel Totp =>
            _totp ??= new TOTPPageViewModel();

        public SettingsViewModel Settings =>
            _settings ??= new SettingsViewModel(false);

        public event PropertyChangedEventHandler? PropertyChanged;

        // ------------------------------------------------------------------
        // Pane-change lifecycle events
        // ------------------------------------------------------------------

        /// <summary>
        /// Fired whenever the category selection changes or the state is reset.
        /// </summary>
        public event EventHandler? SelectionChanged;

        // ------------------------------------------------------------------
        // Full reset
        // ------------------------------------------------------------------

        /// <summary>
        /// Clears all session state.
        /// </summary>
        public void Reset()
        {
            // View models are detached before being dropped; Categories and Totp are recreated
            // lazily on next access. _settings is not reset.
            _categories?.Detach();
            _categories = null;
            _items?.Detach();
            _items = null;
            _totp?.Detach();
            _totp = null;
            SelectedCategory = null;
            IsCategorySectionOpen = false;
            SelectedItem = null;
            SelectedTotpGuid = null;
            IsTotpDetailsOpen = false;
            SelectedSection = ShellSection.Categories;
            ClearHighlight();
            RowPreviewItem = null;
            // Raised last so listeners see a fully cleared state.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
