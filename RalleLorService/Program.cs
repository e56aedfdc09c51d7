/*
 * Entry point that sets up file logging and then hands control to Topshelf, which hosts a Worker
 * as a Windows service running as LocalSystem, starts and stops it with the service, and restarts
 * it after a failure. The Topshelf result becomes the process exit code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using Topshelf;

namespace RalleLorService
{
    internal class Program
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly string _serviceName = "RalleLorService";
        private static readonly string _serviceDisplayName = "RalleLor Service";

        private static void Main(string[] args)
        {
            SetupLoggers();

            _logger.Debug("Setting up service");

            var exitCode = HostFactory.Run(x =>
            {
                x.Service<Worker>(s =>
                {
                    s.ConstructUsing(w => new Worker());
                    s.WhenStarted(w => w.Start());
                    s.WhenStopped(w => w.Stop());
                });

                x.RunAsLocalSystem();
                x.EnableServiceRecovery(recoveryOption =>
                {
                    recoveryOption.RestartService(0);
                });

                x.SetServiceName(_serviceName);
                x.SetDisplayName(_serviceDisplayName);
            });

            // HostFactory.Run returns an enum; converting it to its own underlying type code
            // before the int cast yields the numeric exit code.
            Environment.ExitCode = (int)Convert.ChangeType(exitCode, exitCode.GetTypeCode());
        }

        private static void SetupLoggers()
        {
            var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();
            // The root accepts every level, so the appender's Info threshold below is what keeps
            // Debug entries out of the file.
            hierarchy.Root.Level = Level.All;

            var patternLayout = new PatternLayout
            {
                ConversionPattern = "%date %level %logger - %message%newline"
            };
            patternLayout.ActivateOptions();

            var pl = new PatternLayout
            {
                ConversionPattern = "%date - %message%newline"
            };
            pl.ActivateOptions();

            var roller = new RollingFileAppender();
            roller.Name = "RollingFileAppender";
            roller.Encoding = Encoding.UTF8;
            // Writes to Hedge\RalleLorService.log under the machine-wide application data folder.
            roller.File = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                @"Hedge\" + _serviceName + ".log");

            roller.Layout = patternLayout;
            roller.Threshold = Level.Info;
            // Size-based rolling with one backup: once the log passes 2MB it is moved aside and
            // the static name is reused for a fresh file, so at most two such files exist.
            roller.MaxSizeRollBackups = 1;
            roller.MaximumFileSize = "2MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            // MinimalLock opens the file only for each write, so other processes can read the log
            // while the service runs.
            roller.LockingModel = new FileAppender.MinimalLock();
            roller.ActivateOptions();

            hierarchy.Root.AddAppender(roller);

            hierarchy.Configured = true;
        }
    }
}
