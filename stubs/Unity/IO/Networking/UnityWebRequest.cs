// Stand-in for UnityEngine.Networking.UnityWebRequest: hands the request on to HttpClient (local paths and file:// are read from disk).
// If the setting UNITY_WEBREQUEST_REDIRECT holds a base address (e.g. http://127.0.0.1:8080), every http(s) request to a
// host that is not this machine goes to that base instead, same path and query, with the original host in X-Forwarded-Host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbDELETE = "DELETE";

        public const string RedirectSetting = "UNITY_WEBREQUEST_REDIRECT";

        static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32,
            AutomaticDecompression = DecompressionMethods.All,
            UseCookies = false
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> m_ResponseHeaders;
        string m_Url;
        string m_Method = kHttpVerbGET;
        UnityWebRequestAsyncOperation m_Operation;
        CancellationTokenSource m_Cancel;
        volatile bool m_Done;
        volatile bool m_Aborted;
        bool m_Disposed;
        Result m_Result;
        long m_ResponseCode;
        string m_Error;
        long m_DownloadedBytes;
        long m_ExpectedBytes = -1;
        volatile bool m_UploadDone;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        // ---- request ----
        public string url
        {
            get => m_Url;
            set { CheckNotSent(); m_Url = value; }
        }

        public string method
        {
            get => m_Method;
            set
            {
                CheckNotSent();
                if (string.IsNullOrEmpty(value)) throw new ArgumentException("Cannot set a UnityWebRequest's method to an empty or null string");
                m_Method = value.ToUpperInvariant();
            }
        }

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public int timeout { get; set; }
        public bool useHttpContinue { get; set; } = true;

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null value");
            CheckNotSent();
            m_RequestHeaders[name] = value;
        }

        // ---- response ----
        public bool isDone => m_Done;
        public Result result => m_Done ? m_Result : Result.InProgress;
        public long responseCode => m_ResponseCode;
        public string error => m_Done && m_Result != Result.Success ? m_Error : null;

        public float downloadProgress
        {
            get
            {
                if (m_Done) return 1f;
                if (m_Operation == null) return -1f;
                long expected = Interlocked.Read(ref m_ExpectedBytes);
                return expected > 0 ? Math.Min(1f, (float)Interlocked.Read(ref m_DownloadedBytes) / expected) : 0f;
            }
        }

        // ---- sending ----
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            m_Operation = new UnityWebRequestAsyncOperation(this);
            m_Cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            var token = m_Cancel.Token;
            Task.Run(() => RunAsync(token));
            return m_Operation;
        }

        public void Abort()
        {
            if (m_Operation == null || m_Done) return;
            m_Aborted = true;
            try { m_Cancel?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        void CheckNotSent()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request parameters can no longer be altered");
        }

        async Task RunAsync(CancellationToken token)
        {
            Result outcome;
            string err = null;
            try
            {
                downloadHandler?.Begin();
                Uri target = ResolveTarget(out string localPath);
                if (localPath != null) outcome = ReadLocalFile(localPath, ref err);
                else outcome = await SendHttpAsync(target, token).ConfigureAwait(false);
                if (outcome != Result.ConnectionError && downloadHandler != null)
                {
                    string handlerError = downloadHandler.Complete();
                    if (handlerError != null && outcome == Result.Success) { outcome = Result.DataProcessingError; err = "Data Processing Error, see Download Handler error: " + handlerError; }
                }
                if (outcome == Result.ProtocolError) err = ProtocolErrorText(m_ResponseCode);
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                err = m_Aborted ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                outcome = Result.ConnectionError;
                err = ConnectionErrorText(e);
            }
            catch (UriFormatException)
            {
                outcome = Result.ConnectionError;
                err = "Malformed URL";
            }
            catch (Exception e)
            {
                outcome = Result.ConnectionError;
                err = e.Message;
            }
            m_Result = outcome;
            m_Error = err;
            m_UploadDone = true;
            m_Done = true;
            m_Operation.MarkDone();
            m_Cancel?.Dispose();
        }

        Uri ResolveTarget(out string localPath)
        {
            localPath = null;
            if (string.IsNullOrEmpty(m_Url)) throw new UriFormatException();
            if (Uri.TryCreate(m_Url, UriKind.Absolute, out Uri abs))
            {
                if (abs.IsFile) { localPath = abs.LocalPath; return abs; }
                if (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps) return Redirect(abs);
                throw new UriFormatException();
            }
            // A path without a scheme names a file, as the engine takes it.
            localPath = m_Url;
            return null;
        }

        Uri m_OriginalTarget;

        Uri Redirect(Uri target)
        {
            string setting = Environment.GetEnvironmentVariable(RedirectSetting);
            if (string.IsNullOrWhiteSpace(setting) || target.IsLoopback) return target;
            if (!Uri.TryCreate(setting.Trim(), UriKind.Absolute, out Uri baseUri)) return target;
            m_OriginalTarget = target;
            var builder = new UriBuilder(baseUri)
            {
                Path = baseUri.AbsolutePath.TrimEnd('/') + target.AbsolutePath,
                Query = target.Query.TrimStart('?')
            };
            return builder.Uri;
        }

        Result ReadLocalFile(string path, ref string err)
        {
            if (m_Method != kHttpVerbGET && m_Method != kHttpVerbHEAD)
            {
                err = "Cannot connect to destination host";
                return Result.ConnectionError;
            }
            if (!File.Exists(path))
            {
                m_ResponseCode = 404;
                err = "Cannot connect to destination host";
                return Result.ConnectionError;
            }
            byte[] bytes = File.ReadAllBytes(path);
            m_ResponseCode = 200;
            m_ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Content-Length"] = bytes.Length.ToString() };
            Interlocked.Exchange(ref m_ExpectedBytes, bytes.Length);
            if (m_Method == kHttpVerbGET && downloadHandler != null) downloadHandler.Receive(bytes, bytes.Length);
            Interlocked.Exchange(ref m_DownloadedBytes, bytes.Length);
            return Result.Success;
        }

        async Task<Result> SendHttpAsync(Uri target, CancellationToken token)
        {
            using var message = new HttpRequestMessage(new HttpMethod(m_Method), target);
            byte[] body = uploadHandler?.data;
            string contentType = null;
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                contentType = uploadHandler.contentType;
            }
            if (m_OriginalTarget != null) message.Headers.TryAddWithoutValidation("X-Forwarded-Host", m_OriginalTarget.Authority);
            foreach (var h in m_RequestHeaders)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) { contentType = h.Value; continue; }
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            if (message.Content != null)
            {
                message.Content.Headers.Remove("Content-Type");
                message.Content.Headers.TryAddWithoutValidation("Content-Type", string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
            }
            if (!useHttpContinue) message.Headers.ExpectContinue = false;

            using HttpResponseMessage response = await s_Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            m_UploadDone = true;
            m_ResponseCode = (long)response.StatusCode;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in response.Headers) headers[h.Key] = string.Join(", ", h.Value);
            foreach (var h in response.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
            m_ResponseHeaders = headers;
            long? length = response.Content.Headers.ContentLength;
            if (length.HasValue) Interlocked.Exchange(ref m_ExpectedBytes, length.Value);

            if (m_Method != kHttpVerbHEAD)
            {
                using Stream stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    downloadHandler?.Receive(buffer, read);
                    Interlocked.Add(ref m_DownloadedBytes, read);
                    m_Operation.SetProgress(Math.Max(0f, downloadProgress) * 0.99f);
                }
            }
            return m_ResponseCode >= 400 ? Result.ProtocolError : Result.Success;
        }

        static string ProtocolErrorText(long code)
        {
            if (!Enum.IsDefined(typeof(HttpStatusCode), (int)code)) return "HTTP/1.1 " + code;
            string reason = ((HttpStatusCode)code).ToString();
            var words = new StringBuilder();
            foreach (char c in reason)
            {
                if (char.IsUpper(c) && words.Length > 0) words.Append(' ');
                words.Append(c);
            }
            return "HTTP/1.1 " + code + " " + words;
        }

        static string ConnectionErrorText(HttpRequestException e)
        {
            for (Exception inner = e; inner != null; inner = inner.InnerException)
            {
                if (inner is SocketException se)
                {
                    if (se.SocketErrorCode == SocketError.HostNotFound || se.SocketErrorCode == SocketError.NoData || se.SocketErrorCode == SocketError.TryAgain)
                        return "Cannot resolve destination host";
                    return "Cannot connect to destination host";
                }
                if (inner is System.Security.Authentication.AuthenticationException) return "Unable to complete SSL connection";
            }
            return "Cannot connect to destination host";
        }

        // ---- factories ----
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);

        public static UnityWebRequest Post(string uri, string postData, string contentType)
            => PostRaw(new UnityWebRequest(uri, kHttpVerbPOST), postData, contentType);

        static UnityWebRequest PostRaw(UnityWebRequest request, string postData, string contentType)
        {
            byte[] bytes = string.IsNullOrEmpty(postData) ? null : Encoding.UTF8.GetBytes(postData);
            request.uploadHandler = new UploadHandlerRaw(bytes) { contentType = contentType };
            request.downloadHandler = new DownloadHandlerBuffer();
            return request;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        public UnityWebRequest webRequest { get; internal set; }
    }
}
