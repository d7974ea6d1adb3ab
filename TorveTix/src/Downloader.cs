/*
 * Downloads one file over HTTP on a thread-pool task and resumes a partial file. The constructor
 * gets the expected size with a HEAD request and counts the bytes already on disk. Start runs
 * Download in the background, which calls Receive for a ranged GET unless the file already looks
 * complete. Events pass through Raise and Post to the SynchronizationContext that Start captured,
 * so WPF handlers run on the UI thread. Pause cancels the token and waits, and leaves the file for
 * the next Start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace TorveTix
{
    /// <summary>
    /// A snapshot taken when an event is raised, so handlers see values that later progress cannot
    /// change.
    /// </summary>
    public class DownloadEventsArgs : EventArgs
    {
        public long BytesWritten;
        public long ContentLength;
    }

    /// <summary>
    /// Downloads url into outputPath over HTTP, in the background, resuming a partial file with a
    /// Range request. Its events come back on the SynchronizationContext of the thread that called
    /// Start.
    /// </summary>
    public class Downloader
    {
        public GameDefinition _gameInfo;
        /// <summary>
        /// This is 0 when the HEAD request failed or sent no length. Receive later sets it from the
        /// GET response.
        /// </summary>
        public long ContentLength { get; private set; }
        public long BytesWritten { get; private set; }
        public bool IsRunning { get; private set; }

        public event EventHandler<DownloadEventsArgs> DownloadedSizeChanged;
        public event EventHandler<DownloadEventsArgs> DownloadComplete;
        public event EventHandler ErrorOnDownload;

        private readonly string url;
        private readonly string outputPath;
        private readonly int timeout;
        private CancellationTokenSource cancellation;
        private Task downloadTask;
        private SynchronizationContext context;

        /// <summary>
        /// Asks the server for the file's size (HEAD) and reads what a partial file already holds.
        /// timeout is in milliseconds.
        /// </summary>
        public Downloader(string url, string outputPath, GameDefinition game, int timeout)
        {
            this.url = url;
            this.outputPath = outputPath;
            this.timeout = timeout;
            _gameInfo = game;
            // Counting the bytes here lets the progress be shown before Start is called.
            BytesWritten = File.Exists(outputPath) ? new FileInfo(outputPath).Length : 0;

            try
            {
                using HttpClient client = new HttpClient() { Timeout = TimeSpan.FromMilliseconds(timeout) };
                using HttpResponseMessage response = client.Send(new HttpRequestMessage(HttpMethod.Head, url));
                // A failed status leaves ContentLength at 0, which Download treats as an unknown
                // size.
                if (response.IsSuccessStatusCode)
                {
                    ContentLength = response.Content.Headers.ContentLength ?? 0;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Downloader : size of " + url + " : Exception : " + e.Message);
            }
        }

        public void Start()
        {
            // Only one task at a time writes the file.
            if (IsRunning)
            {
                return;
            }

            IsRunning = true;
            // This must be captured on the caller's thread. If it is null, Post runs handlers on
            // the download thread.
            context = SynchronizationContext.Current;
            cancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            downloadTask = Task.Run(() => Download(token));
        }

        /// <summary>
        /// Stops the download and keeps the partial file, so that Start resumes it.
        /// </summary>
        public void Pause()
        {
            cancellation?.Cancel();
            // Download handles its own exceptions, so waiting for it never throws.
            downloadTask?.Wait();
        }

        private async Task Download(CancellationToken token)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)));
                BytesWritten = File.Exists(outputPath) ? new FileInfo(outputPath).Length : 0;

                // Example: with 500 of 1000 bytes on disk this calls Receive, with 1000 it goes
                // straight to DownloadComplete, and with an unknown size (0) it always downloads.
                if (ContentLength <= 0 || BytesWritten < ContentLength)
                {
                    await Receive(token);
                }

                // IsRunning is cleared before the event is posted, so a handler can call Start
                // again.
                IsRunning = false;
                Raise(DownloadComplete);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Reached only when Pause cancels, and no event is raised. A timeout's
                // cancellation comes with the token not cancelled, so it goes to the next catch.
                IsRunning = false;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Downloader : " + url + " : Exception : " + e.Message);
                IsRunning = false;
                // Timeouts, HTTP error statuses and file errors all end here.
                Post(() => ErrorOnDownload?.Invoke(this, EventArgs.Empty));
            }
        }

        private async Task Receive(CancellationToken token)
        {
            using HttpClient client = new HttpClient() { Timeout = TimeSpan.FromMilliseconds(timeout) };
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            if (BytesWritten > 0)
            {
                // Asks for the bytes from BytesWritten to the end: with 500 bytes on disk this is
                // "bytes=500-".
                request.Headers.Range = new RangeHeaderValue(BytesWritten, null);
            }

            using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();

            // A server that ignores the range sends the whole file again.
            bool resumed = response.StatusCode == HttpStatusCode.PartialContent;
            if (!resumed)
            {
                BytesWritten = 0;
            }
            // The Content-Length of a 206 counts only the remaining bytes, so 500 on disk plus 500
            // sent gives 1000.
            ContentLength = BytesWritten + (response.Content.Headers.ContentLength ?? 0);

            using FileStream file = new FileStream(outputPath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write);
            using Stream stream = await response.Content.ReadAsStreamAsync(token);
            byte[] buffer = new byte[81920];
            Stopwatch sinceLastEvent = Stopwatch.StartNew();
            int read;
            while ((read = await stream.ReadAsync(buffer, token)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), token);
                BytesWritten += read;
                // Raises an event at most about every 100 ms, instead of one for each buffer.
                if (sinceLastEvent.ElapsedMilliseconds >= 100)
                {
                    Raise(DownloadedSizeChanged);
                    sinceLastEvent.Restart();
                }
            }
            // The final event makes the bar show the last count.
            Raise(DownloadedSizeChanged);
        }

        private void Raise(EventHandler<DownloadEventsArgs> handler)
        {
            // The values are copied now because the posted handler runs later, when BytesWritten
            // may have moved on.
            DownloadEventsArgs args = new DownloadEventsArgs() { BytesWritten = BytesWritten, ContentLength = ContentLength };
            Post(() => handler?.Invoke(this, args));
        }

        private void Post(Action action)
        {
            if (context != null)
            {
                // Post does not wait, so the download never waits for its handlers.
                context.Post(_ => action(), null);
            }
            else
            {
                action();
            }
        }
    }
}
