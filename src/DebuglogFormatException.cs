/*
 * Signals that a file read as a debuglog lacks the expected layout; it carries the file's path
 * both in SourceFilePath and at the end of the message.
 */
using System;

namespace LANDETRO.DebuglogViewer
{
    public class DebuglogFormatException : Exception
    {
        private readonly string sourceFilePath;

        public string SourceFilePath
        {
            get { return this.sourceFilePath; }
        }

        public DebuglogFormatException(string sourceFilePath)
            : this(sourceFilePath, "The debuglog file does not meet the expected format.")
        {
        }

        public DebuglogFormatException(string sourceFilePath, string message)
            : this(sourceFilePath, message, null)
        {
        }

        /// <summary>
        /// The message becomes the given text, a blank line, "Debuglog path:" and then the path on
        /// its own line.
        /// </summary>
        public DebuglogFormatException(string sourceFilePath, string message, Exception innerException)
            : base(
                message + Environment.NewLine + Environment.NewLine +
                "Debuglog path:" + Environment.NewLine + sourceFilePath, innerException)
        {
            this.sourceFilePath = sourceFilePath;
        }
    }
}
