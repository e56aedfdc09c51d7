/*
 * Passes alert requests to whatever handlers are attached to AlertEvent, using one instance that
 * is created the first time it is read. Both Show methods raise the same event and differ in the
 * showAsDialog flag they pass. If no handler is attached, a call does nothing.
 */
using System;
using System.Windows;

namespace IBusinessLogic.Alert
{
    /// <summary>
    /// The signature every AlertEvent handler receives. ShowAlert and ShowAlertDialog fill
    /// showAsDialog, timeout and defaultAction differently.
    /// </summary>
    public delegate void AlertEventHandler(object sender, string title, string description, bool showAsDialog, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action defaultAction = null);

    public interface ISFIAlert
    {
        event AlertEventHandler AlertEvent;

        void ShowAlert(object sender, string title, string description, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action defaultAction = null);

        void ShowAlertDialog(object sender, string title, string description, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action defaultAction = null);
    }

    public class SFIAlertProvider : ISFIAlert
    {
        private static ISFIAlert m_AlertProvider;
        /// <summary>
        /// Built on the first read and reused afterwards, so every caller attaches to and raises
        /// the same AlertEvent.
        /// </summary>
        public static ISFIAlert Instance
        {
            get
            {
                if (m_AlertProvider == null)
                {
                    m_AlertProvider = new SFIAlertProvider();
                }

                return m_AlertProvider;
            }
        }

        public event AlertEventHandler AlertEvent;

        public void ShowAlert(object sender, string title, string description, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action defaultAction = null)
        {
            // Raised with showAsDialog false, a timeout of -1 and no default action; the timeout
            // and defaultAction given by the caller are not passed on.
            AlertEvent?.Invoke(sender, title, description, false, buttons, -1, null);
        }

        public void ShowAlertDialog(object sender, string title, string description, Tuple<string, bool, Action, bool>[] buttons = null, int timeout = -1, Action defaultAction = null)
        {
            // The dialog variant passes the caller's buttons, timeout and default action through
            // unchanged.
            AlertEvent?.Invoke(sender, title, description, true, buttons, timeout, defaultAction);
        }
    }
}
