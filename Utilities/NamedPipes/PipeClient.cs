using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Utilities.NamedPipes
{
    /// <summary>
    /// Client end of a PipeServer's pipe: it connects and names its message type, then values go
    /// both ways as JSON, one a line.
    /// </summary>
    public class PipeClient
    {
        private const int ConnectTimeoutMilliseconds = 15000;
        private readonly NamedPipeClientStream _pipe;
        private StreamReader _reader;
        private StreamWriter _writer;

        public PipeClient(string pipeName)
        {
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        /// <summary>
        /// Connects to the server and sends the message type.
        /// </summary>
        public async Task WaitForConnectionAsync(string messageType)
        {
            await _pipe.ConnectAsync(ConnectTimeoutMilliseconds);
            _reader = new StreamReader(_pipe, new UTF8Encoding(false));
            _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
            await SendMessageAsync(messageType);
        }

        public Task SendMessageAsync<T>(T message)
        {
            return _writer.WriteLineAsync(JsonConvert.SerializeObject(message));
        }

        public async Task<T> RecieveMessageAsync<T>()
        {
            var line = await _reader.ReadLineAsync();
            if (line == null)
                throw new EndOfStreamException("The pipe server closed the connection");
            return JsonConvert.DeserializeObject<T>(line);
        }

        public void Close()
        {
            _pipe.Dispose();
        }
    }
}
