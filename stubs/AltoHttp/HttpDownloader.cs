// Stand-in for the AltoHttp library, which NuGet does not serve: only the members that update-ap calls.
// It downloads for real: a background thread GETs the URL into the file and reports progress,
// completion or the error through the SynchronizationContext the downloader was created on.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace AltoHttp
{
    /// <summary>
    /// Start runs Download on a background thread, which copies the response into the file in
    /// 81920-byte chunks and, through Raise, reports ProgressChanged once per chunk, then either
    /// DownloadCompleted or, after any exception, only ErrorOccured. If there was no
    /// SynchronizationContext at construction, handlers run on the download thread itself.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(int progress, long speedInBytes)
        {
            Progress = progress;
            SpeedInBytes = speedInBytes;
        }

        /// <summary>Percent received, 0 when the length is unknown.</summary>
        public int Progress { get; private set; }

        /// <summary>Bytes per second since the download started.</summary>
        public long SpeedInBytes { get; private set; }
    }

    public class HttpDownloader
    {
        private readonly string url;
        private readonly string filePath;
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public HttpDownloader(string url, string filePath)
        {
            this.url = url;
            this.filePath = filePath;
        }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<EventArgs> DownloadCompleted;
        public event EventHandler<ErrorEventArgs> ErrorOccured;

        public long TotalBytesReceived { get; private set; }

        public void Start()
        {
            new Thread(Download) { IsBackground = true }.Start();
        }

        private void Download()
        {
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                using (WebResponse response = WebRequest.Create(url).GetResponse())
                using (Stream body = response.GetResponseStream())
                using (FileStream file = File.Create(filePath))
                {
                    long length = response.ContentLength;
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, read);
                        TotalBytesReceived += read;
                        double seconds = watch.Elapsed.TotalSeconds;
                        Raise(ProgressChanged, new ProgressChangedEventArgs(
                            length > 0 ? (int)(TotalBytesReceived * 100 / length) : 0,
                            seconds > 0 ? (long)(TotalBytesReceived / seconds) : 0));
                    }
                }
            }
            catch (Exception ex)
            {
                Raise(ErrorOccured, new ErrorEventArgs(ex));
                return;
            }
            Raise(DownloadCompleted, EventArgs.Empty);
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler == null)
                return;
            if (context == null)
                handler(this, args);
            else
                context.Post(state => handler(this, args), null);
        }
    }
}
