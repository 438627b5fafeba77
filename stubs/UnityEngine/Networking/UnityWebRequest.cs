// Stand-in for Unity's UnityWebRequest: http(s) through HttpClient and file:// from disk, run as a background Task.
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
    public partial class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> responseHeaders;
        private readonly CancellationTokenSource abortSource = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation operation;
        private volatile bool done;
        private bool aborted;

        public string url { get; set; }

        public string method { get; set; } = kHttpVerbGET;

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        // Seconds; 0 means no timeout.
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        // -1 until a response has arrived.
        public long responseCode { get; private set; } = -1;

        public string error { get; private set; }

        public bool isDone
        {
            get { return done; }
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            }

            if (operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
            }

            requestHeaders[name] = value;
        }

        // Starts the transfer on a background task; a coroutine yielding the returned operation
        // resumes once the request is done.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; don't call SendWebRequest twice");
            }

            operation = new UnityWebRequestAsyncOperation(this);
            Task.Run(RunAsync);
            return operation;
        }

        public void Dispose()
        {
            if (!done)
            {
                aborted = true;
                abortSource.Cancel();
            }

            if (disposeDownloadHandlerOnDispose && downloadHandler != null)
            {
                downloadHandler.Dispose();
            }

            if (disposeUploadHandlerOnDispose && uploadHandler != null)
            {
                uploadHandler.Dispose();
            }
        }

        private async Task RunAsync()
        {
            try
            {
                Uri target;

                if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out target))
                {
                    Finish(Result.ConnectionError, -1, "Cannot resolve destination host");
                    return;
                }

                if (target.IsFile)
                {
                    ReadFile(target);
                }
                else
                {
                    await SendHttpAsync(target);
                }
            }
            catch (Exception exception)
            {
                Finish(Result.ConnectionError, responseCode, exception.Message);
            }
        }

        private void ReadFile(Uri target)
        {
            byte[] body;

            try
            {
                body = File.ReadAllBytes(target.LocalPath);
            }
            catch (Exception)
            {
                Finish(Result.ConnectionError, -1, "Cannot connect to destination host");
                return;
            }

            responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Deliver(200, body);
        }

        private async Task SendHttpAsync(Uri target)
        {
            using (CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(abortSource.Token))
            {
                if (timeout > 0)
                {
                    timeoutSource.CancelAfter(TimeSpan.FromSeconds(timeout));
                }

                using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), target))
                {
                    if (uploadHandler != null && uploadHandler.data != null)
                    {
                        ByteArrayContent content = new ByteArrayContent(uploadHandler.data);
                        content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType ?? "application/octet-stream");
                        message.Content = content;
                    }

                    foreach (KeyValuePair<string, string> header in requestHeaders)
                    {
                        if (message.Content != null && header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        {
                            message.Content.Headers.Remove(header.Key);
                            message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                        else
                        {
                            message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }

                    HttpResponseMessage response;

                    try
                    {
                        response = await client.SendAsync(message, timeoutSource.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        FinishCancelled();
                        return;
                    }
                    catch (HttpRequestException exception)
                    {
                        Finish(Result.ConnectionError, -1, DescribeConnectionFailure(exception));
                        return;
                    }

                    using (response)
                    {
                        responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
                        {
                            responseHeaders[header.Key] = string.Join(", ", header.Value);
                        }

                        foreach (KeyValuePair<string, IEnumerable<string>> header in response.Content.Headers)
                        {
                            responseHeaders[header.Key] = string.Join(", ", header.Value);
                        }

                        byte[] body;

                        try
                        {
                            body = await response.Content.ReadAsByteArrayAsync(timeoutSource.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            responseCode = (long)response.StatusCode;
                            FinishCancelled();
                            return;
                        }

                        Deliver((long)response.StatusCode, body, response.ReasonPhrase);
                    }
                }
            }
        }

        // Hands the body to the download handler and sets the result: 4xx/5xx are protocol
        // errors with Unity's "HTTP/1.1 <code> <reason>" text.
        private void Deliver(long code, byte[] body, string reason = null)
        {
            if (downloadHandler != null)
            {
                downloadHandler.ReceiveAll(body);
            }

            if (code >= 400)
            {
                string phrase = string.IsNullOrEmpty(reason) ? ((HttpStatusCode)code).ToString() : reason;
                Finish(Result.ProtocolError, code, "HTTP/1.1 " + code + " " + phrase);
            }
            else
            {
                Finish(Result.Success, code, null);
            }
        }

        private void FinishCancelled()
        {
            if (aborted)
            {
                Finish(Result.ConnectionError, responseCode, "Request aborted");
            }
            else
            {
                Finish(Result.ConnectionError, responseCode, "Request timeout");
            }
        }

        private static string DescribeConnectionFailure(HttpRequestException exception)
        {
            SocketException socket = exception.InnerException as SocketException;

            if (socket != null && (socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.TryAgain || socket.SocketErrorCode == SocketError.NoData))
            {
                return "Cannot resolve destination host";
            }

            return "Cannot connect to destination host";
        }

        // done is set last, so everything else is in place when a coroutine sees it.
        private void Finish(Result outcome, long code, string message)
        {
            if (done)
            {
                return;
            }

            result = outcome;
            responseCode = code;
            error = message;
            done = true;
        }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; private set; }

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        // Done with the request. The first read that sees it done (a waiting coroutine's, on the
        // main thread) marks the operation finished, which calls the completed handlers.
        public override bool isDone
        {
            get
            {
                // Unity raises completed by itself once the request ends; here the handlers run
                // only when something reads isDone, so an operation nobody polls never calls them.
                if (!m_IsDone && webRequest.isDone)
                {
                    SetDone();
                }

                return m_IsDone;
            }
        }
    }
}
