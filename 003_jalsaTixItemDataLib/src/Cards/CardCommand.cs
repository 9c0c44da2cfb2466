namespace jalsaTix.ItemDataLib.Cards;

/// <summary>
/// Commands offered on a discount card.
/// </summary>
public enum CardCommand
{
    Open,
    ShowToCashier,
    CopyNumber,
    Edit,
    Delete,
    Add
}
