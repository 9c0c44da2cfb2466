/*
 * Picks the pane for a record by its runtime type. A password item, credit card or document is
 * cloned, given a matching view hosted on the given page, and bound to a new detail view model in
 * view or edit mode. The factory then returns that view, or null for any other type.
 */
using jalsaTix.ItemDataLib.Models;
using jalsaTix.ViewModels;

namespace jalsaTix.Views.Records;
public static class RecordPaneContentFactory
{
    public static IRecordPaneContent? Create(BaseItem item, bool editMode, Page host)
    {
        // The first matching case wins, so a type matching more than one pattern gets the earliest
        // pane.
        switch (item)
        {
            case Item pw:
                {
                    // The view model gets the clone, not the item that was passed in.
                    var clone = (Item)pw.Clone();
                    var view = new PasswordRecordView { Host = host };
                    var vm = new ItemDetailViewModel(clone, editMode);
                    view.Bind(vm);
                    return view;
                }

            case CreditCard card:
                {
                    var clone = (CreditCard)card.Clone();
                    var view = new CreditCardRecordView { Host = host };
                    var vm = new CreditCardDetailViewModel(clone,  editMode);
                    view.Bind(vm);
                    return view;
                }
            case DocumentItem document:
                {
                    var clone = (DocumentItem)document.Clone();
                    var view = new DocumentRecordView { Host = host };
                    var vm = new DocumentDetailViewModel(clone, editMode);
                    view.Bind(vm);
                    return view;
                }

            // Callers must handle null for record types with no pane here.
            default:
                return null;
        }
    }
}
