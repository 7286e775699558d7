// Stand-in for BoneLib's notifications: Notifier.Send prints the notification and keeps it in
// Sent, since there is no headset to show the popup.
using System;
using System.Collections.Generic;

namespace BoneLib.Notifications
{
    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public float PopupLength { get; set; } = 2f;
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        // Every notification sent, oldest first; hosts and tests may clear it.
        public static readonly List<Notification> Sent = new List<Notification>();

        public static void Send(Notification notification)
        {
            Sent.Add(notification);
            Console.WriteLine("[Notify] " + notification.Title + ": " + notification.Message);
        }
    }
}
