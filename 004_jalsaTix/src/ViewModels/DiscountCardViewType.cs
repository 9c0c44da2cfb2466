/*
 * Gives the discount card layouts; their explicit values keep each number fixed if the members are
 * reordered.
 */
using System.ComponentModel.DataAnnotations;


namespace jalsaTix.ViewModels
{
    public enum DiscountCardViewType
    {
        Sequential = 0,
        TwoColumn = 1
    }
}
