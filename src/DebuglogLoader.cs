using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;

namespace LANDETRO.DebuglogViewer
{
    public class DebuglogLoader : IDisposable
    {
        public static readonly string DebuglogHeader = "Date,Time,Milliseconds,Log Level,Process ID,Thread ID,Event Type,Source,Description";
        /// <summary>
        /// Each entry must end with a line break, so a final line still being written is not
        /// matched until its newline arrives. Description continuation lines are shown by a line
        /// break followed by a semicolon.
        /// </summary>
        public static readonly Regex DebuglogRegex = new Regex(@"
                      (?<date>           \d\d\d\d\-\d\d\-\d\d                )    ,
                      (?<time>           \d\d:\d\d\:\d\d                     )    ,
                      (?<milliseconds>   \d+                                 )    ,
                      (?<logLevel>       \d+                                 )    ,
                "" \# (?<processID>      [A-Fa-f0-9]+                        ) "" ,
                "" \# (?<threadID>       [A-Fa-f0-9]+                        ) "" ,
                ""    (?<eventType>      [^""\r\n]*                          ) "" ,
                ""    (?<source>         [^""\r\n]*                          ) "" ,
                ""    (?<description>  ( [^""\r\n] | \r\n; | \r; | \n; )*    ) ""
                ( \r\n | \r | \n )
            ", RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);

        private readonly string sourceFilePath;
        /// <summary>
        /// The full name of the file we load the debuglog from.
        /// </summary>
        public string SourceFilePath
        {
            get
            {
                return this.sourceFilePath;
            }
        }

        private readonly string sourceFileName;
        /// <summary>
        /// The simple file name of the file we load the debuglog from.  Ex:  "log1.txt" instead of "c:\logs\log1.txt".
        /// </summary>
        public string SourceFileName
        {
            get
            {
                return this.sourceFileName;
            }
        }

        private readonly int openSequenceNumber;
        public int OpenSequenceNumber
        {
            get
            {
                return this.openSequenceNumber;
            }
        }

        private readonly ObservableRangeCollection<DebuglogEntry> debuglogEntries = new ObservableRangeCollection<DebuglogEntry>();
        public ObservableRangeCollection<DebuglogEntry> DebuglogEntries
        {
            get
            {
                return this.debuglogEntries;
            }
        }


        // We'll need to track the size each time we load, to know when the file falls asleep or became empty or wrapped.
        private readonly FileInfo sourceFileInfo;
        protected FileInfo SourceFileInfo
        {
            get
            {
                return this.sourceFileInfo;
            }
        }



        private readonly Dispatcher uiDispatcher;
        /// <summary>
        /// The Dispatcher for the UI thread.  We'll use this to dispatch if we load on another thread, eg. upon FileSystemPoller.Changed.
        /// </summary>
        protected Dispatcher UIDispatcher
        {
            get
            {
                return this.uiDispatcher;
            }
        }



        private readonly FileSystemPoller fileSystemPoller;
        protected internal FileSystemPoller FileSystemPoller
        {
            get
            {
                return this.fileSystemPoller;
            }
        }



        /// <summary>
        /// Byte offset in the file up to which content has been read and parsed.
        /// </summary>
        private long nextPosition = 0;
        protected long NextPosition
        {
            get
            {
                return this.nextPosition;
            }
            set
            {
                this.nextPosition = value;
            }
        }

        private int nextEntryIndex = 0;
        /// <summary>
        /// Index given to the next parsed entry, counting up from zero across all loads.
        /// </summary>
        protected internal int NextEntryIndex    // Internal so I can assert on it in my Unit Test.
        {
            get
            {
                return this.nextEntryIndex;
            }
            protected set
            {
                this.nextEntryIndex = value;
            }
        }




        private readonly object loadLock = new object();
        protected object LoadLock
        {
            get
            {
                return this.loadLock;
            }
        }

        private volatile bool isLoadingEntries = false;
        protected bool IsLoadingEntries
        {
            get
            {
                return this.isLoadingEntries;
            }
            set
            {
                this.isLoadingEntries = value;
            }
        }

        private volatile bool continueLoadingEntries = false;    // If we get a FileChanged event while we're already loading entries due to a previous FileChanged event, set this to true to have us keep loading more entries until we get to the end.
        protected bool ContinueLoadingEntries
        {
            get
            {
                return this.continueLoadingEntries;
            }
            set
            {
                this.continueLoadingEntries = value;
            }
        }

        public DebuglogLoader(string sourceFilePath, int openSequenceNumber) : this(sourceFilePath, openSequenceNumber, Dispatcher.CurrentDispatcher)
        {
        }



        public DebuglogLoader(string sourceFilePath, int openSequenceNumber, Dispatcher uiDispatcher)
        {
            if(sourceFilePath == null)
            {
                throw new ArgumentNullException("sourceFilePath");
            }
            if(uiDispatcher == null)
            {
                throw new ArgumentNullException("uiDispatcher");
            }

            this.sourceFilePath = sourceFilePath;

            this.sourceFileInfo = new FileInfo(sourceFilePath);
            this.sourceFileName = this.sourceFileInfo.Name;

            this.openSequenceNumber = openSequenceNumber;

            this.uiDispatcher = uiDispatcher;

            this.fileSystemPoller = new FileSystemPoller(sourceFilePath, false);

            this.fileSystemPoller.Changed += this.fileSystemPoller_Changed;
        }



        #region PublicMethods

        protected internal List<DebuglogEntry> ParseEntries(string lines, ref int nextEntryIndex)
        {
            List<Exception> unusedParseExceptions;
            int unusedParsedLength;
            return this.ParseEntries(lines, ref nextEntryIndex, out unusedParseExceptions, out unusedParsedLength);
        }

        protected internal List<DebuglogEntry> ParseEntries(string lines, ref int nextEntryIndex, out List<Exception> parseExceptions, out int parsedLength)
        {
            var entries = new List<DebuglogEntry>();
            parseExceptions = new List<Exception>();
            // The length of lines up to the end of the last whole entry, skipped or not.
            parsedLength = 0;

            var matches = DebuglogLoader.DebuglogRegex.Matches(lines);
            foreach (Match match in matches)
            {
                parsedLength = match.Index + match.Length;
                try
                {
                    // Example: "2012-03-04", "05:06:07" and "89" join to "2012-03-04 05:06:07.89",
                    // which fails the exact three-digit "fff" format and is reported as a
                    // FormatException.
                    var dateTimeText = match.Groups["date"].Value + " " + match.Groups["time"].Value + "." + match.Groups["milliseconds"].Value;

                    var entry = new DebuglogEntry(
                        this,
                        nextEntryIndex++,
                        match.Value,
                        DateTime.ParseExact(dateTimeText, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                        dateTimeText,
                        int.Parse(match.Groups["logLevel"].Value),
                        int.Parse(match.Groups["processID"].Value, NumberStyles.HexNumber),
                        int.Parse(match.Groups["threadID"].Value, NumberStyles.HexNumber),
                        match.Groups["eventType"].Value.Trim(),
                        match.Groups["source"].Value,
                        match.Groups["description"].Value.Replace("\n;", "\n").Replace("\r;", "\r")
                    );
                    entries.Add(entry);
                }
                catch(Exception e)
                {
                    // Only value-parse failures skip the entry; any other exception aborts the
                    // whole batch.
                    if (e is FormatException || e is OverflowException)
                    {
                        parseExceptions.Add(new DebuglogFormatException(this.SourceFilePath, "A value within the debuglog line could not be parsed: " + Environment.NewLine + match.Value, e));
                        // Skip this line.
                    }
                    else
                    {
                        // Rethrow.
                        throw;
                    }
                }
            }
            return entries;
        }

        protected FileStream CreateFileStream()
        {
            // Sharing write and delete lets the logging process keep appending to the file, or
            // replace it, while it is being read.
            return new FileStream(this.SourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        }

        protected byte[] LoadFileContent(long startPosition, long endPosition)
        {
            using (var stream = this.CreateFileStream())
            {
                // Essential.
                stream.Seek(startPosition, SeekOrigin.Begin);

                // Can't be larger than Int32.MaxValue since the array can't be that large.
                var length = (int)(endPosition - startPosition);

                // Create and fill the data array.
                var data = new byte[length];

                var bytesRead = 0;
                while (bytesRead < length)
                {
                    var read = stream.Read(data, bytesRead, length - bytesRead);
                    // When the file shrinks mid-read, the rest of the array stays zero-filled; no
                    // entry matches there, so NextPosition stays before it.
                    if (read == 0)
                    {
                        // The file got shorter while reading.
                        break;
                    }
                    bytesRead += read;
                }

                return data;
            }
        }

        protected void HandleFileSizeDecrease(long sourceFileSize)
        {
            // The file got smaller.  Reset and process all over again.
            // Synchronize on our collection, to avoid "Concurrent operations are not supported on this collection" errors.
            lock (this.DebuglogEntries)
            {
                // Only the entries are cleared here; the content is read again on the next pass of
                // the load loop, because NextPosition is now 0.
                this.DebuglogEntries.Clear();
            }
            
            this.NextEntryIndex = 0;
            this.NextPosition = 0L;
        }

        protected void HandleFileSizeIncrease(long sourceFileSize)
        {
            // Use the current values.
            var startPosition = this.NextPosition;
            var nextEntryIndex = this.NextEntryIndex;

            // Read the lines from the file we don't already have.
            // Do this in an independent function that can be more easily unit tested.
            var data = this.LoadFileContent(startPosition, sourceFileSize);

            string lines;
            List<DebuglogEntry> entries;
            List<Exception> unusedParseExceptions;
            int parsedLength;
            using (var outputStream = new MemoryStream(data))
            using (var reader = new StreamReader(outputStream))
            {
                lines = reader.ReadToEnd();
                // A partial last line is not matched by the regex, and NextPosition moves only to
                // the end of the last whole entry, so that line is read again, whole, once its
                // newline arrives.
                entries = this.ParseEntries(lines, ref nextEntryIndex, out unusedParseExceptions, out parsedLength);

                lock (this.DebuglogEntries)
                {
                    this.DebuglogEntries.AddRange(entries);
                }
                
                // Update next state.
                this.NextEntryIndex = nextEntryIndex;
                this.NextPosition = sourceFileSize - reader.CurrentEncoding.GetByteCount(lines.Substring(parsedLength));
            }
        }

        protected void HandleFileSizeChange()
        {
            // Get the current size.
            this.SourceFileInfo.Refresh();
            var sourceFileSize = this.SourceFileInfo.Length;

            // A file that has shrunk is only reset in this call; a file of equal size causes no
            // work.
            if(sourceFileSize < this.NextPosition)
            {
                this.HandleFileSizeDecrease(sourceFileSize);
            }
            if(sourceFileSize > this.NextPosition)
            {
                this.HandleFileSizeIncrease(sourceFileSize);
            }
        }

        protected void LoadEntriesInner()
        {
            var shouldKeepChecking = true;
            while (shouldKeepChecking)
            {
                try
                {
                    // Cleared before reading, so a change signalled during the read makes the loop
                    // run once more.
                    this.continueLoadingEntries = false;

                    // Update the file size every time we try to load, in case something outside us modified the file.
                    this.HandleFileSizeChange();

                    // Ensure this flag is cleared.
                    var lockWasTaken = false;
                    try
                    {
                        System.Threading.Monitor.Enter(this.loadLock, ref lockWasTaken);
                        // Checked under the same lock LoadEntries uses, so a change cannot set the
                        // flag after this check and then find isLoadingEntries still true without
                        // triggering another pass.
                        if (!this.continueLoadingEntries)
                        {
                            this.isLoadingEntries = false;
                            shouldKeepChecking = false;
                        }
                    }
                    finally
                    {
                        if (lockWasTaken)
                        {
                            System.Threading.Monitor.Exit(this.loadLock);
                        }
                    }
                }
                catch (DebuglogFormatException)
                {
                    // Kill it and try again.
                }
                catch (IOException)
                {
                    // If someone else has a lock on the file, encounter this exception and keep trying.
                    // Also, "The process cannot access the file because it is being used by another process." is an IOException.
                }
                catch(Exception)
                {
                    // Ensure this flag is cleared, so we don't have IsLoadingEntries == true forever.
                    this.isLoadingEntries = false;
                    throw;
                }
            }
        }

        protected void LoadEntries(bool dispatchBackground)
        {
            if(dispatchBackground)
            {
                // The load runs on a pool thread; exceptions are routed through HandleErrors
                // instead of being lost.
                Task.Factory.StartNew(() => this.LoadEntries(false), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default).HandleErrors();
                return;
            }



            var lockWasTaken = false;
            try
            {
                Monitor.Enter(this.LoadLock, ref lockWasTaken);
                // Only one loader runs at a time; a concurrent request just asks the running loop
                // to make another pass.
                if (this.isLoadingEntries)
                {
                    this.continueLoadingEntries = true;
                    return;
                }
                else
                {
                    this.isLoadingEntries = true;
                }
            }
            finally
            {
                if (lockWasTaken)
                {
                    Monitor.Exit(this.LoadLock);
                }
            }

            this.LoadEntriesInner();
        }

        public bool CheckHeader()
        {
            string unusedErrorMessage;
            return this.CheckHeader(out unusedErrorMessage);
        }

        public bool CheckHeader(out string errorMessage)
        {
            // Only looking at the top lines, so no need to parse the whole file.
            using (var stream = this.CreateFileStream())
            using (var reader = new StreamReader(stream))
            {
                var line1 = reader.ReadLine();
                var line2 = reader.ReadLine();

                // The file must hold at least a header line and a following line.
                if (line1 == null || line2 == null)
                {
                    errorMessage = "The debuglog file should consist of at least two lines.";
                    return false;
                }

                // The header is compared case-insensitively with the full expected column list.
                if (!line1.Equals(DebuglogLoader.DebuglogHeader, StringComparison.OrdinalIgnoreCase))
                {
                    errorMessage = "The debuglog header should be: " + Environment.NewLine + DebuglogLoader.DebuglogHeader + Environment.NewLine + Environment.NewLine + "Instead, the first line was: " + Environment.NewLine + line1;
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(line2))
                {
                    errorMessage = "The second line of the debuglog file should be blank.";
                    return false;
                }
            }

            errorMessage = null;
            return true;
        }

        #endregion

        public void Start()
        {
            // Polling starts before the first load, so changes made during that load still trigger
            // another pass.
            this.FileSystemPoller.Start();

            this.LoadEntries(true);
        }

        #region IDisposable Members

        public void Dispose()
        {
            // No unmanaged resources.
            this.FileSystemPoller.Dispose();
        }

        #endregion

        
        #region Event Handlers

        private void fileSystemPoller_Changed(object sender, FileSystemEventArgs e)
        {
            ClientErrorHandler.Current.Execute(delegate
            {
                // If the changed event came from the UI thread, load in the background so the UI isn't blocked.
                var onUIThread = (this.UIDispatcher.Thread == Thread.CurrentThread);

                this.LoadEntries(onUIThread);
            });
        }

        #endregion
    }
}
