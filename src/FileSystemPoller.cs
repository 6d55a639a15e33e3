/*
 * Watches one file for a change in length by polling on a long-running task, optionally backed by
 * a FileSystemWatcher. Start records the current length and launches Execute. Each poll compares
 * Length with LastSize, and on a difference ProcessChange stores the new length and raises
 * Changed. After a change the wait drops to MinPollInterval, and while the size holds it grows by
 * PollIntervalIncreaseFactor up to MaxPollInterval. Changed may fire on the polling thread or the
 * watcher's thread, which is why LastSize goes through Interlocked. Dispose stops the watcher and
 * cancels the loop.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LANDETRO.DebuglogViewer
{
    public class FileSystemPoller : IDisposable
    {
        /// <summary>
        /// These statics are copied into each instance when it is constructed, so changing them
        /// affects only pollers created afterwards.
        /// </summary>
        public static TimeSpan DefaultMinPollInterval = TimeSpan.FromMilliseconds(10);

        public static TimeSpan DefaultMaxPollInterval = TimeSpan.FromMilliseconds(800);

        public static double DefaultPollIntervalIncreaseFactor = 1.3;

        public string FilePath
        {
            get { return this.filePath; }
        }
        private readonly string filePath;
        
        public TimeSpan MinPollInterval
        {
            get { return this.minPollInterval; }
            set { this.minPollInterval = value; }
        }
        private TimeSpan minPollInterval = DefaultMinPollInterval;
        
        public TimeSpan MaxPollInterval
        {
            get { return this.maxPollInterval; }
            set { this.maxPollInterval = value; }
        }
        private TimeSpan maxPollInterval = DefaultMaxPollInterval;

        public double PollIntervalIncreaseFactor = DefaultPollIntervalIncreaseFactor;

        public TimeSpan PollInterval
        {
            get { return this.pollInterval; }
            protected set { this.pollInterval = value; }
        }
        /// <summary>
        /// This starts from the static default, not from this instance's MinPollInterval, until the
        /// first change or growth step.
        /// </summary>
        private TimeSpan pollInterval = DefaultMinPollInterval;

        public bool IsStarted
        {
            get { return this.isStarted; }
            protected set { this.isStarted = value; }
        }
        /// <summary>
        /// The field is volatile so a value set under the lock on one thread is seen by other
        /// threads.
        /// </summary>
        private volatile bool isStarted = false;

        /// <summary>
        /// Start takes this lock so its check-then-set of IsStarted cannot pass in two threads at
        /// once.
        /// </summary>
        public object SyncLock
        {
            get { return this.syncLock; }
        }
        private readonly object syncLock = new object();

        protected FileInfo FileInfo
        {
            get { return this.fileInfo; }
        }
        private readonly FileInfo fileInfo;

        protected long LastSize
        {
            get { return Interlocked.Read(ref this.lastSize); }
            set { Interlocked.Exchange(ref this.lastSize, value); }
        }
        private long lastSize;

        protected CancellationTokenSource CancellationTokenSource { get; set; }

        protected FileSystemWatcher FileSystemWatcher
        {
            get { return this.fileSystemWatcher; }
        }
        private readonly FileSystemWatcher fileSystemWatcher;

        public event FileSystemEventHandler Changed;

        protected void OnChanged(FileSystemEventArgs e)
        {
            if (this.Changed != null)
            {
                this.Changed(this, e);
            }
        }

        public FileSystemPoller(string filePath, bool useFileSystemWatcher = false)
        {
            this.filePath = filePath;
            this.fileInfo = new FileInfo(filePath);

            if (useFileSystemWatcher)
            {
                this.fileSystemWatcher = new FileSystemWatcher();
                // The watcher reports only size and last-write changes; its Path and Filter are
                // set in Start.
                this.fileSystemWatcher.NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite;
                this.fileSystemWatcher.Changed += new FileSystemEventHandler(fileSystemWatcher_Changed);
            }
        }

        /// <summary>
        /// Begins to poll the file.
        /// </summary>
        public void Start()
        {
            lock (this.SyncLock)
            {
                // A second Start throws InvalidOperationException.
                this.ThrowIfStarted();

                // Capture the current file info to compare with future polls
                this.FileInfo.Refresh();
                // Start throws if the file does not exist when it reads Length, before the poller
                // counts as started, so Start can be called again.
                this.LastSize = this.FileInfo.Length;

                this.IsStarted = true;
            }

            if (this.FileSystemWatcher != null)
            {
                // Scoping the watcher to the file's folder and exact name limits its events to
                // this one file.
                this.FileSystemWatcher.Path = this.fileInfo.DirectoryName;
                this.FileSystemWatcher.Filter = this.fileInfo.Name;
                this.FileSystemWatcher.EnableRaisingEvents = true;
            }

            // The token only stops the task from starting if it is already cancelled; the loop
            // itself checks IsCancellationRequested. HandleErrors sends any exception escaping
            // Execute to ClientErrorHandler.
            this.CancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = this.CancellationTokenSource.Token;
            Task.Factory
                .StartNew(this.Execute, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .HandleErrors();
        }

        /// <summary>
        /// Cancel only requests a stop; the loop ends after its current sleep, which can be up to
        /// MaxPollInterval long.
        /// </summary>
        public void Dispose()
        {
            if (this.FileSystemWatcher != null)
            {
                this.FileSystemWatcher.EnableRaisingEvents = false;
                this.FileSystemWatcher.Dispose();
            }

            if (this.CancellationTokenSource != null)
            {
                this.CancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Executes a polling loop to detect file changes.
        /// When a file change is detected, the Changed event is raised.
        /// </summary>
        protected void Execute()
        {
            while (!this.CancellationTokenSource.IsCancellationRequested)
            {
                bool fileChanged = false;
                try
                {
                    this.FileInfo.Refresh();

                    // Usually Length is a cheap operation, however if the FileInfo is remote then this could incur a lot of overhead.
                    // SMB protocol is fairly solid so polling is acceptable.
                    fileChanged = this.FileInfo.Length != this.LastSize;
                }
                catch (IOException)
                {
                    // File may be locked. Treat it as unchanged for this poll.
                }

                if (fileChanged)
                {
                    this.ProcessChange(false);
                    this.PollInterval = this.MinPollInterval;
                }
                else
                {
                    // The file is not changing, therefore the PollInterval is increased
                    this.PollInterval = TimeSpan.FromTicks(Math.Min((long)(this.PollInterval.Ticks * this.PollIntervalIncreaseFactor), this.MaxPollInterval.Ticks));
                }
                
                Thread.Sleep(this.PollInterval);
            }
        }

        /// <summary>
        /// The watcher path passes true because its cached FileInfo may be stale; the polling loop
        /// has already refreshed it. Reading Length throws here if the file is gone.
        /// </summary>
        protected void ProcessChange(bool refreshFileInfo)
        {
            if (refreshFileInfo)
            {
                this.FileInfo.Refresh();
            }

            this.LastSize = this.FileInfo.Length;
            this.OnChanged(new FileSystemEventArgs(WatcherChangeTypes.Changed, this.FileInfo.DirectoryName, this.FileInfo.Name));
        }

        protected void ThrowIfStarted()
        {
            if (this.isStarted)
            {
                throw new InvalidOperationException("The filesystem poller has already been started.");
            }
        }

        /// <summary>
        /// This runs on the watcher's thread; an exception from ProcessChange, such as a missing
        /// file, is reported through ClientErrorHandler.
        /// </summary>
        private void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                this.ProcessChange(true);
            });
        }
    }
}
