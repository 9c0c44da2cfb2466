/*
 * Chooses the template for each list row. Discount cards get the two-column or the single card
 * template according to DiscountCardViewType, document items get the document template, and
 * everything else gets the standard one. Each choice falls back along a chain toward
 * StandardItemTemplate and finally a new empty DataTemplate, so a template property left unset
 * never yields null. In two-column mode the first fallback is the single-column card template.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ViewModels;

namespace jalsaTix.Services;

public class ItemDataTemplateSelector : DataTemplateSelector {
    public DataTemplate? StandardItemTemplate { get; set; }
    public DataTemplate? DocumentTemplate { get; set; }
    public DataTemplate? DiscountCardTemplate { get; set; }
    public DataTemplate? DiscountCardTemplateTwoColumn { get; set; }
    public DiscountCardViewType DiscountCardViewType { get; set; }
    
    protected override DataTemplate OnSelectTemplate(object item, BindableObject container) {
        // Check if it's a DiscountCard
        if (item is DiscountCard) {
            DataTemplate selectedTemplate;
            if (DiscountCardViewType == DiscountCardViewType.TwoColumn) {
                selectedTemplate = DiscountCardTemplateTwoColumn ?? DiscountCardTemplate ?? StandardItemTemplate ?? new DataTemplate();
            } else {
                selectedTemplate = DiscountCardTemplate ?? StandardItemTemplate ?? new DataTemplate();
            }
            return selectedTemplate;
        }
        
        // Check if it's a DocumentItem
        if (item is DocumentItem) {
            return DocumentTemplate ?? StandardItemTemplate ?? new DataTemplate();
        }
        
        // Default to StandardItemTemplate
        return StandardItemTemplate ?? new DataTemplate();
    }
}
