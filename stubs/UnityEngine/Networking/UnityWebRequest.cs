// Stand-in for Unity's UnityEngine.Networking web requests (UnityWebRequest, its handlers and async operation) on .NET's HttpClient: the request is really
// sent; the operation is done once the answer (or the failure) is in, as seen from the frame loop.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] engineData;

        public byte[] data { get { return engineData; } }

        /// <summary>
        /// This body is empty here, as is DownloadHandler.Dispose. In Unity, disposing a handler
        /// frees its native memory.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            engineData = data;
        }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] engineData;

        public byte[] data { get { return engineData; } }
        public string text { get { return engineData == null ? null : Encoding.UTF8.GetString(engineData); } }
        public bool isDone { get; internal set; }

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        public const string kHttpVerbGET = "GET";

        static readonly HttpClient client = new HttpClient();
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        Task<HttpResponseMessage> sending;
        Task<byte[]> reading;
        UnityWebRequestAsyncOperation operation;

        public UnityWebRequest()
        {
        }

        public UnityWebRequest(string url) : this(url, kHttpVerbGET)
        {
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        /// <summary>
        /// isDone, result, error, responseCode and the downloaded data change only when Poll runs
        /// through the operation's isDone. In Unity the engine updates them even if nothing asks.
        /// </summary>
        public bool isDone { get { return operation != null && operation.isDone; } }
        public bool isNetworkError { get { return result == Result.ConnectionError; } }
        public bool isHttpError { get { return result == Result.ProtocolError; } }

        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null)
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            operation.enginePoll = Poll;
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler?.engineData != null)
                request.Content = new ByteArrayContent(uploadHandler.engineData);
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    request.Content = request.Content ?? new ByteArrayContent(new byte[0]);
                    request.Content.Headers.Remove(header.Key);
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            try
            {
                sending = timeout > 0
                    ? client.SendAsync(request, new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeout)).Token)
                    : client.SendAsync(request);
            }
            catch (Exception e)
            {
                sending = Task.FromException<HttpResponseMessage>(e);
            }
            return operation;
        }

        // Called from the frame loop through the operation's isDone.
        bool Poll()
        {
            if (reading == null)
            {
                if (!sending.IsCompleted)
                    return false;
                if (sending.IsFaulted || sending.IsCanceled)
                {
                    result = Result.ConnectionError;
                    error = sending.IsCanceled ? "Request timeout" : "Cannot connect to destination host";
                    return true;
                }
                responseCode = (long)sending.Result.StatusCode;
                reading = sending.Result.Content.ReadAsByteArrayAsync();
            }
            if (!reading.IsCompleted)
                return false;
            if (reading.IsFaulted || reading.IsCanceled)
            {
                result = Result.ConnectionError;
                error = "Connection lost";
                return true;
            }
            if (downloadHandler != null)
            {
                downloadHandler.engineData = reading.Result;
                downloadHandler.isDone = true;
            }
            if (sending.Result.IsSuccessStatusCode)
            {
                result = Result.Success;
            }
            else
            {
                result = Result.ProtocolError;
                error = "HTTP/1.1 " + responseCode + " " + sending.Result.ReasonPhrase;
            }
            return true;
        }

        public void Dispose()
        {
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
