// Stand-in for the MyDownloader download manager: the calls the client makes, doing real downloads with the
// framework's web requests, one connection a download, over the protocols an extension has registered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace MyDownloader.Core
{
    public enum DownloaderState { NeedToPrepare, Working, Ended, EndedWithError }

    public class Downloader
    {
        private volatile bool cancelled;

        public object callerData;
        public readonly string Url;
        public readonly string LocalFile;
        public DownloaderState State = DownloaderState.NeedToPrepare;
        /// <summary>Percent done; -1 while the size is unknown.</summary>
        public double Progress = -1;
        public Exception LastError;

        public event EventHandler ProgressChanged;
        /// <summary>Raised once when the download stops: State is Ended on success, else EndedWithError.</summary>
        public event EventHandler Ended;

        public Downloader(string url, string localFile, object callerData)
        {
            Url = url;
            LocalFile = localFile;
            this.callerData = callerData;
        }

        public void Start()
        {
            State = DownloaderState.Working;
            new Thread(Run) { IsBackground = true }.Start();
        }

        internal void Cancel()
        {
            cancelled = true;
        }

        private void Run()
        {
            try {
                Uri uri = new Uri(Url);
                if (!Extensions.ProtocolProviderFactory.IsRegistered(uri.Scheme))
                    throw new NotSupportedException("No protocol handler for '" + uri.Scheme + "'");
                using (WebResponse response = WebRequest.Create(uri).GetResponse())
                using (Stream input = response.GetResponseStream())
                using (Stream output = File.Create(LocalFile)) {
                    long size = response.ContentLength, done = 0;
                    byte[] buffer = new byte[64 * 1024];
                    int n;
                    while (!cancelled && (n = input.Read(buffer, 0, buffer.Length)) > 0) {
                        output.Write(buffer, 0, n);
                        done += n;
                        if (size > 0) {
                            Progress = done * 100.0 / size;
                            EventHandler progressChanged = ProgressChanged;
                            if (progressChanged != null)
                                progressChanged(this, EventArgs.Empty);
                        }
                    }
                }
                if (cancelled)
                    throw new OperationCanceledException();
                State = DownloaderState.Ended;
            }
            catch (Exception ex) {
                LastError = ex;
                State = DownloaderState.EndedWithError;
                try { File.Delete(LocalFile); } catch { }
            }
            DownloadManager.Instance.Finished(this);
            EventHandler ended = Ended;
            if (ended != null)
                ended(this, EventArgs.Empty);
        }
    }

    public class DownloadManager
    {
        private static readonly DownloadManager instance = new DownloadManager();
        private readonly List<Downloader> downloads = new List<Downloader>();

        public static DownloadManager Instance
        {
            get { return instance; }
        }

        /// <summary>The downloads not yet ended. Read it under LockDownloadList.</summary>
        public IEnumerable<Downloader> Downloads
        {
            get { return downloads; }
        }

        private class ListLock : IDisposable
        {
            private readonly object list;
            public ListLock(object list) { this.list = list; Monitor.Enter(list); }
            public void Dispose() { Monitor.Exit(list); }
        }

        /// <summary>
        /// Holds the download list until disposed. lockAll is kept for the callers of the full manager, where it also
        /// holds the downloads' own state; here the list is the only state.
        /// </summary>
        public IDisposable LockDownloadList(bool lockAll)
        {
            return new ListLock(downloads);
        }

        /// <summary>
        /// Adds a download of url into localFile, to be started by its Start; segments is how many connections the
        /// full manager would use.
        /// </summary>
        public Downloader Add(string url, string localFile, int segments, object callerData)
        {
            Downloader downloader = new Downloader(url, localFile, callerData);
            lock (downloads) { downloads.Add(downloader); }
            return downloader;
        }

        /// <summary>Stops the download and forgets it.</summary>
        public void RemoveDownload(Downloader downloader)
        {
            downloader.Cancel();
            Finished(downloader);
        }

        internal void Finished(Downloader downloader)
        {
            lock (downloads) { downloads.Remove(downloader); }
        }
    }
}

namespace MyDownloader.Core.Extensions
{
    public interface IExtension
    {
        string Name { get; }
    }

    public interface IInitializable
    {
        void Init();
    }

    public static class ProtocolProviderFactory
    {
        private static readonly HashSet<string> schemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterProtocolHandler(string scheme)
        {
            lock (schemes) { schemes.Add(scheme); }
        }

        public static bool IsRegistered(string scheme)
        {
            lock (schemes) { return schemes.Contains(scheme); }
        }
    }
}

namespace MyDownloader.Core.UI
{
    /// <summary>The core's own extension: the manager itself, which needs no set-up here.</summary>
    public class CoreExtention : Extensions.IExtension
    {
        public string Name
        {
            get { return "Core"; }
        }
    }
}

namespace MyDownloader.Extension.Protocols
{
    public class HttpFtpProtocolExtension : Core.Extensions.IExtension, Core.Extensions.IInitializable
    {
        public string Name
        {
            get { return "HTTP/FTP"; }
        }

        public void Init()
        {
            foreach (string scheme in new string[] { "http", "https", "ftp" })
                Core.Extensions.ProtocolProviderFactory.RegisterProtocolHandler(scheme);
        }
    }
}
