/*
 * A WPF control that shows merged debug log entries in a DataGrid, with a filter box and a search
 * box that each pair a field selector with editable text. Typed text is debounced by one-shot
 * System.Threading.Timer objects, whose callbacks marshal back onto the Dispatcher. Each filter,
 * search or suggestion run first cancels the previous run's CancellationTokenSource, then does its
 * work in a thread-pool task that locks the entries collection. It applies its result on the UI
 * thread only if no newer run has replaced it. Auto-scroll batches bursts of collection changes
 * into one delayed scroll to the bottom.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LANDETRO.DebuglogViewer
{
    public partial class LogView : UserControl
    {
        /// <summary>
        /// Holds the entries the view works on; the change callback moves the CollectionChanged
        /// subscription from the old value to the new one.
        /// </summary>
        public static readonly DependencyProperty MergedDebuglogEntriesProperty = DependencyProperty.Register(
              "MergedDebuglogEntries"
            , typeof(ObservableFilteredSortedSet<DebuglogEntry>)
            , typeof(LogView)
            , new UIPropertyMetadata(OnMergedDebuglogEntriesChanged)
            );

        /// <summary>
        /// Setting this to true scrolls to the bottom at once; while it is true, each collection
        /// change schedules a delayed scroll.
        /// </summary>
        public static readonly DependencyProperty IsAutoScrollProperty = DependencyProperty.Register(
              "IsAutoScroll"
            , typeof(bool)
            , typeof(LogView)
            , new UIPropertyMetadata(OnIsAutoScrollChanged)
            );

        /// <summary>
        /// Replaced by the background suggestion task for the filter field; set to null while a
        /// rebuild is pending when the caller asks to clear first.
        /// </summary>
        public static readonly DependencyProperty FilterSuggestionsProperty = DependencyProperty.Register(
              "FilterSuggestions"
            , typeof(ICollection<string>)
            , typeof(LogView)
            );

        /// <summary>
        /// Same as FilterSuggestions, but for the search field selector.
        /// </summary>
        public static readonly DependencyProperty SearchSuggestionsProperty = DependencyProperty.Register(
              "SearchSuggestions"
            , typeof(ICollection<string>)
            , typeof(LogView)
            );

        /// <summary>
        /// Cache filled lazily by EntriesDataGridScrollViewer; it stays null until the grid's
        /// template has produced its visual children.
        /// </summary>
        private System.Windows.Controls.ScrollViewer entriesDataGridScrollViewer;

        /// <summary>
        /// Window in which collection changes are gathered into one scroll. Only the first change
        /// of a burst arms the timer, so the scroll happens this long after that first change.
        /// </summary>
        public TimeSpan AutoScrollDelay = TimeSpan.FromMilliseconds(60);
        /// <summary>
        /// Debounce for typed filter text. Each keystroke re-arms the timer, so text typed at 0,
        /// 200 and 400 ms is applied once, at 900 ms.
        /// </summary>
        public TimeSpan FilterTextUpdateDelay = TimeSpan.FromMilliseconds(500);
        public TimeSpan SearchTextUpdateDelay = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// InitializeComponent creates the named controls that every other member uses.
        /// </summary>
        public LogView()
        {
            InitializeComponent();
        }

        public DataGrid EntriesDataGrid
        {
            get { return entriesDataGrid; }
        }

        protected System.Windows.Controls.ScrollViewer EntriesDataGridScrollViewer
        {
            get
            {
                // Assumes the grid's first visual child is a Decorator whose Child is the
                // ScrollViewer. With another template shape this returns null on every call and
                // scrolling is skipped.
                if (entriesDataGridScrollViewer == null && System.Windows.Media.VisualTreeHelper.GetChildrenCount(entriesDataGrid) > 0)
                {
                    System.Windows.Controls.Decorator d = System.Windows.Media.VisualTreeHelper.GetChild(entriesDataGrid, 0) as System.Windows.Controls.Decorator;
                    if (d != null) entriesDataGridScrollViewer = d.Child as System.Windows.Controls.ScrollViewer;
                }
                return entriesDataGridScrollViewer;
            }
        }

        /// <summary>
        /// Created on first use by ScrollToBottom; it fires on a pool thread, so its callback
        /// invokes back onto the Dispatcher.
        /// </summary>
        protected Timer AutoScrollTimer { get; set; }

        /// <summary>
        /// True from arming the auto-scroll timer until the scroll runs, so later changes in the
        /// same burst do not re-arm it.
        /// </summary>
        protected Boolean AutoScrollPending { get; set; }

        /// <summary>
        /// Belongs to the most recent filter run; replacing it on each UpdateFilter call lets older
        /// runs see that they are stale.
        /// </summary>
        protected CancellationTokenSource FilterCancellationTokenSource { get; set; }

        protected Timer FilterTextUpdateTimer { get; set; }

        protected CancellationTokenSource FilterSuggestionsCancellationTokenSource { get; set; }

        /// <summary>
        /// Set when a suggestion is picked from the drop-down; the next TextChanged reads it to
        /// apply the filter without the typing delay, then clears it.
        /// </summary>
        protected Boolean HasFilterSuggestionJustBeenSelected { get; set; }

        /// <summary>
        /// Belongs to the most recent search; besides newer searches, replacing the entries
        /// collection also cancels it.
        /// </summary>
        protected CancellationTokenSource SearchCancellationTokenSource { get; set; }

        protected Timer SearchTextUpdateTimer { get; set; }

        protected CancellationTokenSource SearchSuggestionsCancellationTokenSource { get; set; }

        /// <summary>
        /// Search counterpart of HasFilterSuggestionJustBeenSelected.
        /// </summary>
        protected Boolean HasSearchSuggestionJustBeenSelected { get; set; }

        public ObservableFilteredSortedSet<DebuglogEntry> MergedDebuglogEntries
        {
            get { return (ObservableFilteredSortedSet<DebuglogEntry>)GetValue(MergedDebuglogEntriesProperty); }
            set { SetValue(MergedDebuglogEntriesProperty, value); }
        }

        protected static void OnMergedDebuglogEntriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LogView logView = (LogView)d;
            // Detaching from the old collection keeps its later changes from scrolling this view.
            if (e.OldValue is INotifyCollectionChanged)
                (e.OldValue as INotifyCollectionChanged).CollectionChanged -= logView.mergedDebuglogEntries_CollectionChanged;
            if (e.NewValue is INotifyCollectionChanged)
                (e.NewValue as INotifyCollectionChanged).CollectionChanged += logView.mergedDebuglogEntries_CollectionChanged;
            ObservableFilteredSortedSet<DebuglogEntry> mergedDebuglogEntries = e.NewValue as ObservableFilteredSortedSet<DebuglogEntry>;
            if (mergedDebuglogEntries != null)
                logView.UpdateFilter();   // We want to update entriesDataGrid BEFORE we scroll down!
            // A search still running against the previous collection could otherwise select an
            // entry that is no longer shown.
            if (logView.SearchCancellationTokenSource != null)
                logView.SearchCancellationTokenSource.Cancel();
            if (logView.IsAutoScroll)
                logView.ScrollToBottom();  // We want to scroll down BEFORE we update search results!
        }

        /// <summary>
        /// Passing false batches a burst of changes into one delayed scroll instead of scrolling on
        /// every change.
        /// </summary>
        void mergedDebuglogEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsAutoScroll)
                ScrollToBottom(false);  // We want to check this AFTER we updated entriesDataGrid!
        }

        public Boolean IsAutoScroll
        {
            get { return (Boolean)GetValue(IsAutoScrollProperty); }
            set { SetValue(IsAutoScrollProperty, value); }
        }

        protected static void OnIsAutoScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LogView logView = (LogView)d;
            Boolean isAutoScroll = (Boolean)e.NewValue;
            // Turning auto-scroll off leaves the scroll position where it is.
            if (isAutoScroll)
                logView.ScrollToBottom();
        }

        public ICollection<String> FilterSuggestions
        {
            get { return (ICollection<String>)GetValue(FilterSuggestionsProperty); }
            set { SetValue(FilterSuggestionsProperty, value); }
        }

        public ICollection<String> SearchSuggestions
        {
            get { return (ICollection<String>)GetValue(SearchSuggestionsProperty); }
            set { SetValue(SearchSuggestionsProperty, value); }
        }

        /// <summary>
        /// Either scrolls now and disarms any pending delayed scroll, or arms the delay once. The
        /// timer's callback calls back with immediate true, which resets AutoScrollPending.
        /// Example: changes at 0, 10 and 30 ms give one scroll at 60 ms.
        /// </summary>
        public void ScrollToBottom(Boolean immediate = true)
        {
            // Make sure we have a timer to work with:
            if (AutoScrollTimer == null)
                AutoScrollTimer = new Timer(
                      (state) => Dispatcher.Invoke(ClientErrorHandler.Current.Wrap(() => ScrollToBottom(true)))
                    , null
                    , Timeout.Infinite
                    , Timeout.Infinite
                    );

            if (immediate)
            {
                // Before the grid has its visual children, EntriesDataGridScrollViewer returns null
                // and there is nothing to scroll yet; the timer is still stopped and the flag
                // cleared, so the next burst arms it again.
                if (EntriesDataGridScrollViewer != null)
                    EntriesDataGridScrollViewer.ScrollToBottom();
                // Stopping the timer keeps a previously armed delayed scroll from firing again
                // after this one.
                AutoScrollTimer.Change(Timeout.Infinite, Timeout.Infinite);  // Stop timer
                AutoScrollPending = false;
            }
            else
            {
                if (!AutoScrollPending)
                {
                    AutoScrollPending = true;
                    AutoScrollTimer.Change(  // Start timer
                          (Int64)AutoScrollDelay.TotalMilliseconds
                        , Timeout.Infinite
                        );
                }
                else
                {
                    // Someone else has started the timer. We don't do anything here.
                }
            }
        }

        /// <summary>
        /// Even the delayed path cancels any in-flight filter run straight away. The token it
        /// creates is not used, because the timer later calls UpdateFilter() again, which makes a
        /// fresh one.
        /// </summary>
        protected void UpdateFilter(Boolean immediate = true)
        {
            // Cancel any ongoing filter (the call to CancellationTokenSource.Cancel() below will do that by sending a signal to abort):
            if (FilterCancellationTokenSource != null)
                FilterCancellationTokenSource.Cancel();

            // Create a new CancellationTokenSource for the new task and store the corresponding CancellationToken for later use:
            FilterCancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = FilterCancellationTokenSource.Token;

            // Make sure we have a timer to work with:
            if (FilterTextUpdateTimer == null)
                FilterTextUpdateTimer = new Timer(
                      (state) => Dispatcher.Invoke(ClientErrorHandler.Current.Wrap(() => UpdateFilter()))
                    , null
                    , Timeout.Infinite
                    , Timeout.Infinite
                    );

            if (immediate)
            {
                // The timer is stopped after an immediate run, so an update armed by earlier
                // typing does not apply the same text a second time.
                UpdateFilterImmediately(cancellationToken);
                FilterTextUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);  // Stop timer
            }
            else
            {
                // Change resets the due time, which pushes the update past each new keystroke.
                FilterTextUpdateTimer.Change(  // Start timer
                      (Int64)FilterTextUpdateDelay.TotalMilliseconds
                    , Timeout.Infinite
                    );
            }
        }

        protected void UpdateFilterImmediately(CancellationToken cancellationToken)
        {
            // Both controls are read here on the UI thread, because the worker task cannot touch
            // WPF controls.
            String filterField = filterFieldComboBox.SelectedItem as String;
            String filterText = filterTextComboBox.Text;  // Does not support trimming.

            ObservableFilteredSortedSet<DebuglogEntry> mergedDebuglogEntries = MergedDebuglogEntries;
            // Passing the token lets the task be dropped if a newer filter cancels it before it
            // starts.
            Task task = Task.Factory.StartNew(
                  () =>
                  {
                      // The lock is taken on the collection instance captured at call time; the
                      // search and suggestion tasks lock that same object.
                      lock (mergedDebuglogEntries)
                      {
                          Predicate<DebuglogEntry> filter = DebuglogEntry.ConstructPredicate(filterField, filterText);
                          Dispatcher.Invoke(ClientErrorHandler.Current.Wrap(() =>
                          {
                              // A newer UpdateFilter call cancels this token, so only the latest
                              // predicate is assigned.
                              if (!cancellationToken.IsCancellationRequested)
                                  MergedDebuglogEntries.Filter = filter;
                          }));
                      }
                  }
                , cancellationToken
                , TaskCreationOptions.None
                , TaskScheduler.Default
                );
            task.HandleErrors();
        }

        /// <summary>
        /// This follows the same cancel-then-restart pattern as UpdateFilter. Only typing arms the
        /// timer, so its delayed search runs inclusive and forward, whatever the first call asked.
        /// </summary>
        protected void PerformSearch(Boolean inclusive, Boolean forward, Boolean immediate = true)
        {
            // Cancel any ongoing search (the call to CancellationTokenSource.Cancel() below will do that by sending a signal to abort):
            if (SearchCancellationTokenSource != null)
                SearchCancellationTokenSource.Cancel();

            // Create a new CancellationTokenSource for the new task and store the corresponding CancellationToken for later use:
            SearchCancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = SearchCancellationTokenSource.Token;

            // Make sure we have a timer to work with:
            if (SearchTextUpdateTimer == null)
                SearchTextUpdateTimer = new Timer(
                      (state) => Dispatcher.Invoke(ClientErrorHandler.Current.Wrap(() => PerformSearch(true, true)))
                    , null
                    , Timeout.Infinite
                    , Timeout.Infinite
                    );

            // An immediate search also stops the timer, so a search armed by typing does not run a
            // second time afterwards.
            if (immediate)
            {
                PerformSearchImmediately(cancellationToken, inclusive, forward);
                SearchTextUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);  // Stop timer
            }
            else
            {
                // Re-armed on each keystroke; when it fires, the search runs with inclusive and
                // forward set to true.
                SearchTextUpdateTimer.Change(  // Start timer
                      (Int64)SearchTextUpdateDelay.TotalMilliseconds
                    , Timeout.Infinite
                    );
            }
        }

        /// <summary>
        /// Reads the search inputs on the UI thread, finds the first match on a worker in the order
        /// built by ConstructSearchSequence, then selects it and scrolls to it.
        /// </summary>
        protected void PerformSearchImmediately(CancellationToken cancellationToken, Boolean inclusive, Boolean forward)
        {
            String searchField = searchFieldComboBox.SelectedItem as String;
            String searchText = searchTextComboBox.Text;  // Does not support trimming.

            // For blank text or an unusable field, the method returns without touching the
            // selection. The previous search was already cancelled by PerformSearch, so its result
            // is discarded too.
            if (String.IsNullOrWhiteSpace(searchText))
                return;

            Predicate<DebuglogEntry> searchPredicate = DebuglogEntry.ConstructPredicate(searchField, searchText);
            if (searchPredicate == null)
                return;

            ObservableFilteredSortedSet<DebuglogEntry> mergedDebuglogEntries = MergedDebuglogEntries;
            Task task = Task.Factory.StartNew(
                  () =>
                  {
                      lock (mergedDebuglogEntries)
                      {
                          // The sequence is lazy; it is enumerated by FirstOrDefault while the
                          // lock is still held.
                          var searchSequence = ConstructSearchSequence(mergedDebuglogEntries, inclusive, forward);
                          DebuglogEntry match = searchSequence.FirstOrDefault((entry) => searchPredicate(entry));
                          Dispatcher.Invoke(ClientErrorHandler.Current.Wrap(() =>
                          {
                              if (!cancellationToken.IsCancellationRequested)
                              {
                                  // The selection is assigned even when nothing matched, so a
                                  // failed search clears the current selection.
                                  EntriesDataGrid.SelectedItem = match;
                                  if (match != null)
                                      EntriesDataGrid.ScrollIntoView(match);
                              }
                          }));
                      }
                  }
                , cancellationToken
                , TaskCreationOptions.None
                , TaskScheduler.Default
                );
            task.HandleErrors();
        }

        /// <summary>
        /// Builds a wrap-around order starting from the grid's selected index. Example with
        /// A,B,C,D,E and C selected (index 2): forward inclusive gives C,D,E,A,B; forward exclusive
        /// gives D,E,A,B,C; backward inclusive gives C,B,A,E,D; backward exclusive gives B,A,E,D,C.
        /// </summary>
        protected IEnumerable<DebuglogEntry> ConstructSearchSequence(IEnumerable<DebuglogEntry> mergedDebuglogEntries, Boolean inclusive, Boolean forward)
        {
            Int32 selectedIndex = -1;
            // SelectedIndex belongs to the UI thread, so it is read through the Dispatcher from
            // this worker thread.
            Dispatcher.Invoke(ClientErrorHandler.Current.Wrap(() =>
            {
                Thread.VolatileWrite(ref selectedIndex, EntriesDataGrid.SelectedIndex);
            }));
            // With no selection the index is -1, so both head sequences are empty and both tails
            // hold every entry. The search then covers all entries, in reverse when going
            // backward.
            IEnumerable<DebuglogEntry> head = mergedDebuglogEntries.Take(selectedIndex);  // From 0 to selectedIndex-1
            IEnumerable<DebuglogEntry> excludedHead = mergedDebuglogEntries.Take(selectedIndex + 1);  // From 0 to selectedIndex+1-1
            IEnumerable<DebuglogEntry> tail = mergedDebuglogEntries.Skip(selectedIndex);  // From selectedIndex to list.Count
            IEnumerable<DebuglogEntry> excludedTail = mergedDebuglogEntries.Skip(selectedIndex + 1);  // From selectedIndex+1 to list.Count
            IEnumerable<DebuglogEntry> searchSequence = forward
                ? inclusive ? tail.Concat(head) : excludedTail.Concat(excludedHead)
                : inclusive ? excludedTail.Concat(excludedHead).Reverse() : tail.Concat(head).Reverse()
                ;
            return searchSequence;
        }

        /// <summary>
        /// Returns the distinct values of one field across PermanentSet, sorted on the field's own
        /// value before conversion to text. Dates collapse to their calendar day, so entries from
        /// one day give one suggestion. Any other field, including AllFields, gives null.
        /// </summary>
        protected IList<String> ConstructSuggestions(ObservableFilteredSortedSet<DebuglogEntry> mergedDebuglogEntries, String field)
        {
            lock (mergedDebuglogEntries)
            {
                switch (field)
                {
                    case DebuglogEntry.DateTimeField:
                        return mergedDebuglogEntries.PermanentSet.Select((debuglogEntry) => debuglogEntry.DateTime.Date).Distinct().OrderBy((dateTime) => dateTime).Select((dateTime) => dateTime.ToString("yyyy-MM-dd")).ToList();
                    case DebuglogEntry.ProcessIDField:
                        return mergedDebuglogEntries.PermanentSet.Select((debuglogEntry) => debuglogEntry.ProcessID).Distinct().OrderBy((processID) => processID).Select((processID) => processID.ToString()).ToList();
                    case DebuglogEntry.ThreadIDField:
                        return mergedDebuglogEntries.PermanentSet.Select((debuglogEntry) => debuglogEntry.ThreadID).Distinct().OrderBy((threadID) => threadID).Select((threadID) => threadID.ToString()).ToList();
                    case DebuglogEntry.EventTypeField:
                        return mergedDebuglogEntries.PermanentSet.Select((debuglogEntry) => debuglogEntry.EventType).Distinct().OrderBy((eventType) => eventType).ToList();
                    case DebuglogEntry.SourceField:
                        return mergedDebuglogEntries.PermanentSet.Select((debuglogEntry) => debuglogEntry.Source).Distinct().OrderBy((source) => source).ToList();
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Must be called on the UI thread, because the continuation is scheduled on the current
        /// synchronization context. OnlyOnRanToCompletion and the token together mean that a
        /// faulted, cancelled or superseded build never overwrites FilterSuggestions.
        /// </summary>
        protected void UpdateFilterSuggestions(Boolean clearImmediately)
        {
            // Cancel any ongoing task (the call to CancellationTokenSource.Cancel() below will do that by sending a signal to abort):
            if (FilterSuggestionsCancellationTokenSource != null)
                FilterSuggestionsCancellationTokenSource.Cancel();

            // Create a new CancellationTokenSource for the new task and store the corresponding CancellationToken for later use:
            FilterSuggestionsCancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = FilterSuggestionsCancellationTokenSource.Token;

            // Clearing is used when the field changes, so values of the old field are not offered;
            // on drop-down open the old list stays until the new one arrives.
            if (clearImmediately)
                FilterSuggestions = null;

            String filterField = filterFieldComboBox.SelectedItem as String;
            ObservableFilteredSortedSet<DebuglogEntry> mergedDebuglogEntries = MergedDebuglogEntries;
            Task<IList<String>> constructSuggestionsTask = Task.Factory.StartNew(
                  () => ConstructSuggestions(mergedDebuglogEntries, filterField)
                , cancellationToken
                , TaskCreationOptions.None
                , TaskScheduler.Default
                );
            constructSuggestionsTask.HandleErrors();
            constructSuggestionsTask.ContinueWith(
                  (antecedent) => FilterSuggestions = antecedent.Result
                , cancellationToken
                , TaskContinuationOptions.OnlyOnRanToCompletion
                , TaskScheduler.FromCurrentSynchronizationContext()
                ).HandleErrors();
        }

        /// <summary>
        /// Same flow as UpdateFilterSuggestions, writing to SearchSuggestions.
        /// </summary>
        protected void UpdateSearchSuggestions(Boolean clearImmediately)
        {
            // Cancel any ongoing task (the call to CancellationTokenSource.Cancel() below will do that by sending a signal to abort):
            if (SearchSuggestionsCancellationTokenSource != null)
                SearchSuggestionsCancellationTokenSource.Cancel();

            // Create a new CancellationTokenSource for the new task and store the corresponding CancellationToken for later use:
            SearchSuggestionsCancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = SearchSuggestionsCancellationTokenSource.Token;

            if (clearImmediately)
                SearchSuggestions = null;

            String searchField = searchFieldComboBox.SelectedItem as String;
            ObservableFilteredSortedSet<DebuglogEntry> mergedDebuglogEntries = MergedDebuglogEntries;
            Task<IList<String>> constructSuggestionsTask = Task.Factory.StartNew(
                  () => ConstructSuggestions(mergedDebuglogEntries, searchField)
                , cancellationToken
                , TaskCreationOptions.None
                , TaskScheduler.Default
                );
            constructSuggestionsTask.HandleErrors();
            constructSuggestionsTask.ContinueWith(
                  (antecedent) => SearchSuggestions = antecedent.Result
                , cancellationToken
                , TaskContinuationOptions.OnlyOnRanToCompletion
                , TaskScheduler.FromCurrentSynchronizationContext()
                ).HandleErrors();
        }

        // -- Events below ...

        private void logView_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting the selectors here raises their SelectionChanged handlers, so the initial
            // filter and suggestions are built on load.
            ClientErrorHandler.Current.Execute(() =>
            {
                filterFieldComboBox.SelectedItem = DebuglogEntry.AllFields;
                searchFieldComboBox.SelectedItem = DebuglogEntry.DateTimeField;

                // Due to WPF's prioritization of the setter of the SelectProperty, we will need
                // to register a TextChanged event handler on a TextBox inside the ComboBox (and
                // not the ComboBox itself):
                TextBox filterTextBox = filterTextComboBox.Template.FindName("PART_EditableTextBox", filterTextComboBox) as TextBox;
                filterTextBox.TextChanged += filterTextComboBox_TextChanged;
                // KeyDown is hooked on the inner TextBox too, so Return typed into the text
                // reaches the handler.
                filterTextBox.KeyDown += filterTextComboBox_KeyDown;

                TextBox searchTextBox = searchTextComboBox.Template.FindName("PART_EditableTextBox", searchTextComboBox) as TextBox;
                searchTextBox.TextChanged += searchTextComboBox_TextChanged;
                searchTextBox.KeyDown += searchTextComboBox_KeyDown;
            });
        }

        /// <summary>
        /// Replaces the row's column values with a single cell holding the entry's OriginalEntry,
        /// so a copied row gives that one value.
        /// </summary>
        private void entriesDataGrid_CopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                DebuglogEntry debuglogEntry = e.Item as DebuglogEntry;
                DataGridClipboardCellContent dataGridClipboardCellContent = new DataGridClipboardCellContent(debuglogEntry, null, debuglogEntry.OriginalEntry);
                e.ClipboardRowContent.Clear();
                e.ClipboardRowContent.Add(dataGridClipboardCellContent);
            });
        }

        /// <summary>
        /// A field change reapplies the current text at once and rebuilds suggestions for the new
        /// field.
        /// </summary>
        private void filterFieldComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                UpdateFilter();
                UpdateFilterSuggestions(true);
            });
        }

        /// <summary>
        /// Typing waits for FilterTextUpdateDelay, unless a suggestion has just been picked, in
        /// which case the filter is applied at once.
        /// </summary>
        private void filterTextComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                UpdateFilter(HasFilterSuggestionJustBeenSelected);
                HasFilterSuggestionJustBeenSelected = false;
            });
        }

        /// <summary>
        /// Return applies the filter at once and cancels the pending delayed update.
        /// </summary>
        private void filterTextComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                if (e.Key == Key.Return)
                    UpdateFilter();
            });
        }

        /// <summary>
        /// Only records the pick; the TextChanged that follows does the work.
        /// </summary>
        private void filterTextComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                HasFilterSuggestionJustBeenSelected = true;
            });
        }

        /// <summary>
        /// The list is rebuilt on each opening, so it reflects entries added since the last build.
        /// </summary>
        private void filterTextComboBox_DropDownOpened(object sender, EventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                UpdateFilterSuggestions(false);
            });
        }

        /// <summary>
        /// Changing the search field only reloads suggestions; it does not run a new search.
        /// </summary>
        private void searchFieldComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                UpdateSearchSuggestions(true);
            });
        }

        /// <summary>
        /// An inclusive search keeps the current selection when it still matches the growing text.
        /// </summary>
        private void searchTextComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                PerformSearch(true, true, HasSearchSuggestionJustBeenSelected);
                HasSearchSuggestionJustBeenSelected = false;
            });
        }
        
        /// <summary>
        /// Return searches exclusively, so it moves to the next match after the selection.
        /// </summary>
        private void searchTextComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                if (e.Key == Key.Return)
                    PerformSearch(false, true);
            });
        }

        private void searchTextComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                HasSearchSuggestionJustBeenSelected = true;
            });
        }

        private void searchTextComboBox_DropDownOpened(object sender, EventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                UpdateSearchSuggestions(false);
            });
        }

        /// <summary>
        /// Exclusive backward search: steps to the previous match, wrapping past the first entry to
        /// the end.
        /// </summary>
        private void searchBackwardButton_Click(object sender, RoutedEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                PerformSearch(false, false);
            });
        }

        /// <summary>
        /// Exclusive forward search: same as Return in the search box.
        /// </summary>
        private void searchForwardButton_Click(object sender, RoutedEventArgs e)
        {
            ClientErrorHandler.Current.Execute(() =>
            {
                PerformSearch(false, true);
            });
        }
    }
}
