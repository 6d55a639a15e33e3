using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace LANDETRO.DebuglogViewer
{
    /// <summary>
    /// Collection that can add many items with a single Reset notification instead of one
    /// CollectionChanged event per item.
    /// </summary>
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        public ObservableRangeCollection()
            : base()
        {
        }
        
        public ObservableRangeCollection(IEnumerable<T> collection)
            : base(collection)
        {
        }

        /// <summary>
        /// Item count at or below which AddRange adds items one by one when the caller does not
        /// choose a mode.
        /// </summary>
        public int RangeThreshold
        {
            get { return this.rangeThreshold; }
            set
            {
                if (this.rangeThreshold != value)
                {
                    this.rangeThreshold = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("RangeThreshold"));
                }
            }
        }
        private int rangeThreshold = 512;
        
        /// <summary>
        /// A null collective picks the mode by count, so 512 items are added singly and 513 with
        /// one Reset; false always adds singly, true always uses one Reset. The collection may be
        /// enumerated twice when collective is null.
        /// </summary>
        public void AddRange(IEnumerable<T> collection, bool? collective = null)
        {
            if (collection == null)
            {
                throw new System.ArgumentNullException("collection");
            }
            
            if ((collective != null && !collective.GetValueOrDefault())
                || (collective == null && collection.Count() <= this.RangeThreshold))
            {
                // Add the items individually.
                // Fires a CollectionChanged event per item added.
                foreach (var item in collection)
                {
                    this.Add(item);
                }
            }
            else
            {
                // Add the items directly to the underlying Items list instead of the ObservableRangeCollection.
                // Does not fire a CollectionChanged event per item added, single instead.
                foreach (var item in collection)
                {
                    this.Items.Add(item);
                }
                
                // Raise the CollectionChanged event to respond to controls that may be bound to the collection.
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                // Writing to Items bypasses the base class notifications, so Count has to be
                // announced here as well.
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            }
        }
    }
}
