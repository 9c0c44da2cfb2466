/*
 * Probe failures, where None is 0 and four failure kinds follow.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum WebDavProbeFailure
    {
        None, Unauthorized, Unreachable, ServerError, Cancelled
    }
}
