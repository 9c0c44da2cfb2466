/*
 * Declares pane appear and disappear callbacks and a host that may show a record in a pane.
 */
namespace jalsaTix.Services.Layout;

public interface IPaneView
{
    void OnPaneAppearing();
    void OnPaneDisappearing();
}

public interface IRecordPaneHost
{
    bool TryShowRecordInPane(ItemDataLib.Models.BaseItem item, bool editMode);

    Task CloseRecordInPaneAsync();
}
