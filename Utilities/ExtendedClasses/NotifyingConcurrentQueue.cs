using System;
using System.Collections.Concurrent;

namespace Utilities.ExtendedClasses
{
    /// <summary>
    /// A concurrent queue that raises ItemEnqueued, on the enqueuing thread, after each item is
    /// added.
    /// </summary>
    public class NotifyingConcurrentQueue<T> : ConcurrentQueue<T>
    {
        public event Action<object> ItemEnqueued;

        public new void Enqueue(T item)
        {
            base.Enqueue(item);
            ItemEnqueued?.Invoke(this);
        }
    }
}
