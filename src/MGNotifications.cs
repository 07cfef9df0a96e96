using UnityEngine;

/// <summary>
/// Notifications shown to the player; each is written to the log.
/// </summary>
public class MGNotifications
{
    public enum NotificationTypes
    {
        AI_FINISHED,
        AI_STUCK
    }

    private static MGNotifications sInstance;

    public static MGNotifications GetInstance()
    {
        if (sInstance == null)
        {
            sInstance = new MGNotifications();
        }
        return sInstance;
    }

    public void SendNotification(NotificationTypes type, string title, string message)
    {
        Debug.Log(("Notification: " + type + " " + title + " " + message).TrimEnd());
    }
}
