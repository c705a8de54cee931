using System.Collections.Specialized;
using System.ComponentModel;

namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// Replacing and redrawing items in place, so that a list on the screen keeps its rows and its
    /// place instead of being reset.
    /// </summary>
    public partial class ObservableRangeCollection<T> : IDisposable
    {
        /// <summary>
        /// Makes the collection hold <paramref name="collection"/>, reporting each item changed on
        /// its own.
        /// </summary>
        public void ReplaceRangeWithoutResetEvent(IEnumerable<T> collection, bool keepUnchanged)
        {
            ReplaceRangeWithoutResetEvent(collection, 1, keepUnchanged);
        }

        /// <summary>
        /// Makes the collection hold <paramref name="collection"/>: each position is replaced,
        /// unless <paramref name="keepUnchanged"/> and it holds that item already, then new items
        /// are added and left-over ones removed. Each change is reported with at most
        /// <paramref name="itemsPerNotification"/> items.
        /// </summary>
        public Task ReplaceRangeWithoutResetEvent(IEnumerable<T> collection, int itemsPerNotification, bool keepUnchanged)
        {
            CheckReentrancy();
            var items = collection.ToList();
            var index = 0;
            while (index < items.Count)
            {
                var start = index;
                var adding = index >= Count;
                var oldItems = new List<T>();
                while (index < items.Count && index - start < itemsPerNotification && (index >= Count) == adding
                       && (adding || !keepUnchanged || !EqualityComparer<T>.Default.Equals(Items[index], items[index])))
                {
                    if (adding)
                    {
                        Items.Add(items[index]);
                    }
                    else
                    {
                        oldItems.Add(Items[index]);
                        Items[index] = items[index];
                    }
                    index++;
                }

                if (index == start)
                {
                    index++;
                    continue;
                }

                var newItems = items.GetRange(start, index - start);
                OnCollectionChanged(adding
                    ? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItems, start)
                    : new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItems, oldItems, start));
            }

            while (Count > items.Count)
            {
                RemoveAt(Count - 1);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Tells the list that <paramref name="item"/> changed, so that its row is drawn again.
        /// </summary>
        public void ReportItemChange(T item)
        {
            var index = IndexOf(item);
            if (index >= 0)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, item, index));
            }
        }

        /// <summary>
        /// Empties the collection, so that a view model that is disposed holds on to none of its
        /// items.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }
    }
}
