/*
 * Ten transport failure kinds, where NetworkError is 0 and therefore the default.
 */
namespace jalsaTix.ItemDataLib.Updates
{
    public enum TransportFailure
    {
        NetworkError, Timeout, TlsError, HttpStatus, NotFound, Forbidden, Redirect, TooLarge, InvalidContent, InsecureScheme
    }
}
