// Stand-in for the Topshelf service host (not served by any registry), with the members that
// RalleLorService's Program calls. It runs the service in the console, and stands in for the service
// control manager's records: the service's key under the Windows services key (where ServiceHelper
// finds it installed) and, while it runs, its process id. It starts the service, waits until
// standard input closes or Ctrl+C, then stops it and returns an exit code.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        ServiceControlRequestFailed = 1,
        StartServiceFailed = 2,
        StopServiceFailed = 3
    }

    public static class HostFactory
    {
        /// <summary>
        /// Command-line arguments are ignored in this stub, so the service runs in the console on
        /// each call, while Topshelf reads them for commands such as install and uninstall.
        /// </summary>
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            return host.Run();
        }
    }

    public class HostConfigurator
    {
        private IServiceRunner _service;
        internal string ServiceName { get; private set; }
        internal string DisplayName { get; private set; }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>(this);
            configure(service);
            _service = service;
        }

        /// <summary>
        /// Does nothing in this stub; Topshelf records LocalSystem as the account the service is
        /// installed to run under.
        /// </summary>
        public void RunAsLocalSystem()
        {
        }

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            configure(new ServiceRecoveryConfigurator());
        }

        public void SetServiceName(string name) => ServiceName = name;

        public void SetDisplayName(string name) => DisplayName = name;

        internal TopshelfExitCode Run()
        {
            var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName);
            key.SetValue("DisplayName", DisplayName ?? ServiceName);
            key.SetValue("ImagePath", Assembly.GetEntryAssembly().Location);

            if (!_service.Start())
                return TopshelfExitCode.StartServiceFailed;
            key.SetValue("ProcessId", Process.GetCurrentProcess().Id);
            key.Flush();
            Console.WriteLine($"{DisplayName ?? ServiceName} started; close standard input or press Ctrl+C to stop.");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            new Thread(() =>
            {
                while (Console.In.Read() != -1)
                {
                }
                stop.Set();
            }) { IsBackground = true }.Start();
            stop.WaitOne();

            key.DeleteValue("ProcessId");
            key.Close();
            return _service.Stop() ? TopshelfExitCode.Ok : TopshelfExitCode.StopServiceFailed;
        }
    }

    internal interface IServiceRunner
    {
        bool Start();
        bool Stop();
    }

    public class ServiceConfigurator<T> : IServiceRunner where T : class
    {
        private readonly HostConfigurator _host;
        private Func<string, T> _factory;
        private Action<T> _start;
        private Action<T> _stop;
        private T _service;

        internal ServiceConfigurator(HostConfigurator host)
        {
            _host = host;
        }

        public void ConstructUsing(Func<string, T> factory) => _factory = factory;

        public void WhenStarted(Action<T> start) => _start = start;

        public void WhenStopped(Action<T> stop) => _stop = stop;

        public bool Start()
        {
            try
            {
                _service = _factory(_host.ServiceName);
                _start(_service);
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Service failed to start: " + e);
                return false;
            }
        }

        public bool Stop()
        {
            try
            {
                _stop(_service);
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Service failed to stop: " + e);
                return false;
            }
        }
    }

    public class ServiceRecoveryConfigurator
    {
        /// <summary>
        /// The delay is ignored and no recovery is set up in this stub, unlike Topshelf, which has
        /// the service control manager restart the service after a failure.
        /// </summary>
        public void RestartService(int delayInMinutes)
        {
        }
    }
}
