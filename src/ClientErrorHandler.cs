/*
 * Reports exceptions to the user and records them. Handle starts a background write of the error
 * to a file and to Trace, then shows a warning box with the exception's message and full type
 * name. Execute runs an action and sends anything it throws to Handle, and Wrap defers that same
 * behaviour into a delegate. Log writes one XML file per error under a dated folder below the
 * configured ClientErrorPath, and it swallows its own failures so that logging never raises. One
 * lazily created instance is shared through Current.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

namespace LANDETRO.DebuglogViewer
{
    public class ClientErrorHandler
    {
        public static ClientErrorHandler Current
        {
            get { return singleton.Value; }
        }
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode is thread-safe, so one instance is built even if
        /// Current is first read from several threads at once.
        /// </summary>
        private static readonly Lazy<ClientErrorHandler> singleton = new Lazy<ClientErrorHandler>(() => new ClientErrorHandler());

        private ClientErrorHandler()
        {
        }

        public void Handle(Exception error)
        {
            this.Log(error);

            // Log returns as soon as its task is queued, so this box can appear before the log
            // file exists.
            MessageBox.Show(error.Message, error.GetType().FullName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void Execute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                this.Handle(error);
            }
        }

        /// <summary>
        /// Nothing runs here; each call of the returned delegate runs the action through Execute.
        /// </summary>
        public Action Wrap(Action action)
        {
            return () => this.Execute(action);
        }

        protected void Log(Exception error)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Trailing backslashes are trimmed so the joins below give exactly one
                    // separator, e.g. "C:\Errors\" becomes "C:\Errors" and the file lands in
                    // "C:\Errors\yyyy-MM-dd\name.log".
                    var outputDirectoryPathBase = LANDETRO.DebuglogViewer.Properties.Settings.Default.ClientErrorPath.TrimEnd('\\');
                    const string ntfsDirectoryDelimiter = "\\";
                    var outputDirectoryPath = outputDirectoryPathBase + ntfsDirectoryDelimiter + DateTime.Today.ToString("yyyy-MM-dd");
                    // GetRandomFileName gives an 8.3-style name; dropping the dot leaves 11 random
                    // characters, so separate errors are unlikely to share a file.
                    var outputFilePath = outputDirectoryPath + ntfsDirectoryDelimiter + Path.GetRandomFileName().Replace(".", "") + ".log";
                    // CreateDirectory also succeeds when the folder already exists, so it can run
                    // on every error.
                    Directory.CreateDirectory(outputDirectoryPath);

                    var errorElement = new XElement("Exception",
                        new XElement("DateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                        new XElement("UserName", WindowsIdentity.GetCurrent().Name),
                        new XElement("Type", error.GetType().FullName),
                        new XElement("Message", error.Message),
                        new XElement("ToString", error.ToString()));
                    errorElement.Save(outputFilePath);
                }
                catch
                {
                }

                // This runs even when writing the file failed, because that failure is swallowed
                // by the empty catch above.
                try
                {
					// If we are configured to write to a trace file, write the exception out there..
					Trace.WriteLine(error, "DebuglogViewer");
                }
                catch
                {
                }
            },
            CancellationToken.None,
            TaskCreationOptions.None,
            TaskScheduler.Default);
        }
    }
}
