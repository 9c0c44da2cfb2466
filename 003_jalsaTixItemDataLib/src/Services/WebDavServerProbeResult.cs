/*
 * Server probe results: empty, only V1, has V2, unreachable, or an invalid V2 header.
 */
namespace jalsaTix.ItemDataLib.Services
{
    public enum WebDavServerProbeResult
    {
        Empty,
        OnlyV1,
        HasV2,
        Unreachable,
        V2HeaderInvalid
    }
}
