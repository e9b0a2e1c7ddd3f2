/*
 * Sends trace, warning and error messages to the document storage provider's logger with a
 * matching severity and also to the diagnostics trace. Notifications go to a registered window and
 * are filtered by the configured minimum priority. They are dropped until SetNotificationWindow
 * supplies a window.
 */
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Soap;



using System.Configuration;


using PWIntegratorNet;

namespace DS
{
	public class Logger
	{
		/// <summary>
		/// Stays null until SetNotificationWindow is called; while null, every notification is
		/// discarded.
		/// </summary>
		private static INotificationWindow s_inWindow = null;

		public static void WriteTrace(string sMessage)
		{
			DocStorage.Instance.m_pProvider.WriteMessage(PWIntegratorNet.LOGGER_SEVERITY.LOG_INFO, sMessage);
			System.Diagnostics.Trace.WriteLine(sMessage);
		}

		public static void WriteError(string sMessage)
		{
			DocStorage.Instance.m_pProvider.WriteMessage(PWIntegratorNet.LOGGER_SEVERITY.LOG_ERROR, sMessage);
			System.Diagnostics.Trace.WriteLine("ERROR:" + sMessage);
		}

		public static void WriteWarning(string sMessage)
		{
			DocStorage.Instance.m_pProvider.WriteMessage(PWIntegratorNet.LOGGER_SEVERITY.LOG_WARNING, sMessage);
			System.Diagnostics.Trace.WriteLine("WARNING:" + sMessage);
		}

		public static void WriteNotification(string sMessage, string sWindowCaption, NotificationPriority priority)
		{
            // A configured threshold of unknown turns off all notifications; otherwise only
            // priorities at or above the threshold reach the window.
            if ((null != s_inWindow) &&
                (NotificationPriority.unknown != Configuration.LowestAllowedNotifications) &&
                (priority >= Configuration.LowestAllowedNotifications))
            {
                s_inWindow.WriteNotification(sMessage, sWindowCaption, priority);
            }
		}

		public static void WriteNotification(string sMessage, NotificationPriority priority)
		{
			Logger.WriteNotification(sMessage, LocalizedStrings.Notification, priority);
		}

		public static void WriteLockUnlockNotification(string sMessage, NotificationPriority priority)
		{
			// Lock and unlock messages pass a separate configuration switch first, then the usual
			// priority filter.
			if (Configuration.NotifyLockUnlock)
			{
				Logger.WriteNotification(sMessage, LocalizedStrings.Notification, priority);
			}
		}

		public static void SetNotificationWindow(INotificationWindow inWindow)
		{
			s_inWindow = inWindow;
		}
	}
}
