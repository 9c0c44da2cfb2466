/*
 * Reports shortcut pinning as unsupported and the pin state as Unknown; creating and removing the
 * discount card shortcut complete at once and do nothing.
 */
using jalsaTix.ItemDataLib.QuickAccess;
using System.Threading.Tasks;

namespace jalsaTix.Services
{
    public class ShortcutService
    {
        private const string DiscountCardShortcutId = "discount_cards_shortcut";

        public async Task<bool> IsRequestPinShortcutSupportedAsync()
        {
            // Awaiting a completed task adds no delay, and the result is fixed.
            await Task.CompletedTask;
            return false;
        }

        public async Task<DiscountShortcutPinState> GetPinnedShortcutStateAsync()
        {
            await Task.CompletedTask;
            return DiscountShortcutPinState.Unknown;
        }

        public async Task CreateDiscountCardShortcut()
        {
            await Task.CompletedTask;
        }

        public async Task RemoveDiscountCardShortcut()
        {
            await Task.CompletedTask;
        }
    }
}
