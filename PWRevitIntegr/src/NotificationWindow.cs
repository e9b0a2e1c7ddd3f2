using System;
using System.Collections.Generic;

namespace PWRevitIntegr
{
    /// <summary>
    /// The plug-in's notification window: keeps the notifications and shows each on the host's console.
    /// </summary>
    public class NotificationWindow : DS.INotificationWindow
    {
        public readonly List<string> Notifications = new List<string>();

        public void WriteNotification(string message, string caption, DS.NotificationPriority priority)
        {
            lock (Notifications)
            {
                Notifications.Add(caption + ": " + message);
            }
            Console.WriteLine("[notification] " + caption + ": " + message);
        }
    }
}
