/*
 * WebDav connection statuses, where None is 0 and six other members follow.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum WebDavConnectionStatus
    {
        None, Connected, ConnectedLegacy, NotFound, Unauthorized, Unreachable, HeaderInvalid
    }
}
