/*
 * Keeps one loader per debuglog file path, matched ignoring case, and shows the entries of the
 * loaders selected in a list view as one merged, sorted set. Opening runs on a worker task that
 * builds a loader for each new path and checks its header, asking the user what to do with a file
 * whose header fails. A continuation on the calling synchronization context then starts the
 * accepted loaders, adds them to the collection and selects every requested file. The path
 * dictionary follows the loader collection through its CollectionChanged handler. Each merge
 * cancels the previous merge's token, clears the shown set, builds a new set on a worker that
 * subscribes to each loader's entry changes, and publishes it on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LANDETRO.DebuglogViewer
{
    public partial class DebuglogCoordinator : UserControl
    {
        /// <summary>
        /// Registered as a dependency property, so replacing the merged set through SetValue raises
        /// WPF property change notification.
        /// </summary>
        public static readonly DependencyProperty MergedDebuglogEntriesProperty =
            DependencyProperty.Register(
                "MergedDebuglogEntries",
                typeof(ObservableFilteredSortedSet<DebuglogEntry>),
                typeof(DebuglogCoordinator));

        private readonly ObservableCollection<DebuglogLoader> debuglogLoaders =
            new ObservableCollection<DebuglogLoader>();

        /// <summary>
        /// Follows DebuglogLoaders through debuglogLoaders_CollectionChanged. Dictionary.Add throws
        /// on a duplicate key, so the collection must never hold two loaders for one path.
        /// </summary>
        private readonly Dictionary<string, DebuglogLoader> debuglogLoadersDictionary =
            new Dictionary<string, DebuglogLoader>(StringComparer.OrdinalIgnoreCase);

        public DebuglogCoordinator()
        {
            InitializeComponent();

            // Must be initialized after InitializeComponent.
            this.MergedDebuglogEntries = new ObservableFilteredSortedSet<DebuglogEntry>();

            // Every add, remove and reset of the loader collection is mirrored in the path
            // dictionary.
            this.DebuglogLoaders.CollectionChanged += this.debuglogLoaders_CollectionChanged;
            // Loaders are disposed when the UI dispatcher begins shutting down.
            this.Dispatcher.ShutdownStarted += this.dispatcher_ShutdownStarted;
        }

        public void CreateDebuglogLoader(string fullPath)
        {
            this.CreateDebuglogLoaders(new[] { fullPath });
        }

        /// <summary>
        /// A loader is accepted when its header passes. Otherwise the user decides: Yes keeps it,
        /// No drops only this file, and Cancel cancels the whole opening batch.
        /// </summary>
        protected void CheckHeader(
            DebuglogLoader debuglogLoader,
            ICollection<DebuglogLoader> validDebuglogLoaders,
            CancellationTokenSource cancellationTokenSource)
        {
            string errorMessage;
            if (debuglogLoader.CheckHeader(out errorMessage))
            {
                validDebuglogLoaders.Add(debuglogLoader);

                return;
            }

            var result = MessageBox.Show(
                "The header of the debuglog file does not meet the expected format." + Environment.NewLine +
                "Do you want to open it anyway?" + Environment.NewLine +
                Environment.NewLine +
                errorMessage + Environment.NewLine +
                Environment.NewLine +
                "Debuglog file:" + Environment.NewLine +
                "\"" + debuglogLoader.SourceFilePath + "\"",
                "Confirm Open",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            // No has no case, so that loader is simply never added.
            switch (result)
            {
            case MessageBoxResult.Yes:
                validDebuglogLoaders.Add(debuglogLoader);
                break;
            case MessageBoxResult.Cancel:
                // The worker loop's ThrowIfCancellationRequested then ends the task as cancelled.
                // The OnlyOnRanToCompletion continuation never runs, so no loader from this batch
                // is started or added, not even ones already accepted.
                cancellationTokenSource.Cancel();
                break;
            }
        }

        /// <summary>
        /// Splits the paths into ones already open and new ones, removing duplicates without regard
        /// to case. For example, with b.log open, ["a.log","A.LOG","b.log"] gives newPaths
        /// ["a.log"] and existentDebuglogLoaders [b.log's loader].
        /// </summary>
        public void CreateDebuglogLoaders(ICollection<string> fullPaths)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            var existentDebuglogLoaders = new Collection<DebuglogLoader>();
            var newlyCreatedDebuglogLoaders = new Collection<DebuglogLoader>();
            var newPaths = new Collection<string>();

            foreach (string fullPath in fullPaths)
            {
                DebuglogLoader debuglogLoader;
                if (this.DebuglogLoadersDictionary.TryGetValue(fullPath, out debuglogLoader))
                {
                    existentDebuglogLoaders.Add(debuglogLoader);
                }
                else if (!newPaths.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
                {
                    newPaths.Add(fullPath);
                }
            }

            // The worker increments this local copy once for each loader it constructs, and the
            // continuation stores it back. Starting at 5 with two new paths gives the numbers 5
            // and 6 and stores 7. A file the user rejects still uses up its number.
            int nextOpenSequenceNumber = this.NextOpenSequenceNumber;

            // For DebuglogLoader's reference only.
            var uiDispatcher = this.Dispatcher;

            // Loaders are constructed and their headers checked off the UI thread, in the order of
            // newPaths.
            var processTask = Task.Factory.StartNew(
                () =>
                {
                    foreach (string newPath in newPaths)
                    {
                        var newDebuglogLoader = new DebuglogLoader(newPath, nextOpenSequenceNumber++, uiDispatcher);

                        this.CheckHeader(newDebuglogLoader, newlyCreatedDebuglogLoaders, cancellationTokenSource);

                        cancellationToken.ThrowIfCancellationRequested();
                    }
                },
                cancellationToken);

            // Must handle exception on the same task from which they were thrown originally.
            processTask.HandleErrors();

            // Runs through the synchronization context that was current when this method was
            // called, and only if the worker completed without cancellation.
            var finalizeTask = processTask.ContinueWith(
                antecedent =>
                {
                    // A file that an earlier batch opened meanwhile keeps that batch's loader.
                    foreach (var debuglogLoader in newlyCreatedDebuglogLoaders.Where(loader => this.DebuglogLoadersDictionary.ContainsKey(loader.SourceFilePath)).ToList())
                    {
                        newlyCreatedDebuglogLoaders.Remove(debuglogLoader);
                        existentDebuglogLoaders.Add(this.DebuglogLoadersDictionary[debuglogLoader.SourceFilePath]);
                    }

                    // Every accepted loader is started before any is added. Each add fires
                    // debuglogLoaders_CollectionChanged, which registers the loader's path in the
                    // dictionary.
                    foreach (var debuglogLoader in newlyCreatedDebuglogLoaders)
                    {
                        debuglogLoader.Start();
                    }

                    foreach (var debuglogLoader in newlyCreatedDebuglogLoaders)
                    {
                        this.DebuglogLoaders.Add(debuglogLoader);
                    }

                    this.NextOpenSequenceNumber = nextOpenSequenceNumber;

                    // The selection is replaced by every requested file, both ones already open
                    // and ones just opened, so the merged view shows exactly what was asked for.
                    this.loadersListView.SelectedItems.Clear();
                    foreach (DebuglogLoader debuglogLoader in existentDebuglogLoaders.Concat(newlyCreatedDebuglogLoaders))
                    {
                        this.loadersListView.SelectedItems.Add(debuglogLoader);
                    }
                },
                cancellationToken,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.FromCurrentSynchronizationContext());

            // Only needed in case the continuation task gets cancelled.
            finalizeTask.HandleErrors();
        }

        /// <summary>
        /// Removing the loader also drops its path from the dictionary, so the same file can be
        /// opened again later.
        /// </summary>
        protected void CloseDebuglogLoader(DebuglogLoader debuglogLoader)
        {
            debuglogLoader.Dispose();

            this.DebuglogLoaders.Remove(debuglogLoader);
        }

        public ObservableCollection<DebuglogLoader> DebuglogLoaders
        {
            get { return this.debuglogLoaders; }
        }

        public Dictionary<string, DebuglogLoader> DebuglogLoadersDictionary
        {
            get { return this.debuglogLoadersDictionary; }
        }

        /// <summary>
        /// Starts at 0 and only grows. It is written back after each successful opening batch.
        /// </summary>
        protected int NextOpenSequenceNumber { get; set; }

        /// <summary>
        /// Returns a copy of the selection, so later selection changes do not alter the list a
        /// running merge is iterating.
        /// </summary>
        public IList<DebuglogLoader> SelectedDebuglogLoaders
        {
            get
            {
                var selectedItems = this.loadersListView.SelectedItems;
                var debuglogLoaders =
                    from DebuglogLoader debuglogLoader in selectedItems
                    select debuglogLoader;

                return debuglogLoaders.ToList();
            }
        }

        /// <summary>
        /// Belongs to the current merge and is replaced by each MergeSelected. Cancelling it stops
        /// that merge's build, its pending clear and additions, and makes its handlers detach
        /// themselves.
        /// </summary>
        protected CancellationTokenSource MergeCancellationTokenSource { get; set; }

        public ObservableFilteredSortedSet<DebuglogEntry> MergedDebuglogEntries
        {
            get { return (ObservableFilteredSortedSet<DebuglogEntry>)this.GetValue(MergedDebuglogEntriesProperty); }
            protected set { this.SetValue(MergedDebuglogEntriesProperty, value); }
        }

        /// <summary>
        /// Started with CancellationToken.None so the task is always scheduled; cancellation is
        /// checked on the UI thread instead. Holding the set's lock keeps the clear from
        /// interleaving with an addition in ProcessCollectionChanged.
        /// </summary>
        protected void ClearAsync(
            ObservableFilteredSortedSet<DebuglogEntry> mergedDebuglogEntries,
            CancellationToken cancellationToken)
        {
            var task = Task.Factory.StartNew(
                () =>
                {
                    lock (mergedDebuglogEntries)
                    {
                        this.Dispatcher.Invoke(
                            ClientErrorHandler.Current.Wrap(
                                () =>
                                {
                                    if (!cancellationToken.IsCancellationRequested)
                                    {
                                        mergedDebuglogEntries.Clear();
                                    }
                                }));
                    }
                },
                CancellationToken.None);

            // Must handle exception on the same task from which they were thrown originally.
            task.HandleErrors();
        }

        /// <summary>
        /// Handles one loader's entry change for the merged set. Add copies the new entries in on
        /// the UI thread. Reset carries no item list, so the whole merge is rebuilt through
        /// MergeSelected. Remove, Replace and Move are ignored.
        /// </summary>
        protected void ProcessCollectionChanged(
            NotifyCollectionChangedEventArgs collectionChangedEventArgs,
            ObservableFilteredSortedSet<DebuglogEntry> mergedDebuglogEntries,
            CancellationToken cancellationToken)
        {
            switch (collectionChangedEventArgs.Action)
            {
            case NotifyCollectionChangedAction.Add:
                lock (mergedDebuglogEntries)
                {
                    // Invoke blocks this thread until the UI has added the entries, so the lock is
                    // held for the whole addition.
                    this.Dispatcher.Invoke(
                        ClientErrorHandler.Current.Wrap(
                            () =>
                            {
                                if (!cancellationToken.IsCancellationRequested)
                                {
                                    mergedDebuglogEntries.AddRange(
                                        from DebuglogEntry debuglogEntry in collectionChangedEventArgs.NewItems
                                        select debuglogEntry);
                                }
                            }));
                }
                break;
            case NotifyCollectionChangedAction.Reset:
                // BeginInvoke queues the rebuild without waiting, and the token check skips it if
                // a newer merge has started meanwhile.
                this.Dispatcher.BeginInvoke(
                    ClientErrorHandler.Current.Wrap(
                        () =>
                        {
                            if (!cancellationToken.IsCancellationRequested)
                            {
                                this.MergeSelected();
                            }
                        }));
                break;
            }
        }

        protected void SubscribeCollectionChangedEventHandler(
            DebuglogLoader debuglogLoader,
            ObservableFilteredSortedSet<DebuglogEntry> mergedDebuglogEntries,
            CancellationToken cancellationToken)
        {
            // Declared before it is assigned so the lambda can refer to itself when it
            // unsubscribes.
            NotifyCollectionChangedEventHandler debuglogEntriesCollectionChangedEventHandler = null;
            debuglogEntriesCollectionChangedEventHandler =
                (collectionChangedSender, collectionChangedEventArgs) =>
                    ClientErrorHandler.Current.Execute(
                        () =>
                        {
                            // A handler left from an older merge detaches only on its next event,
                            // not at the moment of cancellation.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                // Anyway debuglogLoader will be eventually garbaged collected.
                                debuglogLoader.DebuglogEntries.CollectionChanged -=
                                    debuglogEntriesCollectionChangedEventHandler;

                                return;
                            }

                            this.ProcessCollectionChanged(
                                collectionChangedEventArgs,
                                mergedDebuglogEntries,
                                cancellationToken);
                        });

            debuglogLoader.DebuglogEntries.CollectionChanged += debuglogEntriesCollectionChangedEventHandler;
        }

        /// <summary>
        /// Runs on a worker thread. Cancellation is checked before each loader, and the exception
        /// ends the task as cancelled, so the half-built set is never published.
        /// </summary>
        protected ObservableFilteredSortedSet<DebuglogEntry> ConstructMerged(
            IList<DebuglogLoader> selectedDebuglogLoaders,
            CancellationToken cancellationToken)
        {
            var mergedDebuglogEntries = new ObservableFilteredSortedSet<DebuglogEntry>();

            foreach (DebuglogLoader debuglogLoader in selectedDebuglogLoaders)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Holding the loader's entry lock while copying and subscribing means no entry can
                // be added between the snapshot and the subscription, so none is missed or counted
                // twice. The merged set's lock, taken inside it as ProcessCollectionChanged does,
                // keeps a loader merged earlier from adding to the set during the copy.
                lock (debuglogLoader.DebuglogEntries)
                lock (mergedDebuglogEntries)
                {
                    mergedDebuglogEntries.AddRange(debuglogLoader.DebuglogEntries, isAlreadySorted: true);

                    this.SubscribeCollectionChangedEventHandler(
                        debuglogLoader, mergedDebuglogEntries, cancellationToken);
                }
            }

            return mergedDebuglogEntries;
        }

        /// <summary>
        /// Cancels the previous merge first, so its pending work and handlers stop touching the set
        /// they targeted. It then clears the shown set; with nothing selected it returns, leaving
        /// the view empty.
        /// </summary>
        protected void MergeSelected()
        {
            if (this.MergeCancellationTokenSource != null)
            {
                this.MergeCancellationTokenSource.Cancel();
            }

            this.MergeCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = this.MergeCancellationTokenSource.Token;

            // Clears the set still published. The new token means the clear is skipped if an even
            // newer merge supersedes this one before the UI runs it.
            this.ClearAsync(this.MergedDebuglogEntries, cancellationToken);

            var selectedDebuglogLoaders = this.SelectedDebuglogLoaders;
            if (!selectedDebuglogLoaders.Any())
            {
                return;
            }

            // The snapshot is taken on the calling thread before the worker starts, because the
            // worker must not read the list view.
            var mergedTask = Task.Factory.StartNew(
                () => this.ConstructMerged(selectedDebuglogLoaders, cancellationToken),
                cancellationToken);

            // Must handle exceptions on the same task from which they were thrown originally.
            mergedTask.HandleErrors();

            var finalizeTask = mergedTask.ContinueWith(
                (antecedent) =>
                {
                    // A new instance replaces the old set instead of refilling it, and the bound
                    // property notifies its listeners.
                    this.MergedDebuglogEntries = antecedent.Result;
                },
                cancellationToken,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.FromCurrentSynchronizationContext());

            // Only needed in case the continuation task gets cancelled.
            finalizeTask.HandleErrors();
        }

        private void loadersListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ClientErrorHandler.Current.Execute(
                () =>
                {
                    this.MergeSelected();
                });
        }

        private void debuglogLoaders_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
            case NotifyCollectionChangedAction.Add:
                foreach (DebuglogLoader addedItem in e.NewItems)
                {
                    this.DebuglogLoadersDictionary.Add(addedItem.SourceFilePath, addedItem);
                }
                break;
            case NotifyCollectionChangedAction.Remove:
                foreach (DebuglogLoader removedItem in e.OldItems)
                {
                    this.DebuglogLoadersDictionary.Remove(removedItem.SourceFilePath);
                }
                break;
            // Reset carries no item lists, so the dictionary is rebuilt from the collection's
            // current contents.
            case NotifyCollectionChangedAction.Reset:
                this.DebuglogLoadersDictionary.Clear();
                foreach (DebuglogLoader item in this.DebuglogLoaders)
                {
                    this.DebuglogLoadersDictionary.Add(item.SourceFilePath, item);
                }
                break;
            }
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            ClientErrorHandler.Current.Execute(
                () =>
                {
                    // The loader whose close button was clicked comes from the button's
                    // DataContext.
                    var button = e.OriginalSource as Button;
                    var debuglogLoader = button.DataContext as DebuglogLoader;

                    this.CloseDebuglogLoader(debuglogLoader);
                });
        }

        private void dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            ClientErrorHandler.Current.Execute(
                () =>
                {
                    // Loaders are disposed but left in the collection, so the path dictionary is
                    // not changed at shutdown.
                    foreach (var debuglogLoader in this.DebuglogLoaders)
                    {
                        debuglogLoader.Dispose();
                    }
                });
        }
    }
}
