/*
 * Declares the update network transport: fetching a manifest from a URI, and opening a package
 * from a URI at a byte offset, with an optional ETag, user agent and cancellation.
 */
using jalsaTix.ItemDataLib.Updates;
using Microsoft.Win32;
using System.Net.Http;
using System.Security.Cryptography;

namespace jalsaTix.Windows.Update;

public interface IUpdateTransport
{
    Task<ManifestResponse> GetManifestAsync(
        Uri manifestUri,
        string? userAgent,
        CancellationToken cancellationToken);

    Task<PackageResponse> OpenPackageAsync(
        Uri packageUri,
        long offset,
        string? ifRangeETag,
        string? userAgent,
        CancellationToken cancellationToken);
}
