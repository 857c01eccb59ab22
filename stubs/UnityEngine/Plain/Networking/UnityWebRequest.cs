// Stand-in for the Unity engine: UnityEngine.Networking (UnityWebRequest and its handlers), handing each request on to System.Net.Http.HttpClient.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;

        public byte[] data { get { return payload; } }
        public string contentType { get; set; }

        /// <summary>
        /// Frees nothing here; in Unity, disposing a handler releases its native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            payload = data;
        }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] received;

        public byte[] data { get { return received; } }

        public string text
        {
            get { return received == null ? null : Encoding.UTF8.GetString(received); }
        }

        public bool isDone { get; internal set; }

        /// <summary>Called on the request's worker task once the body has arrived; false when the
        /// body cannot be used (the request then ends with DataProcessingError).</summary>
        internal virtual bool Received(byte[] body, out string error)
        {
            received = body;
            error = null;
            return true;
        }

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private byte[] imageBytes;
        private Texture2D loaded;

        public DownloadHandlerTexture()
        {
        }

        /// <summary>
        /// readable is ignored, so the texture's pixels stay readable; in Unity, passing false
        /// gives a texture whose pixel data cannot be read from script.
        /// </summary>
        public DownloadHandlerTexture(bool readable)
        {
        }

        /// <summary>Made on first use (on the caller's thread) from the received image.</summary>
        public Texture2D texture
        {
            get
            {
                if (loaded == null && imageBytes != null)
                {
                    var t = new Texture2D(2, 2);
                    if (t.LoadImage(imageBytes)) loaded = t;
                }
                return loaded;
            }
        }

        internal override bool Received(byte[] body, out string error)
        {
            received = body;
            imageBytes = body;
            error = null;
            if (body == null || body.Length == 0) return true;
            if (!Texture2D.ImageSize(body, out _, out _))
            {
                error = "Failed to decode the image";
                return false;
            }
            return true;
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            var handler = www?.downloadHandler as DownloadHandlerTexture;
            if (handler == null) throw new InvalidOperationException("The request has no DownloadHandlerTexture");
            return handler.texture;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal volatile bool finished;
        internal readonly ManualResetEventSlim ended = new ManualResetEventSlim(false);

        public UnityWebRequest webRequest { get; internal set; }

        /// <summary>The host runs frames faster than real time; while the request is under way,
        /// each poll waits up to one frame (1/30 s) of real time for it, as a frame would take.</summary>
        public override bool isDone
        {
            get
            {
                if (!finished) ended.Wait(TimeSpan.FromSeconds(1.0 / 30.0));
                return finished;
            }
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerTexture(true) };
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        // One client for every request, as HttpClient is meant to be used; timeouts are per request.
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation operation;
        private volatile int state = (int)Result.InProgress;
        private long status;
        private string failure;
        private long bytesExpected = -1, bytesReceived;

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request is given up; 0 waits without limit.</summary>
        public int timeout { get; set; }

        public UnityWebRequest()
        {
            method = kHttpVerbGET;
        }

        public UnityWebRequest(string url)
        {
            this.url = url;
            method = kHttpVerbGET;
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        }

        /// <summary>Posts the string as a form body (application/x-www-form-urlencoded).</summary>
        public static UnityWebRequest Post(string uri, string postData)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST) { downloadHandler = new DownloadHandlerBuffer() };
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? ""))
            {
                contentType = "application/x-www-form-urlencoded"
            };
            return request;
        }

        /// <summary>Posts the string with the given content type.</summary>
        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var request = Post(uri, postData);
            request.uploadHandler.contentType = contentType;
            return request;
        }

        /// <summary>Posts the fields as a url-encoded form.</summary>
        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            var parts = new List<string>();
            if (formFields != null)
                foreach (var kv in formFields)
                    parts.Add(WWWEscape(kv.Key) + "=" + WWWEscape(kv.Value));
            return Post(uri, string.Join("&", parts));
        }

        public static string EscapeURL(string s)
        {
            return s == null ? null : WWWEscape(s);
        }

        private static string WWWEscape(string s)
        {
            return WebUtility.UrlEncode(s ?? "");
        }

        public Result result
        {
            get { return (Result)state; }
        }

        public bool isDone
        {
            get { return state != (int)Result.InProgress; }
        }

        public long responseCode
        {
            get { return Interlocked.Read(ref status); }
        }

        public string error
        {
            get { return isDone && state != (int)Result.Success ? failure : null; }
        }

        public float downloadProgress
        {
            get
            {
                if (isDone) return 1f;
                long expected = Interlocked.Read(ref bytesExpected);
                return expected > 0 ? Math.Min(1f, (float)Interlocked.Read(ref bytesReceived) / expected) : 0f;
            }
        }

        public ulong downloadedBytes
        {
            get { return (ulong)Interlocked.Read(ref bytesReceived); }
        }

        public void SetRequestHeader(string name, string value)
        {
            // Only an empty name is refused here; Unity also throws for headers it sets itself,
            // such as Content-Length.
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with no name");
            headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public string GetRequestHeader(string name)
        {
            foreach (var h in headers)
                if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)) return h.Value;
            return null;
        }

        /// <summary>Starts the request on a worker task; the returned operation's isDone turns true
        /// when it has ended (and result, responseCode, error and the download handler are set).</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its method cannot be called again");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, 0, e.Message, null);
                return operation;
            }
            Task.Run(() => Run(message));
            return operation;
        }

        private HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? kHttpVerbGET : method), new Uri(url));
            string contentType = uploadHandler?.contentType;
            foreach (var h in headers)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = h.Value;
                else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            if (uploadHandler != null && uploadHandler.payload != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.payload);
                message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "application/octet-stream");
            }
            return message;
        }

        private async Task Run(HttpRequestMessage message)
        {
            using (message)
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
            {
                if (timeout > 0) limit.CancelAfter(TimeSpan.FromSeconds(timeout));
                try
                {
                    using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false))
                    {
                        Interlocked.Exchange(ref status, (long)response.StatusCode);
                        Interlocked.Exchange(ref bytesExpected, response.Content.Headers.ContentLength ?? -1);
                        var body = new System.IO.MemoryStream();
                        using (var stream = await response.Content.ReadAsStreamAsync(limit.Token).ConfigureAwait(false))
                        {
                            var buffer = new byte[81920];
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, limit.Token).ConfigureAwait(false)) > 0)
                            {
                                body.Write(buffer, 0, read);
                                Interlocked.Add(ref bytesReceived, read);
                            }
                        }
                        int code = (int)response.StatusCode;
                        if (code >= 400)
                        {
                            Finish(Result.ProtocolError, code, "HTTP/1.1 " + code + " " + response.ReasonPhrase, body.ToArray());
                            return;
                        }
                        Finish(Result.Success, code, null, body.ToArray());
                    }
                }
                catch (OperationCanceledException)
                {
                    Finish(Result.ConnectionError, 0, cancel.IsCancellationRequested ? "Request aborted" : "Request timeout", null);
                }
                catch (Exception e)
                {
                    Finish(Result.ConnectionError, 0, "Cannot connect to destination host (" + e.Message + ")", null);
                }
            }
        }

        private void Finish(Result outcome, long code, string message, byte[] body)
        {
            Interlocked.Exchange(ref status, code);
            if (downloadHandler != null && body != null)
            {
                if (!downloadHandler.Received(body, out string handlerError) && outcome == Result.Success)
                {
                    outcome = Result.DataProcessingError;
                    message = handlerError;
                }
                downloadHandler.isDone = true;
            }
            failure = message;
            state = (int)outcome;
            operation.finished = true;
            operation.ended.Set();
        }

        public void Abort()
        {
            cancel.Cancel();
        }

        /// <summary>
        /// Only a request still running is cancelled; by default Unity's Dispose also disposes the
        /// upload and download handlers and releases the request itself.
        /// </summary>
        public void Dispose()
        {
            if (!isDone) cancel.Cancel();
        }
    }
}
