/*
 * Contract for a pipe command: Execute runs it against an already connected server.
 */
using Utilities.NamedPipes;

namespace RalleLorService.PipeMessages
{
    public interface IPipeMessage
    {
        string Name { get; }

        void Execute(PipeServer server);
    }
}
