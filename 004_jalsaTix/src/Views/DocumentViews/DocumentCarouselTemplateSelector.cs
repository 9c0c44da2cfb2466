/*
 * Chooses which template draws each carousel item. Non-card items use the photo template. Cards
 * whose underlying item is an INN document use the INN card template. Every other card, and any
 * object that is not a DocumentVisualCarouselItem, falls back to the default card template.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.DocumentViews;

public class DocumentCarouselTemplateSelector : DataTemplateSelector
{
    public DataTemplate INNCardTemplate { get; set; } = null!;
    public DataTemplate DefaultCardTemplate { get; set; } = null!;
    public DataTemplate PhotoTemplate { get; set; } = null!;

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        if (item is DocumentVisualCarouselItem carouselItem)
        {
            if (!carouselItem.IsCard)
                return PhotoTemplate;

            // A card with no base model or no item fails this null check and gets the default card
            // template instead of throwing.
            if (carouselItem.BaseModel?.Item is not null
                && carouselItem.BaseModel.Item.DocumentType == DocumentType.INN)
                return INNCardTemplate;

            return DefaultCardTemplate;
        }

        return DefaultCardTemplate;
    }
}
