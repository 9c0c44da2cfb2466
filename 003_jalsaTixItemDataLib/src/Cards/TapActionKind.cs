namespace jalsaTix.ItemDataLib.Cards;

/// <summary>
/// What a tap on a card did: opened its panel or showed it to the cashier.
/// </summary>
public enum TapActionKind
{
    OpenPanel,
    ShowToCashier
}
