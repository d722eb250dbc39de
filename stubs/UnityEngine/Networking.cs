// Stand-in for Unity's web requests (UnityEngine.Networking): real HTTP through System.Net.Http.
// The transfer runs off the main thread; its outcome (result, error, responseCode) is applied and
// the operation completes inside a frame, as Unity does. ALIGNMENT_URL_REWRITE
// ("prefix=replacement;...") points fixed outside addresses at another server, e.g. this machine.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient _client = new HttpClient();
        private readonly CancellationTokenSource _abort = new CancellationTokenSource();
        private bool _sent;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandler() };

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public float downloadProgress { get; private set; }
        public bool isDone => result != Result.InProgress;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_sent) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            _sent = true;
            var operation = new UnityWebRequestAsyncOperation(this);
            var target = Rewrite(url);
            Task.Run(() => TransferAsync(target, operation));
            return operation;
        }

        public void Abort()
        {
            if (!isDone) _abort.Cancel();
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
        }

        private async Task TransferAsync(string target, UnityWebRequestAsyncOperation operation)
        {
            Result outcome;
            string message = null;
            long code = 0;
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), target);
                using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _abort.Token);
                code = (long)response.StatusCode;
                var length = response.Content.Headers.ContentLength;
                await using var body = await response.Content.ReadAsStreamAsync(_abort.Token);
                if (downloadHandler != null)
                    await downloadHandler.ReceiveAsync(body, length, p => downloadProgress = p, _abort.Token);
                outcome = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (outcome != Result.Success) message = $"HTTP/1.1 {code} {response.ReasonPhrase}";
                else downloadProgress = 1f;
            }
            catch (OperationCanceledException) when (_abort.IsCancellationRequested)
            {
                outcome = Result.ConnectionError;
                message = "Request aborted";
                downloadHandler?.OnAbort();
            }
            catch (Exception e)
            {
                // Unlike Unity, which reports connection failures in its own wording, the error
                // text here is the .NET exception's message, or its inner exception's message when
                // there is one.
                outcome = Result.ConnectionError;
                message = e.InnerException?.Message ?? e.Message;
                downloadHandler?.OnAbort();
            }
            EngineLoop.Post(() =>
            {
                responseCode = code;
                error = message;
                result = outcome;
                operation.Finish();
            });
        }

        /// <summary>
        /// Not part of Unity: the rules are tried in order and the first prefix that begins the
        /// address wins, while a rule with no '=' or with an empty prefix is skipped. For example,
        /// a rule "ab=cd" turns "abx" into "cdx" and leaves "xab" unchanged.
        /// </summary>
        private static string Rewrite(string address)
        {
            var rules = Environment.GetEnvironmentVariable("ALIGNMENT_URL_REWRITE");
            if (string.IsNullOrEmpty(rules)) return address;
            foreach (var rule in rules.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = rule.IndexOf('=');
                if (eq <= 0) continue;
                var prefix = rule.Substring(0, eq);
                if (address.StartsWith(prefix, StringComparison.Ordinal)) return rule.Substring(eq + 1) + address.Substring(prefix.Length);
            }
            return address;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => webRequest = request;

        public UnityWebRequest webRequest { get; }
        public new float progress => webRequest.downloadProgress;

        internal void Finish() => Complete();
    }

    /// <summary>Keeps the body in memory.</summary>
    public class DownloadHandler : IDisposable
    {
        private MemoryStream _buffer;

        public byte[] data => _buffer?.ToArray();
        public string text => _buffer == null ? null : Encoding.UTF8.GetString(_buffer.ToArray());

        internal virtual async Task ReceiveAsync(Stream body, long? length, Action<float> progress, CancellationToken token)
        {
            _buffer = new MemoryStream();
            await Copy(body, _buffer, length, progress, token);
        }

        internal virtual void OnAbort() { }
        public virtual void Dispose() { }

        protected static async Task Copy(Stream from, Stream to, long? length, Action<float> progress, CancellationToken token)
        {
            var chunk = new byte[81920];
            long done = 0;
            int n;
            while ((n = await from.ReadAsync(chunk, 0, chunk.Length, token)) > 0)
            {
                await to.WriteAsync(chunk, 0, n, token);
                done += n;
                if (length > 0) progress((float)done / length.Value);
            }
        }
    }

    /// <summary>Writes the body to a file as it arrives.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string _path;

        public DownloadHandlerFile(string path) => _path = path;

        public bool removeFileOnAbort { get; set; }

        internal override async Task ReceiveAsync(Stream body, long? length, Action<float> progress, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            await using var file = new FileStream(_path, FileMode.Create, FileAccess.Write);
            await Copy(body, file, length, progress, token);
        }

        internal override void OnAbort()
        {
            if (removeFileOnAbort && File.Exists(_path)) File.Delete(_path);
        }
    }
}
