/*
 * Tests the folder tree: expanding a node must load its children, folders first and then matching
 * files by name, and LoadRoots must give folder nodes.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LANDETRO.DebuglogViewer.Tests
{
    public class FileSystemNodeTests : TestLog
    {
        [Fact]
        public void ExpandingAFolderListsItsFoldersFirstThenTheMatchingFilesByName()
        {
            Directory.CreateDirectory(Path.Combine(this.Folder, "b"));
            Directory.CreateDirectory(Path.Combine(this.Folder, "a"));
            foreach (var name in new[] { "z.log", "c.txt", "m.log", "skip.dat" })
            {
                this.Write(name, "");
            }
            // The patterns are separated by '|', so skip.dat is left out and five children are
            // expected.
            var node = new FileSystemNode(new DirectoryInfo(this.Folder), null, "*.log|*.txt");

            // LoadChildrenAsync hands its result to the current synchronization context.
            var previousContext = SynchronizationContext.Current;
            // With a plain SynchronizationContext, the posted result runs on the thread pool
            // without a dispatcher. The finally restores the old context.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            try
            {
                node.IsExpanded = true;
                // Children that are still null do not count as loaded.
                WaitFor(() => node.Children.Count == 5 && !node.Children.Contains(null));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previousContext);
            }

            // The folder names are sorted here before comparing, so only the files' order is
            // checked.
            Assert.Equal(new[] { "a", "b" }, node.Children.Take(2).Select(child => child.DisplayName).OrderBy(name => name));
            Assert.All(node.Children.Take(2), child => Assert.True(child.IsDirectory));
            Assert.Equal(new[] { "c.txt", "m.log", "z.log" }, node.Children.Skip(2).Select(child => child.DisplayName));
        }

        [Fact]
        public void LoadRootsGivesDirectoryNodes()
        {
            // This needs the machine to have at least one root.
            var roots = FileSystemNode.LoadRoots("*.log");

            Assert.NotEmpty(roots);
            Assert.All(roots, root => Assert.True(root.IsDirectory));
        }
    }
}
