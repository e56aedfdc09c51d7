using System;
using System.Collections.Generic;
using System.Linq;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// One named send list, first in first out. Callers add while the worker sends, so every
    /// member takes the list's lock.
    /// </summary>
    public class SendItem
    {
        private readonly List<QueueMessage> _messages = new List<QueueMessage>();
        private readonly object _sync = new object();

        public SendItemName Name { get; }

        public int Count
        {
            get
            {
                lock (_sync)
                {
                    return _messages.Count;
                }
            }
        }

        public SendItem(SendItemName name)
        {
            Name = name;
        }

        public void Enqueue(QueueMessage message)
        {
            lock (_sync)
            {
                _messages.Add(message);
            }
        }

        /// <summary>
        /// Replaces the queued message with the same uuid, in its place, or adds it at the end.
        /// </summary>
        public void UpdateAdd(QueueMessage message)
        {
            lock (_sync)
            {
                int index = _messages.FindIndex(queued => queued.Uuid == message.Uuid);
                if (index >= 0)
                {
                    _messages[index] = message;
                }
                else
                {
                    _messages.Add(message);
                }
            }
        }

        /// <summary>
        /// The first message, or null when the list is empty.
        /// </summary>
        public QueueMessage Peek()
        {
            lock (_sync)
            {
                return _messages.FirstOrDefault();
            }
        }

        /// <summary>
        /// The message with this uuid, or null.
        /// </summary>
        public QueueMessage Find(Guid uuid)
        {
            lock (_sync)
            {
                return _messages.FirstOrDefault(queued => queued.Uuid == uuid);
            }
        }

        public void RemoveById(Guid uuid)
        {
            lock (_sync)
            {
                _messages.RemoveAll(queued => queued.Uuid == uuid);
            }
        }
    }
}
