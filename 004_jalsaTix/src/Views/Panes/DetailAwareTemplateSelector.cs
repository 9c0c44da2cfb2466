using MauiControls = Microsoft.Maui.Controls;

namespace jalsaTix.Views.Panes;

/// <summary>
/// Uses the detail template for RecordDetailEntry rows and the normal item
/// template (or the selector behind it) for all other rows.
/// </summary>
public sealed class DetailAwareTemplateSelector : MauiControls.DataTemplateSelector
{
    public MauiControls.DataTemplate? ItemTemplate { get; set; }
    public MauiControls.DataTemplate? DetailTemplate { get; set; }

    protected override MauiControls.DataTemplate OnSelectTemplate(
        object item, MauiControls.BindableObject container)
    {
        // A missing DetailTemplate yields an empty template rather than null, because this
        // override must return a template.
        if (item is RecordDetailEntry)
            return DetailTemplate ?? new MauiControls.DataTemplate();

        // A nested selector has to resolve its own template.
        if (ItemTemplate is MauiControls.DataTemplateSelector nested)
            return nested.SelectTemplate(item, container);
        return ItemTemplate ?? new MauiControls.DataTemplate();
    }
}
