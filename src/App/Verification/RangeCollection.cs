/*
 * An observable collection that swaps in a whole new sequence of items and raises a single Reset
 * notification, not one event per item.
 */
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace App.Verification
{
    internal sealed class RangeCollection<T> : ObservableCollection<T>
    {
        public void ReplaceAll(IEnumerable<T> items)
        {
            // Guards against changing the collection from inside its own CollectionChanged
            // handling.
            CheckReentrancy();
            // Writing to Items directly skips the per-item events, so listeners see only the three
            // notifications below.
            Items.Clear();
            foreach (var it in items)
            {
                Items.Add(it);
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
