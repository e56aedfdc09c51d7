/*
 * Handles a sanitize request on an open pipe: it reads one string from the client, passes it to
 * the helper's sanitizing routine, and writes the result back, so the client must send its string
 * before it waits for an answer.
 */
using System.Reflection;
using Utilities.NamedPipes;
using log4net;
using static RalleLor.RalleLorHelper;

namespace RalleLorService.PipeMessages
{
    public class SanitizeDevicePipeMessage : IPipeMessage
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public string Name { get; }
        
        public SanitizeDevicePipeMessage(string name)
        {
            Name = name;
        }

        public void Execute(PipeServer server)
        {
            var driveLetter = server.ReceiveMessage<string>();

            _logger.Debug($"Server recieved message: '{driveLetter}'");
            _logger.Info($"Started sanitizing: '{driveLetter}'");

            var sanitized = SanitizeSupportedDevice(driveLetter);

            _logger.Info($"Finished sanitizing: '{driveLetter}'");

            // The reply is sent only after sanitizing has returned, so the client stays blocked on
            // its read for the whole run.
            server.SendMessage(sanitized);
            _logger.Debug($"Server sent message: '{sanitized}'");
        }
    }
}
