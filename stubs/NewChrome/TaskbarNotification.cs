// Stand-in for Hardcodet.Wpf.TaskbarNotification's balloon API (Hardcodet.NotifyIcon.Wpf is not
// served here): the tray icon itself is H.NotifyIcon.Wpf's TaskbarIcon, and ShowBalloonTip hands on
// to its ShowNotification.
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    public static class TaskbarIconExtensions
    {
        public static void ShowBalloonTip(this TaskbarIcon icon, string title, string message, BalloonIcon symbol)
        {
            icon.ShowNotification(title, message, (NotificationIcon)symbol);
        }
    }
}
