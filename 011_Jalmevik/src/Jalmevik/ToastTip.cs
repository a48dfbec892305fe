using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;

namespace Jalmevik
{
    /// <summary>
    /// Short message over the main window that goes away by itself (about 2 s, or 3.5 s when not
    /// short).
    /// </summary>
    public static class ToastTip
    {
        static WindowNotificationManager __manager = null;

        public static void Show(string text, bool isShort)
        {
            Dispatcher.UIThread.Post(() =>
            {
                var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                if (window == null) return;
                __manager ??= new WindowNotificationManager(window) { Position = NotificationPosition.BottomCenter, MaxItems = 1 };
                __manager.Show(new Notification(null, text, NotificationType.Information, TimeSpan.FromSeconds(isShort ? 2 : 3.5)));
            });
        }
    }
}
