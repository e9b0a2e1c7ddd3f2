namespace DS
{
    /// <summary>
    /// A window that shows the notifications written through Logger.
    /// </summary>
    public interface INotificationWindow
    {
        void WriteNotification(string message, string caption, NotificationPriority priority);
    }
}
