using System;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// A queued Connect call: its key and the object to send (null for calls without a body).
    /// </summary>
    public class QueueMessage
    {
        public Guid Uuid { get; }

        public object ObectToSend { get; }

        public QueueMessage(Guid uuid, object obectToSend)
        {
            Uuid = uuid;
            ObectToSend = obectToSend;
        }
    }
}
