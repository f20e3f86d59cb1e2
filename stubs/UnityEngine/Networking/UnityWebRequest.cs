// Stand-in for UnityEngine.Networking's UnityWebRequest, its async operation and its download and
// upload handlers (not Unity's code). The request really goes out over HTTP (HttpClient) on a worker
// task; its results land, and the operation completes, on the main thread at the start of a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        static readonly HttpClient s_Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly List<KeyValuePair<string, string>> m_RequestHeaders = new List<KeyValuePair<string, string>>();
        Dictionary<string, string> m_ResponseHeaders;
        DownloadHandler m_DownloadHandler;
        UploadHandler m_UploadHandler;
        string m_Method;
        bool m_Sent, m_NetworkError;

        public UnityWebRequest(string url, string method) : this(url, method, null, null) { }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            m_Method = method;
            m_DownloadHandler = downloadHandler;
            m_UploadHandler = uploadHandler;
        }

        public string url { get; set; }
        /// <summary>Seconds; 0 waits for as long as the server takes.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get { return m_NetworkError; } }
        public bool isHttpError { get { return !m_NetworkError && responseCode >= 400; } }

        public void SetRequestHeader(string name, string value)
        {
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            // This stub queues any name and value as given, including a null or empty name, where
            // Unity throws an ArgumentException.
            m_RequestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        public string GetResponseHeader(string name)
        {
            string value;
            return m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out value) ? value : null;
        }

        public Dictionary<string, string> GetResponseHeaders() { return m_ResponseHeaders; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent");
            m_Sent = true;
            var op = new UnityWebRequestAsyncOperation();
            var message = BuildMessage();
            var cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            Task.Run(async () =>
            {
                Action finish;
                try
                {
                    using (var response = await s_Client.SendAsync(message, cancel.Token))
                    {
                        var body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var h in response.Headers.Concat(response.Content.Headers))
                            headers[h.Key] = string.Join(", ", h.Value);
                        int code = (int)response.StatusCode;
                        string reason = response.ReasonPhrase;
                        finish = () =>
                        {
                            responseCode = code;
                            m_ResponseHeaders = headers;
                            if (code >= 400) error = "HTTP/1.1 " + code + " " + reason;
                            if (m_DownloadHandler != null) m_DownloadHandler.m_Data = body;
                        };
                    }
                }
                catch (Exception e)
                {
                    string text = e is OperationCanceledException ? "Request timeout" : "Cannot connect to destination host (" + e.Message + ")";
                    finish = () => { m_NetworkError = true; error = text; };
                }
                finally
                {
                    cancel.Dispose();
                    message.Dispose();
                }
                FrameLoop.Post(() => { finish(); op.Complete(); });
            });
            return op;
        }

        HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(m_Method), url);
            if (m_UploadHandler != null) message.Content = new ByteArrayContent(m_UploadHandler.m_Data ?? new byte[0]);
            foreach (var h in m_RequestHeaders)
            {
                if (message.Headers.TryAddWithoutValidation(h.Key, h.Value)) continue;
                // a content header (Content-Type...) goes with the body, an empty one if none was given
                if (message.Content == null) message.Content = new ByteArrayContent(new byte[0]);
                message.Content.Headers.Remove(h.Key);
                message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return message;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler
    {
        internal byte[] m_Data;

        public byte[] data { get { return m_Data; } }
        /// <summary>
        /// This stub always decodes as UTF-8, while Unity takes the charset from the response's
        /// Content-Type header and only falls back to UTF-8.
        /// </summary>
        public string text { get { return m_Data == null ? null : Encoding.UTF8.GetString(m_Data); } }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        internal byte[] m_Data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        /// <summary>
        /// The stub keeps the caller's array itself, so later writes to it change the bytes that
        /// BuildMessage sends; Unity copies the data into its own buffer when the handler is made.
        /// </summary>
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }
}
