using jalsaTix.ItemDataLib.Models;
using jalsaTix.Services.Accessibility;
using jalsaTix.ViewModels;
using jalsaTix.ViewModels.Forms;
using jalsaTix.Views.ItemViews;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace jalsaTix.Views.Forms;

/// <summary>
/// Tile preview of the section being created or edited: it mirrors the
/// drafted name, note and color live. The preview works on a private
/// <see cref="Category"/> copy so the loaded item stays untouched.
/// </summary>
internal sealed class SectionLiveTile
{
    private const double PlaceholderOpacity = 0.6;

    private readonly CategoryDetailViewModel _viewModel;
    private readonly Border _fill;
    private readonly CategoryTileVisual _visual;
    private readonly Category _preview = new();

    public SectionLiveTile(CategoryDetailViewModel viewModel, Category source)
    {
        _viewModel = viewModel;
        // Copy the source item's visuals into the private preview so the
        // tile matches how the category renders elsewhere.
        if (source is not null)
        {
            source.CopyTo(_preview, true);
            _preview.CountItems = source.CountItems;
        }

        View = CategoryTileBuilder.Build(out _fill, out _visual);
        // Detach must be called when the tile is discarded, since the form keeps this handler and
        // with it the tile alive.
        _viewModel.Form.PreviewChanged += OnPreviewChanged;
        Update();
    }

    public Border View { get; }

    public void Detach() => _viewModel.Form.PreviewChanged -= OnPreviewChanged;

    private void OnPreviewChanged(object? sender, EventArgs e) => Update();

    private void Update()
    {
        SectionFormState form = _viewModel.Form;
        _preview.Name = form.PreviewName;
        _preview.Note1 = form.PreviewNote;
        Color drafted = form.PreviewColor;
        // A fully transparent drafted color means none was picked, so the fill falls back to the
        // loaded item's stored color.
        _fill.BackgroundColor = drafted.Alpha > 0
            ? drafted
            : Color.FromUint(_viewModel.Item.ColorRGB);
        // A placeholder name is dimmed to 0.6 so it reads as a hint rather than a real name.
        _visual.Opacity = form.IsPreviewNamePlaceholder ? PlaceholderOpacity : 1;

        // Clearing the context first forces the bindings to re-read the same preview instance;
        // assigning the same object again would not refresh them.
        _visual.BindingContext = null;
        _visual.BindingContext = _preview;
        AutomationNameHelper.SetName(
            View,
            $"{Resources.AppResource.SectionPreviewTile}: {form.PreviewName}");
    }
}
