// Stand-in for UnityEngine.Networking (UnityWebRequest, DownloadHandler, DownloadHandlerBuffer): real HTTP over HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Lacks the DataProcessingError value that Unity's UnityWebRequest.Result has.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient _http = new HttpClient();

        readonly string _url;
        readonly HttpMethod _method;
        readonly string _body;
        readonly string _contentType;
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        UnityWebRequest(string url, HttpMethod method, string body, string contentType, DownloadHandler handler)
        {
            _url = url;
            _method = method;
            _body = body;
            _contentType = contentType;
            downloadHandler = handler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, HttpMethod.Get, null, null, new DownloadHandlerBuffer());
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, HttpMethod.Post, postData, contentType, new DownloadHandlerBuffer());
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, HttpMethod.Delete, null, null, null);

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        /// <summary>
        /// When a SynchronizationContext is current at the call, completion is posted to it;
        /// otherwise result, responseCode, error and the handler text are written on a thread-pool
        /// thread, where Unity updates them on the main thread.
        /// </summary>
        public AsyncOperation SendWebRequest()
        {
            var op = new AsyncOperation();
            var context = SynchronizationContext.Current;
            Task.Run(async () =>
            {
                Result r;
                long code = 0;
                string text = null, err = null;
                try
                {
                    using var msg = new HttpRequestMessage(_method, _url);
                    foreach (var h in _headers) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    if (_body != null) msg.Content = new StringContent(_body, Encoding.UTF8, _contentType ?? "application/octet-stream");
                    using var response = await _http.SendAsync(msg);
                    code = (long)response.StatusCode;
                    text = await response.Content.ReadAsStringAsync();
                    r = code >= 400 ? Result.ProtocolError : Result.Success;
                    if (code >= 400) err = $"HTTP/1.1 {code} {response.ReasonPhrase}";
                }
                catch (Exception e)
                {
                    r = Result.ConnectionError;
                    err = e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
                }
                void Finish(object _)
                {
                    result = r;
                    responseCode = code;
                    error = err;
                    if (downloadHandler != null) downloadHandler.text = text;
                    op.Complete();
                }
                if (context != null) context.Post(Finish, null);
                else Finish(null);
            });
            return op;
        }

        /// <summary>
        /// Does nothing, unlike Unity, which frees the request's native resources and, by default,
        /// its handlers.
        /// </summary>
        public void Dispose() { }
    }
}
