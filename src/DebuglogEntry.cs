/*
 * Holds one parsed log record as read-only values, together with the DebuglogLoader it came from,
 * its position in that loader and its raw text. ConstructPredicate turns a field name and user
 * text into a filter predicate. CompareTo orders entries by index within one loader and by time
 * across different loaders. The string constants name the fields exposed through FilterableFields
 * and SearchableFields; LogLevelField appears in neither list.
 */
using System;

namespace LANDETRO.DebuglogViewer
{
    public class DebuglogEntry : IComparable<DebuglogEntry>
    {
        /// <summary>
        /// These arrays can refer to constants declared below them because const values are fixed
        /// at compile time. Only FilterableFields includes AllFields.
        /// </summary>
        public static readonly string[] FilterableFields = new[] { AllFields, DateTimeField, ProcessIDField, ThreadIDField, EventTypeField, SourceField, DescriptionField };
        public static readonly string[] SearchableFields = new[] { DateTimeField, ProcessIDField, ThreadIDField, EventTypeField, SourceField, DescriptionField };

        public const string AllFields = "All Fields";
        public const string DateTimeField = "Date & Time";
        public const string LogLevelField = "Log Level";
        public const string ProcessIDField = "Process ID";
        public const string ThreadIDField = "Thread ID";
        public const string EventTypeField = "Event Type";
        public const string SourceField = "Source";
        public const string DescriptionField = "Description";

        public DateTime DateTime
        {
            get { return this.dateTime; }
        }
        private readonly DateTime dateTime;

        public int LogLevel
        {
            get { return this.logLevel; }
        }
        private readonly int logLevel;

        public int ProcessID
        {
            get { return this.processID; }
        }
        private readonly int processID;

        public int ThreadID
        {
            get { return this.threadID; }
        }
        private readonly int threadID;

        public string EventType
        {
            get { return this.eventType; }
        }
        private readonly string eventType;

        public string Source
        {
            get { return this.source; }
        }
        private readonly string source;

        public string Description
        {
            get { return this.description; }
        }
        private readonly string description;

        public DebuglogLoader DebuglogLoader
        {
            get { return this.debuglogLoader; }
        }
        private readonly DebuglogLoader debuglogLoader;

        public int EntryIndex
        {
            get { return this.entryIndex; }
        }
        private readonly int entryIndex;

        public string OriginalEntry
        {
            get { return this.originalEntry; }
        }
        private readonly string originalEntry;

        public string DateTimeFormatted
        {
            get { return this.dateTimeFormatted; }
        }
        private readonly string dateTimeFormatted;

        /// <summary>
        /// This never hits a null loader, because the constructor rejects one.
        /// </summary>
        public string SourceFilePath
        {
            get { return this.DebuglogLoader.SourceFilePath; }
        }

        public string SourceFileName
        {
            get { return this.DebuglogLoader.SourceFileName; }
        }

        /// <summary>
        /// Only the loader is checked here. The predicates from ConstructPredicate call methods on
        /// DateTimeFormatted, EventType, Source, Description and OriginalEntry, so those fields are
        /// expected to be non-null.
        /// </summary>
        public DebuglogEntry(DebuglogLoader debuglogLoader, int entryIndex, string originalEntry, DateTime dateTime, string dateTimeFormatted, int logLevel, int processID, int threadID, string eventType, string source, string description)
        {
            if (debuglogLoader == null)
            {
                throw new ArgumentNullException("debuglogLoader");
            }

            this.debuglogLoader = debuglogLoader;
            this.entryIndex = entryIndex;
            this.originalEntry = originalEntry;

            this.dateTime = dateTime;
            this.dateTimeFormatted = dateTimeFormatted;
            this.logLevel = logLevel;
            this.processID = processID;
            this.threadID = threadID;
            this.eventType = eventType;
            this.source = source;
            this.description = description;
        }

        /// <summary>
        /// A null result means "no filter". It is returned for blank text and for any field not
        /// handled below, including LogLevelField, so callers must check for null before applying
        /// the result.
        /// </summary>
        public static Predicate<DebuglogEntry> ConstructPredicate(string field, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            switch (field)
            {
                case DateTimeField:
                    // This is a case-insensitive substring match on the formatted text, e.g.
                    // "10:3" matches any entry whose formatted time contains "10:32".
                    return debuglogEntry => debuglogEntry.DateTimeFormatted.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1;

                case ProcessIDField:
                    int processID;
                    // Non-numeric text gives a predicate that matches nothing, rather than null,
                    // which would show everything.
                    if (!int.TryParse(text, out processID))
                    {
                        return debuglogEntry => false;
                    }
                    return debuglogEntry => debuglogEntry.ProcessID == processID;

                case ThreadIDField:
                    int threadID;
                    if (!int.TryParse(text, out threadID))
                    {
                        return debuglogEntry => false;
                    }
                    return debuglogEntry => debuglogEntry.ThreadID == threadID;

                case EventTypeField:
                    // This is a prefix match, so "err" matches "Error" but "ror" does not.
                    return debuglogEntry => debuglogEntry.EventType.StartsWith(text, StringComparison.OrdinalIgnoreCase);

                case SourceField:
                    return debuglogEntry => debuglogEntry.Source.StartsWith(text, StringComparison.OrdinalIgnoreCase);

                case DescriptionField:
                    return debuglogEntry => debuglogEntry.Description.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1;

                case AllFields:
                    int parsedInteger;
                    // Integer text also matches an entry whose ProcessID or ThreadID equals it
                    // exactly, in addition to the substring test on the raw line; e.g. "42"
                    // matches thread 42.
                    if (int.TryParse(text, out parsedInteger))
                    {
                        return debuglogEntry => debuglogEntry.OriginalEntry.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1 || debuglogEntry.ProcessID == parsedInteger || debuglogEntry.ThreadID == parsedInteger;
                    }
                    
                    return debuglogEntry => debuglogEntry.OriginalEntry.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Entries from the same loader keep file order by EntryIndex; entries from different
        /// loaders are ordered by DateTime, and equal times compare as 0. The other entry must not
        /// be null.
        /// </summary>
        public int CompareTo(DebuglogEntry other)
        {
            if (this.DebuglogLoader.Equals(other.DebuglogLoader))
            {
                return this.EntryIndex.CompareTo(other.EntryIndex);
            }
            else
            {
                return this.DateTime.CompareTo(other.DateTime);
            }
        }
    }
}
