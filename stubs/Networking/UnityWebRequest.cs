// Stand-in for Unity's UnityEngine.Networking web requests (UnityWebRequest, its async operation, upload and
// download handlers) (not Unity's code). Requests go out for real through one shared HttpClient; the answer is
// published on the player loop at the start of the frame after it arrives, when the operation becomes done.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler : IDisposable
    {
        internal byte[] m_Data;

        public string contentType { get; set; }

        /// <summary>
        /// Does nothing here, while Unity's upload handlers release their native buffer on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            m_Data = data ?? Array.Empty<byte>();
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;

        public byte[] data => m_Data;

        /// <summary>The body read as UTF-8; null before anything was received.</summary>
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);

        /// <summary>
        /// Does nothing here, while Unity's download handlers release their native buffer on
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        private static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        private readonly List<KeyValuePair<string, string>> m_RequestHeaders = new List<KeyValuePair<string, string>>();
        private Dictionary<string, string> m_ResponseHeaders;
        private CancellationTokenSource m_Cancel;
        private bool m_Sent;
        private volatile bool m_Aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public ulong uploadedBytes { get; private set; }
        public ulong downloadedBytes { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            m_RequestHeaders.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            m_RequestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>The response header's value (several values joined with ", "), or null.</summary>
        public string GetResponseHeader(string name)
        {
            return m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out string value) ? value : null;
        }

        /// <summary>Form-encodes text as UTF-8 (a space becomes '+').</summary>
        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Sent)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            }
            m_Sent = true;
            var operation = new UnityWebRequestAsyncOperation(this);
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0)
            {
                m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception e) when (e is UriFormatException || e is ArgumentException || e is InvalidOperationException || e is FormatException)
            {
                Publish(operation, new Outcome { Result = Result.ConnectionError, Error = "Malformed URL" });
                return operation;
            }
            CancellationToken token = m_Cancel.Token;
            Task.Run(() => Exchange(message, token)).ContinueWith(t => Publish(operation, t.Result), TaskScheduler.Default);
            return operation;
        }

        /// <summary>Aborts the request if it is still running.</summary>
        public void Dispose()
        {
            m_Aborted = true;
            try
            {
                m_Cancel?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private sealed class Outcome
        {
            public Result Result;
            public long Status;
            public string Error;
            public byte[] Body;
            public ulong Uploaded;
            public Dictionary<string, string> Headers;
        }

        private HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), new Uri(url, UriKind.Absolute));
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.m_Data);
                if (!string.IsNullOrEmpty(uploadHandler.contentType))
                {
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
            }
            foreach (KeyValuePair<string, string> header in m_RequestHeaders)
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
            return message;
        }

        // Runs off the main thread; touches nothing of the request but the message it was given.
        private async Task<Outcome> Exchange(HttpRequestMessage message, CancellationToken token)
        {
            var outcome = new Outcome();
            try
            {
                using (message)
                using (HttpResponseMessage response = await s_Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    outcome.Uploaded = (ulong)(message.Content?.Headers.ContentLength ?? 0);
                    outcome.Status = (long)response.StatusCode;
                    outcome.Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers)
                    {
                        outcome.Headers[h.Key] = string.Join(", ", h.Value);
                    }
                    foreach (KeyValuePair<string, IEnumerable<string>> h in response.Content.Headers)
                    {
                        outcome.Headers[h.Key] = string.Join(", ", h.Value);
                    }
                    outcome.Body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    if (outcome.Status >= 400)
                    {
                        outcome.Result = Result.ProtocolError;
                        outcome.Error = "HTTP/1.1 " + outcome.Status + " " + response.ReasonPhrase;
                    }
                    else
                    {
                        outcome.Result = Result.Success;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Fail(outcome, m_Aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e)
            {
                Fail(outcome, HasInner<AuthenticationException>(e) ? "Unable to complete SSL connection" : "Cannot connect to destination host");
            }
            catch (Exception e)
            {
                Fail(outcome, e.Message);
            }
            return outcome;
        }

        private static void Fail(Outcome outcome, string error)
        {
            outcome.Result = Result.ConnectionError;
            outcome.Status = 0;
            outcome.Error = error;
            outcome.Body = null;
            outcome.Headers = null;
        }

        private static bool HasInner<T>(Exception e) where T : Exception
        {
            for (Exception inner = e; inner != null; inner = inner.InnerException)
            {
                if (inner is T)
                {
                    return true;
                }
            }
            return false;
        }

        private void Publish(UnityWebRequestAsyncOperation operation, Outcome outcome)
        {
            EngineHost.Post(() =>
            {
                result = outcome.Result;
                responseCode = outcome.Status;
                error = outcome.Error;
                uploadedBytes = outcome.Uploaded;
                downloadedBytes = (ulong)(outcome.Body?.Length ?? 0);
                m_ResponseHeaders = outcome.Headers;
                if (downloadHandler != null)
                {
                    downloadHandler.m_Data = outcome.Body ?? Array.Empty<byte>();
                }
                operation.Complete();
            });
        }
    }
}
