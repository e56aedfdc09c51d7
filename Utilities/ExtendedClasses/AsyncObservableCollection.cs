using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace Utilities.ExtendedClasses
{
    /// <summary>
    /// An observable collection that may be changed from any thread: its change events are raised
    /// on the synchronization context it was created on (the UI thread), or directly where there is
    /// none.
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>, IEnumerable<T>
    {
        private readonly SynchronizationContext m_SynchronizationContext = SynchronizationContext.Current;

        /// <summary>
        /// Removes every item that matches; true when one was removed.
        /// </summary>
        public bool RemoveWhere(System.Func<T, bool> match)
        {
            var items = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(this, match));
            items.ForEach(item => Remove(item));
            return items.Count > 0;
        }

        /// <summary>
        /// Walks a copy of the items, so the collection may change while it is walked, on this
        /// thread or another.
        /// </summary>
        public new IEnumerator<T> GetEnumerator()
        {
            return new List<T>(Items).GetEnumerator();
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            Raise(() => base.OnCollectionChanged(e));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            Raise(() => base.OnPropertyChanged(e));
        }

        private void Raise(System.Action raise)
        {
            if (m_SynchronizationContext == null || SynchronizationContext.Current == m_SynchronizationContext)
            {
                raise();
            }
            else
            {
                m_SynchronizationContext.Send(_ => raise(), null);
            }
        }
    }
}
