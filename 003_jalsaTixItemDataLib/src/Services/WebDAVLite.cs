/*
 * Gives a small WebDAV client that downloads, uploads, probes, deletes, creates collections and
 * moves resources on one server, with every target URL made by joining the configured base address
 * with a relative path. There are two families of calls: async methods built on HttpClient that
 * report success through the response's 2xx status, and synchronous "Alt" methods built on
 * HttpWebRequest that take a CancellationToken and abort the request when it fires. Each call
 * creates its own handler or request and reads the username, password and base address from the
 * shared parameters, so no connection state carries over between calls. The internal "Core"
 * methods throw on failure, and their public wrappers turn exceptions into a bool or a
 * RemoteExistence value.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace jalsaTix.ItemDataLib.Services
{
    public class WebDAVLite : IDisposable
    {
        /// <summary>
        /// Set once by the constructor; every request reads Username, Password and BaseAddress from
        /// it.
        /// </summary>
        WebDavClientParams m_params;

        /// <summary>
        /// PROPFIND body that asks only for the getlastmodified property in the DAV: namespace;
        /// ReadGetLastModified looks for the same element name in the reply.
        /// </summary>
        private const string LastModifiedPropfindBody =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:getlastmodified/></d:prop></d:propfind>";

        /// <summary>
        /// Stores the reference without checking it; with a null argument the first request fails
        /// when it reads BaseAddress.
        /// </summary>
        public WebDAVLite(WebDavClientParams par)
        {
            m_params = par;
        }
        /// <summary>
        /// Downloads into the caller's stream, which is neither rewound nor disposed; bytes copied
        /// before a failure stay in it. Returns false on any exception, including the
        /// HttpRequestException that GetStreamAsync throws for a status outside 2xx.
        /// </summary>
        public async Task<bool> Get(string filepath, Stream streamWriter)
        {
            try
            {
                // The HttpClient built from this handler disposes it when the client is disposed
                // at the end of the try block.
                HttpClientHandler x = new();

                x.UseDefaultCredentials = false;
                x.Credentials = new NetworkCredential(m_params.Username, m_params.Password);
                x.AutomaticDecompression =  DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using HttpClient localClient = new(x);
                localClient.Timeout = TimeSpan.FromMilliseconds(10000);
                // The request below passes an absolute URL, so this base address does not change
                // where it goes.
                localClient.BaseAddress = m_params.BaseAddress;

                using Stream getStream = await localClient.GetStreamAsync(Path.Combine(m_params.BaseAddress.AbsoluteUri, filepath));

                // Streams the body in chunks rather than buffering it; the caller's stream ends up
                // positioned after the written data.
                await getStream.CopyToAsync(streamWriter);
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Synchronous download wrapper: true only when GetAltCore returns normally. Cancellation,
        /// an aborted request and every other error all give false, so callers cannot tell them
        /// apart from the result.
        /// </summary>
        public bool GetAlt(string filepath, Stream streamWriter, CancellationToken cancellationToken = default)
        {
            try
            {
                GetAltCore(filepath, streamWriter, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.RequestCanceled)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Throws on any failure. A status outside 2xx surfaces from GetResponse as a WebException,
        /// and a cancellation surfaces as an OperationCanceledException or an aborted-request
        /// WebException.
        /// </summary>
        internal void GetAltCore(string filepath, Stream streamWriter, CancellationToken cancellationToken = default)
        {
            var url = Path.Combine(m_params.BaseAddress.AbsoluteUri, filepath);
            var httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));

            httpRequest.UseDefaultCredentials = false;
            httpRequest.Credentials = new NetworkCredential(m_params.Username, m_params.Password);

            httpRequest.ContentType = "application/octet-stream";
            httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            httpRequest.PreAuthenticate = true;
            // Writing the Basic header directly means the first request already carries
            // credentials instead of waiting for a 401 challenge.
            httpRequest.Headers[HttpRequestHeader.Authorization] = BuildBasicAuthorizationHeaderValue(m_params.Username, m_params.Password);

            httpRequest.Method = "GET";
            // Timeout bounds GetResponse; ReadWriteTimeout bounds each read from the response
            // stream during CopyTo.
            httpRequest.Timeout = 30000;
            httpRequest.ReadWriteTimeout = 30000;

            // Registration comes before the check: a token that is already cancelled runs Abort at
            // once, and then the next line throws. A cancellation that arrives during GetResponse
            // or CopyTo aborts the request, which makes that call throw a WebException with status
            // RequestCanceled.
            using var cancellationRegistration = cancellationToken.Register(() => httpRequest.Abort());
            cancellationToken.ThrowIfCancellationRequested();

            using var response = (HttpWebResponse)httpRequest.GetResponse();
            using var responseStream = response.GetResponseStream();
            responseStream.CopyTo(streamWriter);
        }
        /// <summary>
        /// No exception means Exists; only a 404 response means NotFound. Cancellation, an aborted
        /// request and any other status, such as 401 or 500, give Error.
        /// </summary>
        public RemoteExistence ExistsAlt(string filepath, CancellationToken cancellationToken = default)
        {
            try
            {
                ExistsAltCore(filepath, cancellationToken);
                return RemoteExistence.Exists;
            }
            catch (OperationCanceledException)
            {
                return RemoteExistence.Error;
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response &&
                                          response.StatusCode == HttpStatusCode.NotFound)
            {
                return RemoteExistence.NotFound;
            }
            catch (Exception)
            {
                return RemoteExistence.Error;
            }
        }

        /// <summary>
        /// PROPFIND with Depth 0 covers the resource itself and not its members. It is sent without
        /// a body, and only whether GetResponse throws matters; the response is disposed unread.
        /// </summary>
        internal void ExistsAltCore(string filepath, CancellationToken cancellationToken = default)
        {
            var url = Path.Combine(m_params.BaseAddress.AbsoluteUri, filepath);
            var httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));

            httpRequest.UseDefaultCredentials = false;
            httpRequest.Credentials = new NetworkCredential(m_params.Username, m_params.Password);
            httpRequest.PreAuthenticate = true;
            httpRequest.Headers[HttpRequestHeader.Authorization] = BuildBasicAuthorizationHeaderValue(m_params.Username, m_params.Password);

            httpRequest.Method = "PROPFIND";
            httpRequest.Headers.Add("Depth", "0");
            httpRequest.Timeout = 15000;
            httpRequest.ReadWriteTimeout = 15000;

            using var cancellationRegistration = cancellationToken.Register(() => httpRequest.Abort());
            cancellationToken.ThrowIfCancellationRequested();

            using var response = (HttpWebResponse)httpRequest.GetResponse();
        }

        /// <summary>
        /// Returns Exists with an optional last-modified time, NotFound for an uncancelled 404, or
        /// Error with a failure kind chosen by WebDavProbeClassifier from the status code and the
        /// cancelled flag. It does not throw for request failures.
        /// </summary>
        public RemoteResourceProbe ProbeAlt(string filepath, CancellationToken cancellationToken = default)
        {
            var url = Path.Combine(m_params.BaseAddress.AbsoluteUri, filepath);
            var httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));

            httpRequest.UseDefaultCredentials = false;
            httpRequest.Credentials = new NetworkCredential(m_params.Username, m_params.Password);
            httpRequest.PreAuthenticate = true;
            httpRequest.Headers[HttpRequestHeader.Authorization] = BuildBasicAuthorizationHeaderValue(m_params.Username, m_params.Password);

            httpRequest.Method = "PROPFIND";
            httpRequest.Headers.Add("Depth", "0");
            httpRequest.ContentType = "application/xml; charset=utf-8";
            httpRequest.Timeout = 15000;
            httpRequest.ReadWriteTimeout = 15000;

            // Made outside the try block: if the token is already cancelled, Abort runs here, and
            // the check inside the try then throws into the catch with cancelled true.
            using var cancellationRegistration = cancellationToken.Register(() => httpRequest.Abort());

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte[] requestBody = Encoding.UTF8.GetBytes(LastModifiedPropfindBody);
                // ContentLength has to be set before GetRequestStream. It counts UTF-8 bytes,
                // which match the character count because the body is plain ASCII.
                httpRequest.ContentLength = requestBody.Length;
                // Closing the request stream finishes sending the body before GetResponse reads
                // the reply.
                using (var requestStream = httpRequest.GetRequestStream())
                {
                    requestStream.Write(requestBody, 0, requestBody.Length);
                }

                using var response = (HttpWebResponse)httpRequest.GetResponse();
                // The XML property is tried first. If it is absent or does not parse, the
                // Last-Modified response header is parsed instead; if both fail, the time is null.
                var responseDate = WebDavProbeClassifier.ParseLastModified(ReadGetLastModified(response));
                var remoteLastModifiedUtc = responseDate
                    ?? WebDavProbeClassifier.ParseLastModified(response.Headers[HttpResponseHeader.LastModified]);

                return new RemoteResourceProbe(
                    RemoteExistence.Exists,
                    WebDavProbeFailure.None,
                    remoteLastModifiedUtc);
            }
            catch (Exception ex)
            {
                // After Abort the exception is a WebException rather than an
                // OperationCanceledException, so the token state is checked as well.
                bool cancelled = cancellationToken.IsCancellationRequested || ex is OperationCanceledException;
                // A status code exists only when the server answered. Example: a 404 reply gives
                // 404, while a timeout or a connection failure gives null.
                int? statusCode = (ex as WebException)?.Response is HttpWebResponse httpResponse
                    ? (int)httpResponse.StatusCode
                    : null;

                var failure = WebDavProbeClassifier.Classify(statusCode, cancelled);
                // Only an uncancelled 404 counts as a definite absence; every other failure is
                // reported as Error with the classified failure kind.
                if (!cancelled && statusCode == 404)
                {
                    return new RemoteResourceProbe(RemoteExistence.NotFound, WebDavProbeFailure.None, null);
                }

                return new RemoteResourceProbe(RemoteExistence.Error, failure, null);
            }
        }

        /// <summary>
        /// Loads the multistatus reply and returns the text of the first getlastmodified element at
        /// any depth. A missing element gives null, and so does an empty or malformed body, because
        /// the load exception is caught; the caller then falls back to the header.
        /// </summary>
        private static string? ReadGetLastModified(HttpWebResponse response)
        {
            try
            {
                using var responseStream = response.GetResponseStream();
                var document = XDocument.Load(responseStream);
                var lastModified = document
                    .Descendants(XName.Get("getlastmodified", "DAV:"))
                    .FirstOrDefault();

                return lastModified?.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Encodes "username:password" as UTF-8 and then Base64. Example: "u" and "p" give "u:p",
        /// bytes 75 3A 70, which encode to "dTpw", so the result is "Basic dTpw".
        /// </summary>
        private static string BuildBasicAuthorizationHeaderValue(string username, string password)
        {
            byte[] credentialBytes = Encoding.UTF8.GetBytes(username + ":" + password);
            return "Basic " + Convert.ToBase64String(credentialBytes);
        }

        /// <summary>
        /// Returns true on success and also on 404, treating an absent resource as already deleted.
        /// Cancellation and every other error give false. Unlike the other Alt methods, it sets no
        /// Authorization header, so credentials go through the Credentials property.
        /// </summary>
        public bool DeleteAlt(string filepath, CancellationToken cancellationToken = default)
        {
            var url = Path.Combine(m_params.BaseAddress.AbsoluteUri, filepath);
            var httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));

            httpRequest.UseDefaultCredentials = false;
            httpRequest.Credentials = new NetworkCredential(m_params.Username, m_params.Password);
            httpRequest.PreAuthenticate = true;
            httpRequest.Method = "DELETE";
            httpRequest.Timeout = 30000;
            httpRequest.ReadWriteTimeout = 30000;

            using var cancellationRegistration = cancellationToken.Register(() => httpRequest.Abort());

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var response = (HttpWebResponse)httpRequest.GetResponse();
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse &&
                                          httpResponse.StatusCode == HttpStatusCode.NotFound)
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Uploads the whole array held in memory with a 10 s timeout. Returns true only for a 2xx
        /// status and false on any exception.
        /// </summary>
        public async Task<bool> Put(string filepath, byte[] fileBytes)
        {
            try
            {
                var url = new Uri(Path.Combine(m_params.BaseAddress.AbsoluteUri, filepath));

                ByteArrayContent content = new(fileBytes);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                HttpClientHandler httpClientHandler = new();
                httpClientHandler.UseDefaultCredentials = false;
                httpClientHandler.Credentials = new NetworkCredential(m_params.Username, m_params.Password);
                httpClientHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using HttpClient client = new(httpClientHandler);
                client.Timeout = TimeSpan.FromMilliseconds(10000);
                client.BaseAddress = m_params.BaseAddress;
                HttpResponseMessage realm = await client.PutAsync(url, content);

                return realm.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Same result mapping as GetAlt: true only when PutAltCore completes.
        /// </summary>
        public bool PutAlt(string filepath, Stream streamReader, CancellationToken cancellationToken = default)
        {
            try
            {
                PutAltCore(filepath, streamReader, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.RequestCanceled)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uploads from the stream's current position to its end. Example: Length 1000 and Position
        /// 200 give a ContentLength of 800. A stream that cannot report Length throws here, and
        /// PutAlt turns that into false.
        /// </summary>
        internal void PutAltCore(string filepath, Stream streamReader, CancellationToken cancellationToken = default)
        {
            var url = Path.Combine(m_params.BaseAddress.AbsoluteUri, filepath);
            var httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));

            httpRequest.UseDefaultCredentials = false;
            httpRequest.Credentials = new NetworkCredential(m_params.Username, m_params.Password);
            httpRequest.ContentType = "application/octet-stream";
            httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            httpRequest.PreAuthenticate = true;
            httpRequest.Headers[HttpRequestHeader.Authorization] = BuildBasicAuthorizationHeaderValue(m_params.Username, m_params.Password);
            httpRequest.Method = "PUT";
            // Overwrite "T" asks the server to replace any resource already at this path.
            httpRequest.Headers.Add("Overwrite", "T");
            httpRequest.ContentLength = streamReader.Length - streamReader.Position;
            // A fixed ContentLength is declared, so the body is sent without chunked encoding.
            httpRequest.SendChunked = false;
            httpRequest.Timeout = 60000;
            httpRequest.ReadWriteTimeout = 60000;

            using var cancellationRegistration = cancellationToken.Register(() => httpRequest.Abort());
            cancellationToken.ThrowIfCancellationRequested();

            using (var requestStream = httpRequest.GetRequestStream())
            {
                streamReader.CopyTo(requestStream);
            }

            // Checked again after the upload so that a cancellation during CopyTo stops the call
            // before the reply is read.
            cancellationToken.ThrowIfCancellationRequested();
            // A reply outside 2xx throws a WebException here, so a rejected upload reaches PutAlt
            // as an exception.
            using var response = (HttpWebResponse)httpRequest.GetResponse();
        }
        /// <summary>
        /// Creates one collection at the path. Any status outside 2xx, or any exception, gives
        /// false.
        /// </summary>
        public async Task<bool> MkCol(string path)
        {
            try
            {
                var url = new Uri(Path.Combine(m_params.BaseAddress.AbsoluteUri, path));

                HttpClientHandler httpClientHandler = new();
                httpClientHandler.UseDefaultCredentials = false;
                httpClientHandler.Credentials = new NetworkCredential(m_params.Username, m_params.Password);
                httpClientHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using HttpClient client = new(httpClientHandler);
                client.Timeout = TimeSpan.FromMilliseconds(10000);
                client.BaseAddress = m_params.BaseAddress;

                HttpRequestMessage message = new(new HttpMethod("MKCOL"), url);
                HttpResponseMessage response = await client.SendAsync(message);

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Has no try block, so every failure, cancellation included, propagates to the caller as
        /// an exception; completing without one means the server answered with a 2xx status.
        /// </summary>
        public void MkColAlt(string path, CancellationToken cancellationToken = default)
        {
            var url = new Uri(Path.Combine(m_params.BaseAddress.AbsoluteUri, path));

            var httpRequest = (HttpWebRequest)WebRequest.Create(url);
            httpRequest.UseDefaultCredentials = false;
            httpRequest.Credentials = new NetworkCredential(m_params.Username, m_params.Password);
            httpRequest.ContentType = "application/octet-stream";
            httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            httpRequest.PreAuthenticate = true;
            httpRequest.Headers[HttpRequestHeader.Authorization] = BuildBasicAuthorizationHeaderValue(m_params.Username, m_params.Password);
            httpRequest.Headers.Add("Translate", "F");
            // WebRequestMethods.Http.MkCol is the "MKCOL" method string.
            httpRequest.Method = WebRequestMethods.Http.MkCol;
            httpRequest.Timeout = 30000;
            httpRequest.ReadWriteTimeout = 30000;

            using var cancellationRegistration = cancellationToken.Register(() => httpRequest.Abort());
            cancellationToken.ThrowIfCancellationRequested();

            using var response = (HttpWebResponse)httpRequest.GetResponse();
        }
        /// <summary>
        /// Unlike DeleteAlt, a 404 here gives false, because only 2xx statuses count as success.
        /// </summary>
        public async Task<bool> Delete(string filepath)
        {
            try
            {
                var url = new Uri(Path.Combine(m_params.BaseAddress.AbsoluteUri, filepath));

                HttpClientHandler httpClientHandler = new();
                httpClientHandler.UseDefaultCredentials = false;
                httpClientHandler.Credentials = new NetworkCredential(m_params.Username, m_params.Password);
                httpClientHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using HttpClient client = new(httpClientHandler);
                client.Timeout = TimeSpan.FromMilliseconds(10000);
                client.BaseAddress = m_params.BaseAddress;
                HttpResponseMessage response = await client.DeleteAsync(url);

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Both paths are resolved against the same base address. When bOverwrite is false no
        /// Overwrite header is sent, so the server's default applies.
        /// </summary>
        public async Task<bool> Move(string srcFilepath, string dstFilepath, bool bOverwrite)
        {
            try
            {
                var src = new Uri(Path.Combine(m_params.BaseAddress.AbsoluteUri, srcFilepath));
                var dst = new Uri(Path.Combine(m_params.BaseAddress.AbsoluteUri, dstFilepath));

                HttpRequestMessage message = new(new HttpMethod("MOVE"), src);
                // Destination carries the full absolute URI of the target, not the relative path.
                message.Headers.Add("Destination", dst.AbsoluteUri);
                if (bOverwrite)
                    message.Headers.Add("Overwrite", "T");

                HttpClientHandler httpClientHandler = new();
                httpClientHandler.UseDefaultCredentials = false;
                httpClientHandler.Credentials = new NetworkCredential(m_params.Username, m_params.Password);
                httpClientHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using HttpClient client = new(httpClientHandler);
                client.Timeout = TimeSpan.FromMilliseconds(10000);
                client.BaseAddress = m_params.BaseAddress;
                HttpResponseMessage response = await client.SendAsync(message);

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Throws on any failure, like MkColAlt; the Destination and Overwrite headers follow the
        /// same rules as in Move.
        /// </summary>
        public void MoveAlt(string srcFilepath, string dstFilepath, bool bOverwrite, CancellationToken cancellationToken = default)
        {
            var src = new Uri(Path.Combine(m_params.BaseAddress.AbsoluteUri, srcFilepath));
            var httpRequest = (HttpWebRequest)WebRequest.Create(src);

            httpRequest.UseDefaultCredentials = false;
            httpRequest.Credentials = new NetworkCredential(m_params.Username, m_params.Password);
            httpRequest.ContentType = "application/octet-stream";
            httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            httpRequest.PreAuthenticate = true;
            httpRequest.Headers[HttpRequestHeader.Authorization] = BuildBasicAuthorizationHeaderValue(m_params.Username, m_params.Password);
            httpRequest.Headers.Add("Translate", "F");
            httpRequest.Method = "MOVE";

            var dst = new Uri(Path.Combine(m_params.BaseAddress.AbsoluteUri, dstFilepath));
            httpRequest.Headers.Add("Destination", dst.AbsoluteUri);

            if (bOverwrite)
                httpRequest.Headers.Add("Overwrite", "T");

            httpRequest.Timeout = 30000;
            httpRequest.ReadWriteTimeout = 30000;

            using var cancellationRegistration = cancellationToken.Register(() => httpRequest.Abort());
            cancellationToken.ThrowIfCancellationRequested();

            using var response = (HttpWebResponse)httpRequest.GetResponse();
        }
        #region IDisposable

        /// <summary>
        /// Only records that Dispose has run; the class holds no resource of its own, since each
        /// call creates and disposes its own client or response.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// A second call finds the flag set and does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
