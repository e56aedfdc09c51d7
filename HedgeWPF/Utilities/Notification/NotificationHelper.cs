// Stand-in for the desktop program's toast notifications (a Windows shell service this machine
// does not have): a notification is written to the log instead of being shown.
using System;
using Utilities.OperatingSystem;

namespace HedgeWPF.Utilities.Notification
{
    public static class NotificationHelper
    {
        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(typeof(NotificationHelper));

        public static void SendNotification(OSVersion osVersion, string applicationName, string title, string text, Uri logo)
        {
            m_Logger.Info($"{applicationName}: {title} - {text}");
        }
    }
}
