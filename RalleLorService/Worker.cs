/*
 * Runs the pipe server behind the service: a background loop accepts one client at a time on the
 * pipe named rallelor and hands each connection to its own thread. That thread looks up the
 * command by the connection's message type and executes it. Stop clears the flag, which the loop
 * tests only between connections.
 */
using System;
using System.Reflection;
using System.Threading;
using Utilities.NamedPipes;
using log4net;
using RalleLorService.PipeMessages;
using static RalleLor.RalleLorHelper;

namespace RalleLorService
{
    public class Worker
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _pipeName;
        private bool _isRunning;

        public Worker()
        {
            _pipeName = "rallelor";
            PipeMessageProvider.Instance.AddPipeMessage(new GetDevicesPipeMessage("GetDevices"));
            PipeMessageProvider.Instance.AddPipeMessage(new SanitizeDevicePipeMessage("SanitizeDevice"));
        }

        public bool Start()
        {
            Init();

            _isRunning = true;
            // A background thread does not keep the process alive once the service host ends.
            var thread = new Thread(ServerLoop) { IsBackground = true };
            thread.Start();

            _logger.Info("Service started");

            return true;
        }

        private void ServerLoop()
        {
            while (_isRunning)
                ProcessNextClient();
        }

        private void ProcessNextClient()
        {
            PipeServer server = null;
            try
            {
                // A new server instance is created for each client, so the loop can wait for the
                // next connection while earlier clients are still being served.
                server = new PipeServer(_pipeName);
                _logger.Debug($"Server '{_pipeName}' waiting for connection");
                server.WaitForConnection();
                _logger.Debug($"Connection established with message of type: '{server.MessageType}'");

                var clientThread = new Thread(ProcessClientThread);
                clientThread.Start(server);
            }
            catch (Exception e)
            {
                _logger.Warn("Exception occured in ProcessNextClient. Message: " + e.Message);
                // On failure the pipe is closed here, because no client thread has taken it over.
                server?.Close();
            }
        }

        private void ProcessClientThread(object state)
        {
            var server = (PipeServer)state;
            try
            {
                var message = PipeMessageProvider.Instance.GetPipeMessage(server.MessageType);
                if (message != null)
                    message.Execute(server);
                else
                    _logger.Debug($"Message of '{server.MessageType}' is uknown");
            }
            catch (Exception exc)
            {
                _logger.Error("Exception occured in Start. Message: " + exc.Message);
            }
            finally
            {
                // The client thread owns the server it was given and closes it whether the command
                // succeeded, threw or was unknown.
                server.Close();
                _logger.Debug($"Server '{_pipeName}' closed connection");
            }
        }

        public bool Stop()
        {
            _isRunning = false;
            Close();

            _logger.Info("Service stopped");

            return true;
        }
    }
}
