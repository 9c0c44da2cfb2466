/*
 * Fetches update manifests and package downloads over HTTPS through one shared HttpClient that
 * follows no redirects and applies no decompression. GetManifestAsync buffers a size-capped body
 * and turns status codes and errors into TransportFailure values. OpenPackageAsync returns the raw
 * status, the range and ETag headers and the open body stream in a PackageResponse, which the
 * caller judges and disposes. Both methods reject non-HTTPS URIs, bound their waits with
 * per-request timeouts, and let cancellation by the caller's token escape as an exception.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using jalsaTix.ItemDataLib.Updates;

namespace jalsaTix.Windows.Update;

/// <summary>
/// Every construction in this file sets exactly one of Body and Failure.
/// </summary>
public sealed record ManifestResponse(byte[]? Body, TransportFailure? Failure);

public sealed class PackageResponse : IDisposable
{
    /// <summary>
    /// Runs after the body is disposed. OpenPackageAsync passes the HTTP response's Dispose here,
    /// so disposing this object also disposes the response.
    /// </summary>
    private readonly Action? m_onDispose;

    public PackageResponse(
        int statusCode,
        long? contentRangeStart,
        long? contentRangeTotal,
        long? contentLength,
        string? eTag,
        Stream? body,
        Action? onDispose = null)
    {
        StatusCode = statusCode;
        ContentRangeStart = contentRangeStart;
        ContentRangeTotal = contentRangeTotal;
        ContentLength = contentLength;
        ETag = eTag;
        Body = body;
        m_onDispose = onDispose;
    }

    /// <summary>
    /// Failure responses carry status 0, no headers and no body.
    /// </summary>
    public static PackageResponse Failed(TransportFailure failure)
        => new(0, null, null, null, null, null) { Failure = failure };

    public int StatusCode { get; }
    public long? ContentRangeStart { get; }
    public long? ContentRangeTotal { get; }
    public long? ContentLength { get; }
    public string? ETag { get; }
    public Stream? Body { get; }
    public TransportFailure? Failure { get; init; }

    public void Dispose()
    {
        Body?.Dispose();
        m_onDispose?.Invoke();
    }
}

public sealed class HttpsUpdateTransport : IUpdateTransport
{
    private const int MaxManifestBytes = 65536;
    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ResponseHeadersTimeout = TimeSpan.FromSeconds(30);

    private static readonly HttpClient s_client = CreateClient();

    private static HttpClient CreateClient()
    {
        // Redirects are not followed, so a 3xx reaches ClassifyStatus as Redirect. With no
        // decompression, byte counts and ranges refer to the bytes actually sent. Pooled
        // connections are recycled after 10 minutes.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            UseProxy = true,
            DefaultProxyCredentials = null
        };
        var client = new HttpClient(handler, disposeHandler: true)
        {
            // Таймауты задаются для каждого запроса отдельно.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        return client;
    }

    public async Task<ManifestResponse> GetManifestAsync(
        Uri manifestUri, string userAgent, CancellationToken cancellationToken)
    {
        if (manifestUri.Scheme != Uri.UriSchemeHttps)
        {
            return new ManifestResponse(null, TransportFailure.InsecureScheme);
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        // The 15-second limit covers sending, headers and reading the whole body, since the same
        // token is used throughout.
        timeout.CancelAfter(ManifestTimeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, manifestUri);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            using var response = await s_client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead,
                timeout.Token).ConfigureAwait(false);
            var failure = ClassifyStatus((int)response.StatusCode);
            if (failure is not null) return new ManifestResponse(null, failure);

            // Rejects early when the server declares more than 65536 bytes. With no Content-Length
            // the comparison is false, and ReadLimitedAsync enforces the cap while reading.
            if (response.Content.Headers.ContentLength > MaxManifestBytes)
            {
                return new ManifestResponse(null, TransportFailure.TooLarge);
            }

            await using var body = await response.Content.ReadAsStreamAsync(
                timeout.Token).ConfigureAwait(false);
            return await ReadLimitedAsync(body, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException
            || !cancellationToken.IsCancellationRequested)
        {
            // Reached for any error except cancellation by the caller's own token. When only the
            // 15-second timer fired, the OperationCanceledException is reported as Timeout.
            return new ManifestResponse(null, MapException(exception));
        }
    }

    public async Task<PackageResponse> OpenPackageAsync(
        Uri packageUri, long offset, string? ifRangeETag,
        string userAgent, CancellationToken cancellationToken)
    {
        if (packageUri.Scheme != Uri.UriSchemeHttps)
        {
            return PackageResponse.Failed(TransportFailure.InsecureScheme);
        }

        HttpResponseMessage? response = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, packageUri);
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            // A resume from a byte offset is requested only when a parseable ETag is given. With
            // If-Range the server sends the whole package as 200 if that tag no longer matches, so
            // the caller must check the status.
            if (offset > 0 && EntityTagHeaderValue.TryParse(ifRangeETag, out var ifRange))
            {
                request.Headers.Range = new RangeHeaderValue(offset, null);
                request.Headers.IfRange = new RangeConditionHeaderValue(ifRange);
            }

            using var headersTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 30-second limit covers only sending, the response headers and opening the
            // stream; reads from the returned body are not bounded by it.
            headersTimeout.CancelAfter(ResponseHeadersTimeout);
            response = await s_client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead,
                headersTimeout.Token).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            // Only 200 and 206 get a body stream; any other status is returned with a null body
            // for the caller to classify.
            Stream? body = status is 200 or 206
                ? await response.Content.ReadAsStreamAsync(headersTimeout.Token).ConfigureAwait(false)
                : null;
            var contentRange = response.Content.Headers.ContentRange;
            var packageResponse = response;
            response = null; // Ответ освобождается вместе с PackageResponse.
            // The ETag is kept in header form, quotes included, so it can be passed back as
            // ifRangeETag on the next call.
            return new PackageResponse(
                status,
                contentRangeStart: contentRange?.From,
                contentRangeTotal: contentRange?.Length,
                contentLength: packageResponse.Content.Headers.ContentLength,
                eTag: packageResponse.Headers.ETag?.ToString(),
                body,
                onDispose: packageResponse.Dispose);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException
            || !cancellationToken.IsCancellationRequested)
        {
            return PackageResponse.Failed(MapException(exception));
        }
        finally
        {
            // Disposes the response only when an exception struck before ownership passed to the
            // PackageResponse.
            response?.Dispose();
        }
    }

    private static async Task<ManifestResponse> ReadLimitedAsync(
        Stream body, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        // Reads in 8 KiB chunks and stops as soon as the total would pass 65536 bytes, so 65536
        // bytes are accepted and 65537 give TooLarge. An empty body yields an empty array and no
        // failure.
        while ((read = await body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > MaxManifestBytes)
            {
                return new ManifestResponse(null, TransportFailure.TooLarge);
            }

            buffer.Write(chunk, 0, read);
        }

        return new ManifestResponse(buffer.ToArray(), null);
    }

    /// <summary>
    /// Only 200 succeeds; any other 2xx, including 206, is classed as HttpStatus.
    /// </summary>
    private static TransportFailure? ClassifyStatus(int status) => status switch
    {
        200 => null,
        404 or 410 => TransportFailure.NotFound,
        >= 300 and < 400 => TransportFailure.Redirect,
        _ => TransportFailure.HttpStatus
    };

    private static TransportFailure MapException(Exception exception)
    {
        // This includes cancellation by the per-request timers, since the catch filters have
        // already let the caller's own cancellation through as an exception.
        if (exception is OperationCanceledException or TimeoutException)
        {
            return TransportFailure.Timeout;
        }

        // Every TLS authentication failure is reported as a TLS error, whatever its actual
        // cause.
        if (exception is AuthenticationException)
            return TransportFailure.TlsError;
        // Other request errors, such as DNS or refused connections, fall through to NetworkError
        // unless they are flagged as a secure-connection failure.
        if (exception is HttpRequestException requestException)
        {
            if (requestException.HttpRequestError == HttpRequestError.SecureConnectionError
                || exception.InnerException is AuthenticationException)
            {
                return TransportFailure.TlsError;
            }
        }

        return TransportFailure.NetworkError;
    }
}
