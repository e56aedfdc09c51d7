using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Utilities.Service;

namespace RalleLor
{
    /// <summary>
    /// Internals, when is RalleLor device supported.
    /// </summary>
    public class RalleLorProvider : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property state.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            // CallerMemberName fills in the calling property's name, so property setters can call
            // this without arguments.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region members

        /// <summary>
        /// Service name.
        /// </summary>
        private readonly string m_ServiceName = "RalleLorService";

        /// <summary>
        /// Pipe name.
        /// </summary>
        private readonly string m_PipeName = "rallelor";

        /// <summary>
        /// Service timeout.
        /// </summary>
        private readonly int m_ServiceTimeout = 500;

        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Instance to this class from outside.
        /// </summary>
        private static RalleLorProvider _ralleLorProvider = null;

        /// <summary>
        /// Dictionary with drive letters and if the device supports RalleLor features.
        /// </summary>
        private Dictionary<string, bool> m_DriveLetters;
        #endregion

        /// <summary>
        /// Sanitize is finished. Provides a value if the sanitize was a success or not.
        /// </summary>
        public EventHandler<bool> SanitizeFinished;    

        /// <summary>
        /// Gets the service state.
        /// </summary>
        /// <returns>Returns enum value of service state.</returns>
        public ServiceState ServiceState
        {
            get
            {
                // Queries the service on every read; nothing is cached. A service that is
                // installed but not running reports ERROR rather than a separate stopped state.
                if (ServiceHelper.IsInstalled(m_ServiceName))
                {
                    if (ServiceHelper.IsRunning(m_ServiceName))
                    {
                        m_Logger.Debug($"'{m_ServiceName}' started");
                        return ServiceState.STARTED;
                    }
                    else
                    {
                        m_Logger.Debug($"'{m_ServiceName}' not started");
                        return ServiceState.ERROR;
                    }
                }
                else
                {
                    m_Logger.Debug($"'{m_ServiceName}' is not installed");
                    return ServiceState.NOT_INSTALLED;
                }
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        private RalleLorProvider()
        {
            m_DriveLetters = new Dictionary<string, bool>();
        }

        /// <summary>
        /// Check if the drive supports RalleLor features.
        /// </summary>
        /// <param name="driveLetter">Drive letter to check.</param>
        /// <returns>Returns true if the drive supports RalleLor features.</returns>
        public bool SupportsRalleLorFeatures(string driveLetter)
        {
            // Drives missing from the map count as unsupported. Keys use the default ordinal
            // comparer, so the letter must match the service's casing and format exactly. A null
            // letter throws.
            return m_DriveLetters.ContainsKey(driveLetter) && m_DriveLetters[driveLetter];
        }

        /// <summary>
        /// Collect all devices that RalleLor is currently tracking.
        /// </summary>
        public async Task GetDevicesAsync()
        {
            var client = new Utilities.NamedPipes.PipeClient(m_PipeName);
            try
            {
                string type = "GetDevices";

                m_Logger.Debug($"Client '{m_PipeName}' waiting for connection");
                await client.WaitForConnectionAsync(type);
                m_Logger.Debug($"Connection established with message of type: '{type}'");

                // If the receive below throws, the map stays empty, so every drive reports no
                // support until a later fetch succeeds.
                m_DriveLetters.Clear();
                m_DriveLetters = await client.RecieveMessageAsync<Dictionary<string, bool>>();
                m_Logger.Debug($"Client recieved message: '{string.Join(Environment.NewLine, m_DriveLetters)}'");
                m_Logger.Info($"Found RalleLor devices: {m_DriveLetters.Count}");
            }
            catch (Exception e)
            {
                m_Logger.Error($"Exception occured in GetDevicesAsync. Message: {e.Message}");
            }
            finally
            {
                // Runs on success and failure alike. Each call opens its own pipe client, so no
                // connection is reused between requests.
                client.Close();
                m_Logger.Debug($"Client '{m_PipeName}' closed connection");
            }
        }

        /// <summary>
        /// Sanitizes the device with given drive letter. After the sanitize is complete a boolean value is send.
        /// </summary>
        /// <param name="letter">Drive letter.</param>
        public async Task SanitizeDeviceAsync(string letter)
        {
            var client = new Utilities.NamedPipes.PipeClient(m_PipeName);
            try
            {
                string type = "SanitizeDevice";

                m_Logger.Debug($"Client '{m_PipeName}' waiting for connection");
                await client.WaitForConnectionAsync(type);
                m_Logger.Debug($"Connection established with message of type: '{type}'");

                // The drive letter is sent only after the connection is up, and the reply is read
                // only after that. This task stays open until the service answers.
                await client.SendMessageAsync(letter);
                m_Logger.Info($"Sanitize requested for drive: '{letter}'");
                var result = await client.RecieveMessageAsync<bool>();
                // Raised with the result that arrives; on any exception it is raised with false.
                SanitizeFinished?.Invoke(this, result);

                m_Logger.Info($"Sanitize result: '{result}'");
            }
            catch (Exception e)
            {
                m_Logger.Error($"Exception occured in SanitizeDeviceAsync. Message: {e.Message}");
                SanitizeFinished?.Invoke(this, false);
            }
            finally
            {
                client.Close();
                m_Logger.Debug($"Client '{m_PipeName}' closed connection");
            }
        }

        /// <summary>
        /// Starts the RalleLor service.
        /// </summary>
        public async Task StartServiceASync()
        {
            // Failures are logged and swallowed, so the returned task completes normally even when
            // the service did not start. Callers should check ServiceState afterwards.
            try
            {
                await ServiceHelper.StartAsync(m_ServiceName, m_ServiceTimeout);
                m_Logger.Debug($"'{m_ServiceName}' started");                
            }
            catch (Exception e)
            {
                m_Logger.Error($"Exception occured in StartServiceASync. Message: {e.Message}");
            }
        }

        /// <summary>
        /// Gets the provider class.
        /// </summary>
        public static RalleLorProvider Instance
        {
            get
            {
                // Created on first access. The private constructor makes this the only way to get
                // a provider.
                if (_ralleLorProvider == null)
                {
                    _ralleLorProvider = new RalleLorProvider();
                }
                return _ralleLorProvider;
            }
        }
    }

    /// <summary>
    /// Service states.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// Service is not installed.
        /// </summary>
        NOT_INSTALLED,
        /// <summary>
        /// Service is started.
        /// </summary>
        STARTED,
        /// <summary>
        /// Error occured.
        /// </summary>
        ERROR,
        /// <summary>
        /// The names the drive and engine read for a started service.
        /// </summary>
        Started = STARTED,
        IDLE = STARTED
    }
}
