// Stands in for the SharpBITS library and the Windows BITS service, which these machines lack.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace SharpBits.Base
{
    public class BitsJob : IDisposable
    {
        // the service picks a queued job up a moment after it is resumed (PushManager starts to wait
        // for the job's events only once Resume() has returned)
        private const Int32 QueueDelay = 500;

        private readonly List<KeyValuePair<String, String>> _files;
        private readonly Object _lock;
        private NetworkCredential _proxyCredentials;
        private Thread _worker;
        private WebClient _client;

        public Guid JobId { get; private set; }
        public JobState State { get; private set; }
        public BitsError Error { get; private set; }
        public JobPriority Priority { get; set; }
        public NotificationFlags NotificationFlags { get; set; }
        public ProxySettings ProxySettings { get; private set; }

        public event EventHandler<JobNotificationEventArgs> OnJobTransferred;
        public event EventHandler<JobErrorNotificationEventArgs> OnJobError;

        internal BitsJob()
        {
            this._files = new List<KeyValuePair<String, String>>();
            this._lock = new Object();
            this.JobId = Guid.NewGuid();
            this.State = JobState.Suspended;
            this.ProxySettings = new ProxySettings();
        }

        public void AddFile(String remoteName, String localName)
        {
            this._files.Add(new KeyValuePair<String, String>(remoteName, localName));
        }

        /// <summary>
        /// Only user name and password are kept, always as credentials for an Override proxy, and
        /// the target and scheme are ignored, while BITS applies credentials to the target and
        /// scheme given.
        /// </summary>
        public void AddCredentials(BitsCredentials credentials)
        {
            this._proxyCredentials = new NetworkCredential(credentials.UserName, credentials.Password);
        }

        /// <summary>
        /// Only a suspended job starts; a job without files still ends as Transferred, while BITS
        /// refuses to resume a job with no files.
        /// </summary>
        public void Resume()
        {
            lock (this._lock)
            {
                if (this.State != JobState.Suspended)
                {
                    return;
                }
                this.State = JobState.Queued;
                this._worker = new Thread(this.Transfer);
                this._worker.IsBackground = true;
                this._worker.Start();
            }
        }

        public void Complete()
        {
            lock (this._lock)
            {
                foreach (KeyValuePair<String, String> file in this._files)
                {
                    File.Delete(file.Value);
                    File.Move(TemporaryName(file.Value), file.Value);
                }
                this.State = JobState.Acknowledged;
            }
            BitsManager.Forget(this);
        }

        public void Cancel()
        {
            Thread worker;
            lock (this._lock)
            {
                this.State = JobState.Cancelled;
                if (this._client != null)
                {
                    this._client.CancelAsync();
                }
                worker = this._worker;
            }
            if (worker != null && worker != Thread.CurrentThread)
            {
                worker.Join();
            }
            foreach (KeyValuePair<String, String> file in this._files)
            {
                if (File.Exists(TemporaryName(file.Value)))
                {
                    File.Delete(TemporaryName(file.Value));
                }
            }
            BitsManager.Forget(this);
        }

        public void Dispose()
        {
            // the job itself lives on in the service until it is completed or cancelled
        }

        private static String TemporaryName(String localName)
        {
            return localName + ".tmp";
        }

        private void Transfer()
        {
            Thread.Sleep(QueueDelay);
            try
            {
                foreach (KeyValuePair<String, String> file in this._files)
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Proxy = this.CreateProxy();
                        lock (this._lock)
                        {
                            if (this.State == JobState.Cancelled)
                            {
                                return;
                            }
                            this.State = JobState.Transferring;
                            this._client = client;
                        }
                        client.DownloadFileTaskAsync(new Uri(file.Key), TemporaryName(file.Value)).Wait();
                    }
                }
                this.Finish(JobState.Transferred, null);
            }
            catch (Exception exception)
            {
                Exception cause = exception is AggregateException ? exception.InnerException : exception;
                WebException webException = cause as WebException;
                if (webException != null && (webException.Status == WebExceptionStatus.ConnectFailure || webException.Status == WebExceptionStatus.NameResolutionFailure || webException.Status == WebExceptionStatus.ProxyNameResolutionFailure))
                {
                    // A transient error just ends the transfer here, while BITS keeps the job and
                    // retries it by itself.
                    this.Finish(JobState.TransientError, null);
                }
                else
                {
                    this.Finish(JobState.Error, new BitsError(cause.HResult, cause.Message));
                }
            }
        }

        private IWebProxy CreateProxy()
        {
            switch (this.ProxySettings.ProxyUsage)
            {
                case ProxyUsage.Override:
                    WebProxy proxy = new WebProxy(this.ProxySettings.ProxyList);
                    proxy.Credentials = this._proxyCredentials;
                    return proxy;
                case ProxyUsage.AutoDetect:
                    return WebRequest.GetSystemWebProxy();
                default:
                    return null;
            }
        }

        private void Finish(JobState state, BitsError error)
        {
            lock (this._lock)
            {
                this._client = null;
                if (this.State == JobState.Cancelled)
                {
                    return;
                }
                this.State = state;
                this.Error = error;
            }

            if (state == JobState.Transferred && (this.NotificationFlags & NotificationFlags.JobTransferred) != 0 && this.OnJobTransferred != null)
            {
                this.OnJobTransferred(this, new JobNotificationEventArgs());
            }
            else if (state == JobState.Error && (this.NotificationFlags & NotificationFlags.JobErrorOccured) != 0 && this.OnJobError != null)
            {
                this.OnJobError(this, new JobErrorNotificationEventArgs());
            }
        }
    }
}
