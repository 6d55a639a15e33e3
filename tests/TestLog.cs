/*
 * Base for the tests: each instance gets a fresh random folder under the temp path, which Dispose
 * deletes. Its helpers build entry lines, write files, start loaders and poll until a condition
 * holds.
 */
using System;
using System.IO;
using System.Threading;

namespace LANDETRO.DebuglogViewer.Tests
{
    /// <summary>
    /// Writes debuglog files in a folder of its own and waits for what the loaders do in the
    /// background.
    /// </summary>
    public class TestLog : IDisposable
    {
        /// <summary>
        /// This is the header line followed by a blank line, the form that CheckHeader accepts.
        /// </summary>
        public const string Header = "Date,Time,Milliseconds,Log Level,Process ID,Thread ID,Event Type,Source,Description\r\n\r\n";

        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public TestLog()
        {
            Directory.CreateDirectory(this.Folder);
        }

        /// <summary>
        /// One entry line; time is "HH:mm:ss,fff".
        /// </summary>
        public static string Line(string time, string description, string source = "Db", string eventType = "Info")
        {
            // time carries the milliseconds after its comma, so Line("05:06:07,000", "a1") gives
            // 2012-03-04,05:06:07,000,1,"#1A","#2","Info","Db","a1" with CRLF. The log level and
            // the IDs are fixed.
            return "2012-03-04," + time + ",1,\"#1A\",\"#2\",\"" + eventType + "\",\"" + source + "\",\"" + description + "\"\r\n";
        }

        public string Write(string name, string content)
        {
            var path = Path.Combine(this.Folder, name);
            // An existing file is overwritten.
            File.WriteAllText(path, content);
            return path;
        }

        public static DebuglogLoader Start(string path, int openSequenceNumber = 0)
        {
            var loader = new DebuglogLoader(path, openSequenceNumber);
            // Reading goes on in the background after Start, and the caller disposes the loader.
            loader.Start();
            return loader;
        }

        /// <summary>
        /// The condition is checked every 10 ms on the calling thread for up to 30 seconds, then
        /// TimeoutException is thrown.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("The condition was not met in time.");
                }
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            try
            {
                // An IOException leaves the folder behind instead of failing the test, but other
                // exceptions still propagate.
                Directory.Delete(this.Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
