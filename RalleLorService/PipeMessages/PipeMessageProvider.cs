/*
 * Process-wide registry of pipe commands: Worker registers the commands at construction, and each
 * client thread looks one up by the name the client sent.
 */
using System.Collections.Generic;

namespace RalleLorService.PipeMessages
{
    public class PipeMessageProvider
    {
        private static PipeMessageProvider _pipeMessageProvider;
        public static PipeMessageProvider Instance
        {
            get
            {
                if (_pipeMessageProvider == null)
                    _pipeMessageProvider = new PipeMessageProvider();

                return _pipeMessageProvider;
            }
        }

        private readonly List<IPipeMessage> _pipeMessages = new List<IPipeMessage>();
        
        private PipeMessageProvider()
        {
        }

        public void AddPipeMessage(IPipeMessage pipeMessage)
        {
            _pipeMessages.Add(pipeMessage);
        }

        public IPipeMessage GetPipeMessage(string messageName)
        {
            // Exact, case-sensitive name match that returns the first registered command with that
            // name, or null when none matches, which the caller logs as unknown.
            return _pipeMessages.Find(item => item.Name == messageName);
        }
    }
}
