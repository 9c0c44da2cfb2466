/*
 * Shows a colored tile with a title and an optional note. A change to any of the four bindable
 * properties goes through one static callback into UpdateAppearance, which rewrites the border
 * color, both labels, the title opacity, the note visibility and the accessible name from the
 * current values.
 */
using jalsaTix.Resources;
using jalsaTix.Services.Accessibility;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace jalsaTix.Views.Forms;

public partial class SectionTileView : ContentView
{
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(nameof(Title), typeof(string), typeof(SectionTileView), string.Empty, propertyChanged: OnAppearanceChanged);

    public static readonly BindableProperty NoteProperty =
        BindableProperty.Create(nameof(Note), typeof(string), typeof(SectionTileView), string.Empty, propertyChanged: OnAppearanceChanged);

    public static readonly BindableProperty TileColorProperty =
        BindableProperty.Create(nameof(TileColor), typeof(Color), typeof(SectionTileView), Colors.Transparent, propertyChanged: OnAppearanceChanged);

    public static readonly BindableProperty IsPlaceholderProperty =
        BindableProperty.Create(nameof(IsPlaceholder), typeof(bool), typeof(SectionTileView), false, propertyChanged: OnAppearanceChanged);

    public SectionTileView()
    {
        // UpdateAppearance is not called here, and defaults raise no change callback, so the
        // elements keep their XAML values until a property changes.
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Note
    {
        get => (string)GetValue(NoteProperty);
        set => SetValue(NoteProperty, value);
    }

    public Color TileColor
    {
        get => (Color)GetValue(TileColorProperty);
        set => SetValue(TileColorProperty, value);
    }

    public bool IsPlaceholder
    {
        get => (bool)GetValue(IsPlaceholderProperty);
        set => SetValue(IsPlaceholderProperty, value);
    }

    /// <summary>
    /// All four properties share this callback, so any change refreshes every element, and the old
    /// and new values go unused.
    /// </summary>
    private static void OnAppearanceChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((SectionTileView)bindable).UpdateAppearance();
    }

    private void UpdateAppearance()
    {
        TileBorder.BackgroundColor = TileColor;
        TitleLabel.Text = Title;
        TitleLabel.Opacity = IsPlaceholder ? 0.6 : 1;
        NoteLabel.Text = Note;
        // A null or empty note hides its label, but a whitespace-only note stays visible.
        NoteLabel.IsVisible = !string.IsNullOrEmpty(Note);
        // With an empty Title, the accessible name is just the resource text followed by a colon
        // and a space.
        AutomationNameHelper.SetName(this, $"{AppResource.SectionPreviewTile}: {Title}");
    }
}
