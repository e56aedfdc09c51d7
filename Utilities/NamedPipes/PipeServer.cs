using System.IO;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;

namespace Utilities.NamedPipes
{
    /// <summary>
    /// Server end of a named pipe that serves one client. Byte mode, and several servers of one name
    /// may wait at once. The client first sends its message type; after that values go both ways as
    /// JSON, one a line.
    /// </summary>
    public class PipeServer
    {
        private readonly NamedPipeServerStream _pipe;
        private StreamReader _reader;
        private StreamWriter _writer;

        /// <summary>
        /// The message type the client sent when it connected.
        /// </summary>
        public string MessageType { get; private set; }

        public PipeServer(string pipeName)
        {
            _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
        }

        /// <summary>
        /// Blocks until a client connects, then reads the message type it sends.
        /// </summary>
        public void WaitForConnection()
        {
            _pipe.WaitForConnection();
            _reader = new StreamReader(_pipe, new UTF8Encoding(false));
            _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
            MessageType = ReceiveMessage<string>();
        }

        public T ReceiveMessage<T>()
        {
            var line = _reader.ReadLine();
            if (line == null)
                throw new EndOfStreamException("The pipe client closed the connection");
            return JsonConvert.DeserializeObject<T>(line);
        }

        public void SendMessage<T>(T message)
        {
            _writer.WriteLine(JsonConvert.SerializeObject(message));
        }

        public void Close()
        {
            _pipe.Dispose();
        }
    }
}
