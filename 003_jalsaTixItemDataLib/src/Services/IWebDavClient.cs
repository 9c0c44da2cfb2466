using System;
using System.IO;
using System.Threading.Tasks;

namespace jalsaTix.ItemDataLib.Services;

/// <summary>
/// The WebDAV transport the backup layer talks through. Every method takes a path relative to the
/// connection root. The PUT and GET bodies are streams, so neither the client nor the caller ever
/// materialises a whole backup in memory.
/// <list type="bullet">
/// <item><description><see cref="ExistsAsync"/> returns <see cref="RemoteExistence"/>: whether the
/// resource exists, is missing, or could not be determined.</description></item>
/// <item><description><see cref="GetAsync"/>, <see cref="PutAsync"/>, <see cref="MoveAsync"/>,
/// <see cref="DeleteAsync"/> and <see cref="MkColAsync"/> report success as a <c>bool</c>.</description></item>
/// <item><description><see cref="ProbeAsync"/> gets a default implementation built on
/// <see cref="ExistsAsync"/>: <see cref="RemoteExistence.Error"/> is reported as unreachable, every
/// other outcome is passed through without a failure.</description></item>
/// </list>
/// </summary>
public interface IWebDavClient
{
    Task<RemoteExistence> ExistsAsync(string relativePath, System.Threading.CancellationToken cancellationToken);

    Task<bool> GetAsync(string relativePath, Stream destination, System.Threading.CancellationToken cancellationToken);

    Task<bool> PutAsync(string relativePath, Stream source, System.Threading.CancellationToken cancellationToken);

    Task<bool> MoveAsync(string sourceRelativePath, string destinationRelativePath, bool overwrite,
        System.Threading.CancellationToken cancellationToken);

    Task<bool> DeleteAsync(string relativePath, System.Threading.CancellationToken cancellationToken);

    Task<bool> MkColAsync(string relativePath, System.Threading.CancellationToken cancellationToken);

    async Task<RemoteResourceProbe> ProbeAsync(string relativePath, System.Threading.CancellationToken cancellationToken)
    {
        // Only the existence check is available here, so the one failure that can be told apart
        // is Error, which is reported as an unreachable server.
        var existence = await ExistsAsync(relativePath, cancellationToken);
        // NotFound is a normal outcome, not a failure; the last-modified value is always null
        // because existence carries none.
        return existence == RemoteExistence.Error
            ? new RemoteResourceProbe(RemoteExistence.Error, WebDavProbeFailure.Unreachable, null)
            : new RemoteResourceProbe(existence, WebDavProbeFailure.None, null);
    }
}
