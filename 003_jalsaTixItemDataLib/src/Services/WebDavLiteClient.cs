/*
 * Wraps each synchronous call on the shared WebDAVLite instance in Task.Run and, for most
 * operations, in a retry loop. The delay table sets how many retries are allowed and how long each
 * wait is, and IsTransient decides whether a failure earns another attempt. ExistsAsync turns a
 * cancellation into RemoteExistence.Error, while GET, PUT, MOVE and MKCOL rethrow it as
 * OperationCanceledException. MoveAsync calls ExistsAsync to settle a 404 on a retry. Dispose
 * releases the wrapped WebDAVLite.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace jalsaTix.ItemDataLib.Services;

/// <summary>
/// The async, stream-based WebDAV client. Wraps <see cref="WebDAVLite"/> with its cancellation token
/// threaded through every call and with a retry policy for transient failures.
///
/// Existence checks, MOVE and MKCOL are retried; GET and PUT are retried only when their stream can
/// be rewound; DELETE is not retried.
/// </summary>
public sealed class WebDavLiteClient : IWebDavClient, IDisposable
{
    /// <summary>
    /// Four delays allow up to five attempts. Attempt n waits _retryDelays[n - 1], so a call that
    /// keeps failing transiently waits 1 + 2 + 4 + 4 = 11 seconds in total before giving up.
    /// </summary>
    private static readonly TimeSpan[] DefaultRetryDelays =
    {
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(4),
    };

    private readonly WebDAVLite _lite;
    /// <summary>
    /// The array's length is the retry count; an empty array leaves every operation with a single
    /// attempt.
    /// </summary>
    private readonly TimeSpan[] _retryDelays;

    public WebDavLiteClient(WebDavClientParams parameters)
        : this(parameters, DefaultRetryDelays)
    {
    }

    // Internal so the backoff can be exercised without waiting out real delays.
    internal WebDavLiteClient(WebDavClientParams parameters, TimeSpan[] retryDelays)
    {
        // Owned by this client and released only through Dispose.
        _lite = new WebDAVLite(parameters);
        _retryDelays = retryDelays;
    }

    public async Task<RemoteExistence> ExistsAsync(string relativePath, CancellationToken cancellationToken)
    {
        // Three-way: only a 404 means NotFound; a cancellation or any failure that is not
        // transient (or has run out of retries) is reported as Error.
        int attempt = 1;
        while (true)
        {
            try
            {
                // If the token is already cancelled, Task.Run throws before ExistsAltCore runs;
                // the first catch filter maps that to Error.
                await Task.Run(() => _lite.ExistsAltCore(relativePath, cancellationToken), cancellationToken);
                return RemoteExistence.Exists;
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                return RemoteExistence.Error;
            }
            catch (WebException ex) when (GetStatusCode(ex) == HttpStatusCode.NotFound)
            {
                return RemoteExistence.NotFound;
            }
            catch (Exception ex) when (IsTransient(ex, cancellationToken) && attempt <= _retryDelays.Length)
            {
                try
                {
                    // The filter's attempt <= Length check keeps the index within the array; a
                    // cancellation during this wait returns Error instead of throwing.
                    await Task.Delay(_retryDelays[attempt - 1], cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return RemoteExistence.Error;
                }

                attempt++;
            }
            catch (Exception)
            {
                // Non-transient statuses such as 401 or 403 end here as Error, not NotFound, so
                // callers never read them as "missing".
                return RemoteExistence.Error;
            }
        }
    }

    /// <summary>
    /// Overrides the interface's default probe, delegating to ProbeAlt without any retry.
    /// </summary>
    public Task<RemoteResourceProbe> ProbeAsync(string relativePath, CancellationToken cancellationToken)
        => Task.Run(() => _lite.ProbeAlt(relativePath, cancellationToken), cancellationToken);

    public async Task<bool> GetAsync(string relativePath, Stream destination, CancellationToken cancellationToken)
    {
        // Remembered so every attempt writes from the same point in the destination.
        long startPosition = destination.CanSeek ? destination.Position : 0;
        // A non-seekable destination gets one attempt, because bytes a failed attempt wrote cannot
        // be taken back.
        int maxAttempts = destination.CanSeek ? _retryDelays.Length + 1 : 1;
        int attempt = 1;

        while (true)
        {
            try
            {
                if (destination.CanSeek)
                {
                    // Drops whatever a failed attempt left behind. Example: start 0, attempt one
                    // wrote 3000 bytes then failed, so SetLength(0) clears them before attempt
                    // two.
                    destination.SetLength(startPosition);
                    destination.Position = startPosition;
                }

                await Task.Run(() => _lite.GetAltCore(relativePath, destination, cancellationToken), cancellationToken);
                return true;
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // Report the cancellation as such, not as a failed download.
                throw new OperationCanceledException(cancellationToken);
            }
            catch (Exception ex) when (IsTransient(ex, cancellationToken) && attempt < maxAttempts)
            {
                // Unlike ExistsAsync, a cancellation during this wait escapes to the caller as a
                // TaskCanceledException rather than a false result.
                await Task.Delay(_retryDelays[attempt - 1], cancellationToken);
                attempt++;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public async Task<bool> PutAsync(string relativePath, Stream source, CancellationToken cancellationToken)
    {
        long startPosition = source.CanSeek ? source.Position : 0;
        int maxAttempts = source.CanSeek ? _retryDelays.Length + 1 : 1;
        int attempt = 1;

        while (true)
        {
            try
            {
                if (source.CanSeek)
                {
                    // Only rewound, not truncated, since the source is read; each attempt re-sends
                    // the body from the caller's original position.
                    source.Position = startPosition;
                }

                await Task.Run(() => _lite.PutAltCore(relativePath, source, cancellationToken), cancellationToken);
                return true;
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // Report the cancellation as such, not as a failed upload.
                throw new OperationCanceledException(cancellationToken);
            }
            catch (Exception ex) when (IsTransient(ex, cancellationToken) && attempt < maxAttempts)
            {
                await Task.Delay(_retryDelays[attempt - 1], cancellationToken);
                attempt++;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public async Task<bool> MoveAsync(string sourceRelativePath, string destinationRelativePath, bool overwrite,
        CancellationToken cancellationToken)
    {
        int attempt = 1;

        while (true)
        {
            try
            {
                // A retried MOVE can hit 404 if an earlier attempt did rename the source; the
                // catch below resolves that by checking the destination.
                await Task.Run(
                    () => _lite.MoveAlt(sourceRelativePath, destinationRelativePath, overwrite, cancellationToken),
                    cancellationToken);
                return true;
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // Report the cancellation as such, not as a failed move.
                throw new OperationCanceledException(cancellationToken);
            }
            catch (WebException ex) when (attempt > 1 && GetStatusCode(ex) == HttpStatusCode.NotFound)
            {
                // The source may already have been renamed by the previous attempt; checking the
                // destination decides whether the move in fact succeeded.
                return await ExistsAsync(destinationRelativePath, cancellationToken) == RemoteExistence.Exists;
            }
            catch (Exception ex) when (IsTransient(ex, cancellationToken) && attempt <= _retryDelays.Length)
            {
                await Task.Delay(_retryDelays[attempt - 1], cancellationToken);
                attempt++;
            }
            catch (Exception)
            {
                // A 404 on the first attempt, or any other non-transient status, ends here as
                // false.
                return false;
            }
        }
    }

    /// <summary>
    /// Returns DeleteAlt's result directly, and any exception from DeleteAlt reaches the caller
    /// unchanged.
    /// </summary>
    public Task<bool> DeleteAsync(string relativePath, CancellationToken cancellationToken)
    {
        // Left un-retried.
        return Task.Run(() => _lite.DeleteAlt(relativePath, cancellationToken), cancellationToken);
    }

    public async Task<bool> MkColAsync(string relativePath, CancellationToken cancellationToken)
    {
        int attempt = 1;

        while (true)
        {
            try
            {
                // Same retry pattern as MoveAsync, without the 404 check on later attempts.
                await Task.Run(() => _lite.MkColAlt(relativePath, cancellationToken), cancellationToken);
                return true;
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // Report the cancellation as such, not as a folder that could not be created.
                throw new OperationCanceledException(cancellationToken);
            }
            catch (Exception ex) when (IsTransient(ex, cancellationToken) && attempt <= _retryDelays.Length)
            {
                await Task.Delay(_retryDelays[attempt - 1], cancellationToken);
                attempt++;
            }
            catch (Exception)
            {
                // Non-transient failures report false, so the caller sees a folder that could not
                // be created.
                return false;
            }
        }
    }

    public void Dispose() => _lite.Dispose();

    /// <summary>
    /// Shared retry test for every looping operation; any cancellation, whether from the token or
    /// an OperationCanceledException, stops retrying.
    /// </summary>
    internal static bool IsTransient(Exception ex, CancellationToken cancellationToken)
    {
        // A cancellation is never retried.
        if (cancellationToken.IsCancellationRequested || ex is OperationCanceledException)
        {
            return false;
        }

        if (ex is WebException web)
        {
            var status = GetStatusCode(web);
            if (status is HttpStatusCode code)
            {
                var raw = (int)code;
                // Server errors, 408 and 429 are retried; other 4xx codes are final. Example: 503
                // gives true, 404 gives false.
                return raw >= 500 || raw == 408 || raw == 429;
            }

            // With no HTTP response, for instance a refused connection or a timeout, the failure
            // counts as transient unless the request was cancelled.
            return web.Status != WebExceptionStatus.RequestCanceled;
        }

        // Other exception types are retried only when they are I/O or HttpRequestException
        // failures.
        return ex is IOException || ex is HttpRequestException;
    }

    private static HttpStatusCode? GetStatusCode(WebException ex)
    {
        // Null when the exception carries no response or a response that is not HTTP, which sends
        // IsTransient to the WebExceptionStatus check.
        return ex.Response is HttpWebResponse response ? response.StatusCode : null;
    }
}
