using System;
using System.Threading.Tasks;
using jalsaTix.ItemDataLib.Layout;
using jalsaTix.Resources;
using jalsaTix.Services;
using jalsaTix.Services.Accessibility;
using Microsoft.Maui.Controls;

namespace jalsaTix.Views.Panes
{
    /// <summary>
    /// Reusable card-panel chrome: a themed header (Back in hierarchy mode /
    /// Close in floating modes, a leading accessory, title and subtitle, edit
    /// chip, More chip and close) above a scrollable custom body pane, with a
    /// 1px hairline along the leading edge.
    ///
    /// The component does not own navigation semantics: Back versus Close is one
    /// bindable <see cref="Mode"/>, every header button raises its own request
    /// event, and the hosting pane maps those events to its own navigation.
    /// Accessibility ids use a caller prefix resolved through UiIdExtension.Resolve.
    /// </summary>
    public partial class SidePanelView : ContentView
    {
        /// <summary>
        /// The default enum value is never applied, because ApplyMode runs only from the setter.
        /// Until Mode is assigned, both Back and Close stay hidden, as the XAML declares them.
        /// </summary>
        private SidePanelMode _mode;
        private bool _automationIdsApplied;
        /// <summary>
        /// This backing field keeps the value as assigned, so a null subtitle reads back as null,
        /// unlike Title, which returns an empty string for null.
        /// </summary>
        private string _subtitle;

        public SidePanelView()
        {
            InitializeComponent();
        }

        private string _uiPrefix = string.Empty;

        /// <summary>
        /// Automation-id namespace for caller branding (for example "CardPanel").
        /// Identifiers are resolved the first time the prefix is set, so this
        /// should be set immediately after creation and before the control is
        /// exposed in a visual tree.
        /// </summary>
        public string UiPrefix
        {
            get => _uiPrefix;
            set
            {
                // A null prefix becomes empty, so ids resolve from ".Back", ".Title" and so on
                // instead of failing on concatenation.
                value ??= string.Empty;
                // Once ids have been applied, later prefixes are stored but never re-resolved.
                // Controls keep the ids from the first assignment, while UiPrefix reports the
                // newer value.
                if (_automationIdsApplied)
                {
                    _uiPrefix = value;
                    return;
                }

                _uiPrefix = value;
                // The flag is set before ApplyAutomationIds runs, so the ids are applied at most
                // once, even if that call throws.
                _automationIdsApplied = true;
                ApplyAutomationIds();
            }
        }

        /// <summary>
        /// Back = hierarchical breadcrumb pane; Close = floating auxiliary card.
        /// Only one header button is visible at a time.
        /// </summary>
        public SidePanelMode Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                ApplyMode();
            }
        }

        private bool _showHeader = true;

        /// <summary>
        /// Toggles the entire header (navigation, leading accessory, title,
        /// edit/more chips and close/back).
        /// </summary>
        public bool ShowHeader
        {
            get => _showHeader;
            set
            {
                _showHeader = value;
                // Hiding the row collapses the Auto-height first grid row. The hairline BoxView
                // spans both rows, so it stays visible.
                HeaderRow.IsVisible = value;
            }
        }

        /// <summary>
        /// Optional element to the left of the title — e.g. a per-card color dot.
        /// Hidden when null.
        /// </summary>
        public View LeadingContent
        {
            get => LeadingHost.Content;
            set
            {
                LeadingHost.Content = value;
                // Setting null both clears the host and hides it, so the title column is not
                // pushed over by an empty slot.
                LeadingHost.IsVisible = value != null;
            }
        }

        /// <summary>Pane title.</summary>
        public string Title
        {
            get => TitleLabel.Text ?? string.Empty;
            set => TitleLabel.Text = value;
        }

        /// <summary>Secondary line under the title; hidden when empty.</summary>
        public string Subtitle
        {
            get => _subtitle;
            set
            {
                _subtitle = value;
                SubtitleLabel.Text = value;
                // A whitespace-only subtitle counts as non-empty and stays visible.
                SubtitleLabel.IsVisible = !string.IsNullOrEmpty(value);
            }
        }

        /// <summary>
        /// “Edit” chip in the header. Hidden by default.
        /// </summary>
        public bool ShowEdit
        {
            get => EditButton.IsVisible;
            set => EditButton.IsVisible = value;
        }

        /// <summary>
        /// Disables the edit chip while keeping it in the chrome. Unlike hiding
        /// the button, the header layout stays stable.
        /// </summary>
        public bool EditEnabled
        {
            get => EditButton.IsEnabled;
            set => EditButton.IsEnabled = value;
        }

        /// <summary>Moves keyboard focus to the edit chip.</summary>
        public void FocusEdit()
        {
            EditButton.Focus();
        }

        /// <summary>Shows the header More anchor for caller-owned popup commands.</summary>
        public bool ShowMore
        {
            get => MoreButton.IsVisible;
            set => MoreButton.IsVisible = value;
        }

        /// <summary>The More button used as a MenuOptions anchor.</summary>
        public Button MoreAnchor => MoreButton;

        /// <summary>
        /// Display name announced for the edit chip, so a caller can reword it
        /// without changing the UI-id convention.
        /// </summary>
        public string EditName { set => AutomationNameHelper.SetName(EditButton, value); }

        /// <summary>Custom pane content rendered under the header.</summary>
        public View Body
        {
            get => BodyHost.Content;
            set => BodyHost.Content = value;
        }

        /// <summary>Back (hierarchy mode) tapped.</summary>
        public event System.EventHandler BackRequested;

        /// <summary>Close (floating mode) tapped.</summary>
        public event System.EventHandler CloseRequested;

        /// <summary>Edit chip tapped.</summary>
        public event System.EventHandler EditRequested;

        /// <summary>More chip tapped.</summary>
        public event System.EventHandler MoreRequested;

        private void ApplyAutomationIds()
        {
            BackButton.AutomationId = UiIdExtension.Resolve(UiPrefix + ".Back");
            TitleLabel.AutomationId = UiIdExtension.Resolve(UiPrefix + ".Title");
            SubtitleLabel.AutomationId = UiIdExtension.Resolve(UiPrefix + ".Subtitle");
            EditButton.AutomationId = UiIdExtension.Resolve(UiPrefix + ".Edit");
            MoreButton.AutomationId = UiIdExtension.Resolve(UiPrefix + ".More");
            CloseButton.AutomationId = UiIdExtension.Resolve(UiPrefix + ".Close");
            AutomationNameHelper.SetName(BackButton, AppResource.NavigateBack);
            AutomationNameHelper.SetName(MoreButton, AppResource.RowActionsMenu);
            // Only the exact prefix "CardPanel" gets the card-specific close name; every other
            // prefix, including an empty one, uses the generic close label.
            AutomationNameHelper.SetName(CloseButton, UiPrefix == "CardPanel"
                ? AppResource.CardPanelClose
                : AppResource.CloseButton);
        }

        private void ApplyMode()
        {
            // Any mode other than Overlay shows Close. Exactly one of Back or Close is visible
            // after this runs.
            bool breadcrumb = _mode == SidePanelMode.Overlay;
            BackButton.IsVisible = breadcrumb;
            CloseButton.IsVisible = !breadcrumb;
        }

        private void OnBackClicked(object sender, System.EventArgs e)
            => BackRequested?.Invoke(this, System.EventArgs.Empty);

        private void OnCloseClicked(object sender, System.EventArgs e)
            => CloseRequested?.Invoke(this, System.EventArgs.Empty);

        private void OnEditClicked(object sender, System.EventArgs e)
            => EditRequested?.Invoke(this, System.EventArgs.Empty);

        private void OnMoreClicked(object sender, System.EventArgs e)
            => MoreRequested?.Invoke(this, System.EventArgs.Empty);

        /// <summary>
        /// Plays the 200 ms fade + slide-in with CubicOut. Caller controls
        /// visibility (set IsVisible=true before calling). Snaps to the final
        /// state when the motion preferences yield no animation duration.
        /// </summary>
        public void PlayShowAnimation()
        {
            // Invalidate any in-flight hide so an immediately following show
            // cannot be collapsed back to IsVisible=false by its handler.
            _visibilityGeneration++;
            // Aborting by this name has no effect on the FadeTo/TranslateTo animations from a hide
            // in progress. The generation bump above is what stops that hide's callback, and the
            // new FadeTo/TranslateTo calls then take over the same properties.
            this.AbortAnimation("PlayShowAnimation");
            uint duration = MotionPreferences.AnimationDuration(AnimationDurationMs);
            if (duration == 0)
            {
                Opacity = 1;
                TranslationX = 0;
                return;
            }

            // The panel starts transparent and shifted 24 units along +X, then slides back to 0.
            // The hide animation moves to the same offset, so show and hide mirror each other.
            Opacity = 0;
            TranslationX = SlideOffset;
            _ = this.FadeTo(1, duration, Easing.CubicOut);
            _ = this.TranslateTo(0, 0, duration, Easing.CubicOut);
        }

        /// <summary>
        /// Plays the 200 ms fade + slide-out with CubicIn and invokes
        /// <paramref name="onHidden"/> only when this animation is still the
        /// latest request, so a rapid hide→show→hide cycle cannot collapse the
        /// panel after its successor became visible. When the animation is
        /// skipped (no motion) <paramref name="onHidden"/> runs synchronously.
        /// </summary>
        public async void PlayHideAnimation(System.Action onHidden)
        {
            // This check runs before the generation is bumped, so a null callback throws without
            // cancelling a pending hide. Because the method is async void, the exception is raised
            // on the caller's synchronization context rather than returned in a task.
            ArgumentNullException.ThrowIfNull(onHidden);

            // Every hide call and every show call bumps the generation, so only the most recent
            // request may run onHidden. For example, hide takes generation 5, a show bumps it to
            // 6, and the first hide finishes and sees 6 != 5, so the panel stays visible.
            int generation = ++_visibilityGeneration;
            uint duration = MotionPreferences.AnimationDuration(AnimationDurationMs);

            if (duration > 0)
            {
                await Task.WhenAll(
                    this.FadeTo(0, duration, Easing.CubicIn),
                    this.TranslateTo(SlideOffset, 0, duration, Easing.CubicIn));
            }

            // When duration is 0 no await happens, so this check passes at once and onHidden runs
            // synchronously, before PlayHideAnimation returns to its caller.
            if (generation == _visibilityGeneration)
                onHidden();
        }

        private const double SlideOffset = 24;
        private const uint AnimationDurationMs = 200;
        private int _visibilityGeneration;
    }
}
