/*
 * Tests the loader that reads one debuglog file: its header check, its first read, and how it
 * follows later changes to the file. Each test writes a file into the TestLog folder, starts a
 * loader and polls with WaitFor, because the entries arrive in the background.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LANDETRO.DebuglogViewer.Tests
{
    public class DebuglogLoaderTests : TestLog
    {
        /// <summary>
        /// The header is accepted only as the nine column names, in any case, followed by a blank
        /// line. A failing case gives a phrase that must appear in the error message.
        /// </summary>
        [Theory]
        [InlineData(Header, null)]
        [InlineData("date,time,milliseconds,log level,process id,thread id,event type,source,description\r\n\r\n", null)]
        [InlineData("Date,Time,Source\r\n\r\n", "header should be")]
        [InlineData("Date,Time,Milliseconds,Log Level,Process ID,Thread ID,Event Type,Source,Description", "at least two lines")]
        [InlineData("Date,Time,Milliseconds,Log Level,Process ID,Thread ID,Event Type,Source,Description\r\nx\r\n", "second line")]
        public void CheckHeaderAcceptsOnlyTheHeaderAndABlankLine(string content, string expectedMessage)
        {
            var loader = new DebuglogLoader(this.Write("a.log", content), 0);

            string errorMessage;
            // CheckHeader must return true exactly when no message is expected, and the message is
            // matched only as a substring.
            Assert.Equal(expectedMessage == null, loader.CheckHeader(out errorMessage));
            if (expectedMessage != null)
            {
                Assert.Contains(expectedMessage, errorMessage);
            }
        }

        [Fact]
        public void StartReadsTheEntriesAndSkipsALineWhoseValueDoesNotParse()
        {
            // The first entry has hex IDs after '#', an event type padded with spaces, and a
            // description split over two lines. The second line has two-digit milliseconds and
            // must be skipped, while the lines around it are still read.
            var path = this.Write("a.log", Header
                + "2012-03-04,05:06:07,890,1,\"#1A2B\",\"#3C\",\" Error \",\"Db\",\"Connection lost\r\n;retrying\"\r\n"
                + "2012-03-04,05:06:08,89,1,\"#1\",\"#2\",\"Info\",\"Db\",\"short milliseconds\"\r\n"
                + Line("05:06:09,000", "last"));

            using (var loader = Start(path))
            {
                WaitFor(() => loader.DebuglogEntries.Count == 2);

                var first = loader.DebuglogEntries[0];
                Assert.Equal(0x1A2B, first.ProcessID);
                Assert.Equal(0x3C, first.ThreadID);
                Assert.Equal("Error", first.EventType);
                // The line break is kept, but the ';' that starts the continued line is not.
                Assert.Equal("Connection lost\r\nretrying", first.Description);
                Assert.Equal("last", loader.DebuglogEntries[1].Description);
            }
        }

        [Fact]
        public void TailReadsAppendedEntriesALineWrittenInTwoPartsAndAFileWrittenAnew()
        {
            var path = this.Write("a.log", Header + Line("05:06:07,000", "first"));
            using (var loader = Start(path))
            {
                // The counter is written from the poller's thread, so it uses Interlocked here and
                // is read with Volatile.Read below.
                var changes = 0;
                // Raised after the loader's own handler has read the change.
                loader.FileSystemPoller.Changed += (sender, e) => Interlocked.Increment(ref changes);
                WaitFor(() => loader.DebuglogEntries.Count == 1);

                File.AppendAllText(path, Line("05:06:08,000", "appended"));
                WaitFor(() => loader.DebuglogEntries.Count == 2);

                var changesBefore = Volatile.Read(ref changes);
                // This is half a line with no closing quote or line break. Waiting for a Changed
                // event makes the loader see it before the rest arrives, so a count of three
                // proves the two parts became one entry.
                File.AppendAllText(path, "2012-03-04,05:06:08,001,1,\"#1A\",\"#2\",\"Error\",\"Src\",\"sec");
                WaitFor(() => Volatile.Read(ref changes) > changesBefore);
                File.AppendAllText(path, "ond\"\r\n");
                WaitFor(() => loader.DebuglogEntries.Count == 3);
                Assert.Equal("second", loader.DebuglogEntries[2].Description);

                // Writing the file anew, header included, must replace the old entries rather than
                // add to them.
                File.WriteAllText(path, Header + Line("06:00:00,000", "anew"));
                WaitFor(() => loader.DebuglogEntries.Count == 1 && loader.DebuglogEntries[0].Description == "anew");
            }
        }
    }
}
