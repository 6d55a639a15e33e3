using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace LANDETRO.DebuglogViewer
{
    /// <summary>
    /// Keeps every item added in the order of T's comparison, items that compare equal in the
    /// order they came, in PermanentSet. The collection itself shows only the items that pass
    /// Filter. Callers lock the set themselves around every use.
    /// </summary>
    public class ObservableFilteredSortedSet<T> : ObservableCollection<T>
    {
        private readonly List<T> permanentSet = new List<T>();
        /// <summary>
        /// All the items added, whatever the filter.
        /// </summary>
        public IList<T> PermanentSet
        {
            get { return this.permanentSet; }
        }

        private Predicate<T> filter;
        /// <summary>
        /// Null shows all items. Setting it rebuilds the shown items from PermanentSet with a
        /// single Reset notification.
        /// </summary>
        public Predicate<T> Filter
        {
            get { return this.filter; }
            set
            {
                this.filter = value;

                this.Items.Clear();
                foreach (var item in this.permanentSet)
                {
                    if (this.Passes(item))
                    {
                        this.Items.Add(item);
                    }
                }

                this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Puts each item at its place, after the items that compare equal to it. With
        /// isAlreadySorted the items come in order, so each is placed after the one before it.
        /// </summary>
        public void AddRange(IEnumerable<T> items, bool isAlreadySorted = false)
        {
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            var comparer = Comparer<T>.Default;
            var start = 0;
            foreach (var item in items)
            {
                var low = isAlreadySorted ? start : 0;
                var high = this.permanentSet.Count;
                while (low < high)
                {
                    var middle = low + (high - low) / 2;
                    if (comparer.Compare(item, this.permanentSet[middle]) < 0)
                    {
                        high = middle;
                    }
                    else
                    {
                        low = middle + 1;
                    }
                }
                this.permanentSet.Insert(low, item);
                start = low + 1;

                if (this.Passes(item))
                {
                    // Counted from the end, which is short for entries appended at the tail.
                    var shownAfter = 0;
                    for (var i = low + 1; i < this.permanentSet.Count; i++)
                    {
                        if (this.Passes(this.permanentSet[i]))
                        {
                            shownAfter++;
                        }
                    }
                    this.InsertItem(this.Count - shownAfter, item);
                }
            }
        }

        /// <summary>
        /// Clear empties PermanentSet as well as the shown items.
        /// </summary>
        protected override void ClearItems()
        {
            this.permanentSet.Clear();
            base.ClearItems();
        }

        private bool Passes(T item)
        {
            return this.filter == null || this.filter(item);
        }
    }
}
