// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest: not Unity; only the members src/ calls. Get does a real
// GET on a background task (HttpClient for http and https, the disk for file URLs); a coroutine that yields the
// operation from SendWebRequest resumes once it is done.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] Data = new byte[0];

        /// <summary>The body decoded as UTF-8 (a leading byte order mark dropped).</summary>
        public string text
        {
            get
            {
                var d = Data;
                int skip = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(d, skip, d.Length - skip);
            }
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest request;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { this.request = request; }
        public override bool isDone => request.Done;
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's Result enum also has DataProcessingError, which this stub lacks, so no request
        /// here can end in that state.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient Http = new HttpClient();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation operation;
        private volatile bool done;

        public string url { get; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        internal bool Done => done;

        private UnityWebRequest(string url) { this.url = url; }

        /// <summary>A URL without a scheme is taken as http, as Unity does.</summary>
        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri != null && !uri.Contains("://") ? "http://" + uri : uri);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its method cannot be changed");
            operation = new UnityWebRequestAsyncOperation(this);
            Task.Run(Run);
            return operation;
        }

        private async Task Run()
        {
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) Fail(Result.ConnectionError, "Cannot resolve destination host");
                else if (uri.IsFile)
                {
                    if (File.Exists(uri.LocalPath)) { downloadHandler.Data = await File.ReadAllBytesAsync(uri.LocalPath, cancel.Token); result = Result.Success; }
                    else Fail(Result.ConnectionError, "Cannot connect to destination host");
                }
                else if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) Fail(Result.ConnectionError, "Unsupported Protocol");
                else
                {
                    using var response = await Http.GetAsync(uri, cancel.Token);
                    responseCode = (long)response.StatusCode;
                    downloadHandler.Data = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                    if (response.IsSuccessStatusCode) result = Result.Success;
                    else Fail(Result.ProtocolError, $"HTTP/1.1 {responseCode} {response.ReasonPhrase}".TrimEnd());
                }
            }
            catch (OperationCanceledException) { Fail(Result.ConnectionError, cancel.IsCancellationRequested ? "Request aborted" : "Request timeout"); }
            catch (HttpRequestException e)
            {
                bool dns = e.InnerException is SocketException s && (s.SocketErrorCode == SocketError.HostNotFound || s.SocketErrorCode == SocketError.NoData);
                Fail(Result.ConnectionError, dns ? "Cannot resolve destination host" : "Cannot connect to destination host");
            }
            catch (Exception e) { Fail(Result.ConnectionError, e.Message); }
            finally { done = true; }
        }

        private void Fail(Result r, string message) { result = r; error = message; }

        /// <summary>
        /// Dispose here only cancels a download still running; Unity's Dispose also aborts the
        /// request and releases its native resources.
        /// </summary>
        public void Dispose() => cancel.Cancel();
    }
}
