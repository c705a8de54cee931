using System.Collections.Specialized;

namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// Replacing and redrawing items one at a time, so that a list on the screen keeps its rows and
    /// its place instead of being reset.
    /// </summary>
    public partial class ObservableRangeCollection<T> : IDisposable
    {
        /// <summary>
        /// Makes the collection hold <paramref name="collection"/>, item by item: each position is
        /// replaced, unless <paramref name="keepUnchanged"/> and it already holds that item, then
        /// new items are added and left-over ones removed.
        /// </summary>
        public void ReplaceRangeWithoutResetEvent(IEnumerable<T> collection, bool keepUnchanged)
        {
            ReplaceRangeWithoutResetEvent(collection, 0, keepUnchanged).GetAwaiter().GetResult();
        }

        /// <summary>
        /// As the other form, letting the thread do other work (draw the rows) after each
        /// <paramref name="batchSize"/> items changed; 0 never yields.
        /// </summary>
        public async Task ReplaceRangeWithoutResetEvent(IEnumerable<T> collection, int batchSize, bool keepUnchanged)
        {
            var items = collection.ToList();
            var changed = 0;
            for (var index = 0; index < items.Count; index++)
            {
                if (index >= Count)
                {
                    Add(items[index]);
                }
                else if (!keepUnchanged || !EqualityComparer<T>.Default.Equals(this[index], items[index]))
                {
                    this[index] = items[index];
                }
                else
                {
                    continue;
                }

                if (batchSize > 0 && ++changed % batchSize == 0)
                {
                    await Task.Yield();
                }
            }

            while (Count > items.Count)
            {
                RemoveAt(Count - 1);
            }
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
