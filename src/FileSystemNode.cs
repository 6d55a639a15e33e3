/*
 * Models one node in a lazily loaded tree of drives, directories and files, and raises change
 * notifications for selection and expansion. LoadRoots makes one directory node per logical drive.
 * Each directory node starts with a single null placeholder child. Expanding a directory node
 * starts LoadChildrenAsync, which lists its subdirectories and matching files on a thread-pool
 * task. The child list is then replaced on the caller's synchronization context, or the node
 * collapses again if listing failed. A new load cancels the token of the previous one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Threading;

namespace LANDETRO.DebuglogViewer
{
    public partial class FileSystemNode : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Never null, because the constructor rejects null.
        /// </summary>
        private readonly FileSystemInfo fileSystemInfo;
        public FileSystemInfo FileSystemInfo
        {
            get
            {
                return this.fileSystemInfo;
            }
        }

        public string FullPath
        {
            get
            {
                return this.FileSystemInfo.FullName;
            }
        }

        public string DisplayName
        {
            get
            {
                return this.FileSystemInfo.Name;
            }
        }

        /// <summary>
        /// Drives count as directories because LoadRoots builds them as DirectoryInfo.
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                return this.FileSystemInfo is DirectoryInfo;
            }
        }

        private readonly FileSystemNode parent;
        public FileSystemNode Parent
        {
            get
            {
                return this.parent;
            }
        }

        /// <summary>
        /// Null for file nodes. For directories it holds one null placeholder until the first load
        /// completes.
        /// </summary>
        private readonly ObservableCollection<FileSystemNode> children;
        public ObservableCollection<FileSystemNode> Children
        {
            get
            {
                return this.children;
            }
        }

        private bool isSelected;
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }
            set
            {
                // Notifies only on an actual change.
                if (this.isSelected != value)
                {
                    this.isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }

        private bool isExpanded;
        public bool IsExpanded
        {
            get
            {
                return this.isExpanded;
            }
            set
            {
                if (this.isExpanded != value)
                {
                    this.isExpanded = value;
                    this.OnPropertyChanged("IsExpanded");

                    // Lazy load the child items, if necessary.
                    if (this.isExpanded && this.IsDirectory)
                    {
                        // Runs on every change from collapsed to expanded, not just the first.
                        // Collapsing and expanding again therefore re-reads the directory.
                        this.LoadChildrenAsync();
                    }
                }
            }
        }

        /// <summary>
        /// A pipe-separated list of patterns passed to GetFiles. File nodes receive null because
        /// they never load children.
        /// </summary>
        public string FileSearchPattern
        {
            get;
            set;
        }

        protected CancellationTokenSource CancellationTokenSource
        {
            get;
            set;
        }

        /// <summary>
        /// The parent is only stored. This node is not added to the parent's Children here.
        /// </summary>
        public FileSystemNode(FileSystemInfo fileSystemInfo, FileSystemNode parent = null, string fileSearchPattern = "*")
        {
            if (fileSystemInfo == null)
            {
                throw new ArgumentNullException("fileSystemInfo");
            }

            this.fileSystemInfo = fileSystemInfo;
            this.parent = parent;
            this.FileSearchPattern = fileSearchPattern;

            if(this.IsDirectory)
            {
                // A single null entry makes the collection non-empty, so a tree view can show the
                // node as expandable. LoadChildrenAsync clears it.
                this.children = new ObservableCollection<FileSystemNode>(new FileSystemNode[] { null });
            }
        }

        public FileSystemNode(string path, bool isDirectory, FileSystemNode parent = null, string fileSearchPattern = "*")
            : this(isDirectory ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path), parent, fileSearchPattern)
        {
        }



        public static ICollection<FileSystemNode> LoadRoots(string fileSearchPattern = "*")
        {
            var roots = from logicalDrive in Directory.GetLogicalDrives()
                        select new FileSystemNode(logicalDrive, true, null, fileSearchPattern);

            // ToList runs the query now, so the nodes are built once rather than on every
            // enumeration.
            return roots.ToList();
        }

        protected ICollection<FileSystemNode> LoadChildren()
        {
            // LoadChildrenAsync calls this only after checking IsDirectory, which keeps the cast
            // valid.
            var currentDirectoryInfo = (DirectoryInfo)this.FileSystemInfo;
            var directories = currentDirectoryInfo.GetDirectories();

            var directoryNodes =
                from childInfo in directories
                select new FileSystemNode(childInfo, parent: this, fileSearchPattern: this.FileSearchPattern);

            // Ex:  "*.ini|*.log|*.txt|orange?.*"
            var fileSearchPatterns = this.FileSearchPattern.Split('|');

            // Each pattern calls GetFiles separately, so the directory is read once per pattern.
            // First keeps the copy from the earliest pattern that matched.
            var fileNodes =
                from searchPattern in fileSearchPatterns
                from childInfo in currentDirectoryInfo.GetFiles(searchPattern)
                group childInfo by childInfo.Name into sameNamedInfos
                orderby sameNamedInfos.Key
                select new FileSystemNode(sameNamedInfos.First(), parent: this, fileSearchPattern: null);

            // Directories are listed first, then files sorted by name across all the patterns,
            // each file once even where several patterns match it.
            var childNodes = directoryNodes.Concat(fileNodes);

            // Materializing the list here makes the directory reads happen on the background task,
            // not later when the UI thread enumerates the result.
            return childNodes.ToList();
        }

        /// <summary>
        /// Both continuations are scheduled with FromCurrentSynchronizationContext, which throws
        /// when the calling thread has no synchronization context. Call this from a thread that has
        /// one, such as the UI thread.
        /// </summary>
        public void LoadChildrenAsync()
        {
            if(!this.IsDirectory)
            {
                throw new InvalidOperationException("Children can only be loaded for directories (or drives). Attempted to load children for a file.");
            }

            // Cancelling the earlier token stops its continuations if they have not yet run. This
            // prevents a stale result from replacing the children of a newer load.
            if (this.CancellationTokenSource != null)
            {
                this.CancellationTokenSource.Cancel();
            }
            this.CancellationTokenSource = new CancellationTokenSource();
            var token = this.CancellationTokenSource.Token;

            // The token only prevents the task from starting if it is already cancelled.
            // LoadChildren itself never checks it.
            var task = Task.Factory.StartNew(delegate
            {
                return this.LoadChildren();
            }, token, TaskCreationOptions.None, TaskScheduler.Default);
            task.HandleErrors();

            // Now update the GUI thread with our results.
            var updateTask = task.ContinueWith(delegate(Task<ICollection<FileSystemNode>> antecedent)
            {
                // Clearing first removes the null placeholder or the children from an earlier
                // load.
                this.Children.Clear();
                
                foreach (var childNode in antecedent.Result)
                {
                    this.Children.Add(childNode);
                }

            }, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
            updateTask.HandleErrors();

            // If loading faulted, gracefully un-expand.
            var unexpandTask = task.ContinueWith(delegate(Task<ICollection<FileSystemNode>> antecedent)
            {
                // Setting IsExpanded to false raises the notification but starts no load, because
                // loads run only on expansion.
                this.IsExpanded = false;

            }, token, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
            unexpandTask.HandleErrors();
        }

        /// <summary>
        /// Returns the full path, for example C:\logs\a.log, whenever the node is turned into text.
        /// </summary>
        public override string ToString()
        {
            return this.FullPath;
        }
    }
}
