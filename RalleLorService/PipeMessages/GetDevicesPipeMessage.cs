/*
 * Answers a device query: it fetches the supported devices from the helper, logs how many there
 * are, and sends the whole collection back over the connected pipe in one message.
 */
using System;
using System.Reflection;
using Utilities.NamedPipes;
using log4net;
using static RalleLor.RalleLorHelper;

namespace RalleLorService.PipeMessages
{
    public class GetDevicesPipeMessage : IPipeMessage
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public string Name { get; }
        
        public GetDevicesPipeMessage(string name)
        {
            this.Name = name;
        }

        public void Execute(PipeServer server)
        {
            var sanitizeSupportedDevices = GetSanitizeSupportedDevices();

            _logger.Info($"Found RalleLor devices: {sanitizeSupportedDevices.Count}");

            server.SendMessage(sanitizeSupportedDevices);

            // Logged after sending, one device per line, so the debug entry records exactly what
            // the client was given.
            _logger.Debug($"Server sent message: '{string.Join(Environment.NewLine, sanitizeSupportedDevices)}'");
        }
    }
}
