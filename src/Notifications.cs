using System;
using System.Drawing;
using System.Windows.Forms;

namespace TtCmd
{
    // Prints an event and, when wanted, shows it as a balloon from a notification-area icon.
    // It plays no sound; callers do.
    internal static class Notifications
    {
        public static Func<string> WindowName = () => "ttcmd";
        public static Func<Sounds.Kind, string, bool> Wants = (kind, text) => false;
        private static NotifyIcon icon;

        public static void Print(Sounds.Kind kind, string text)
        {
            Out.Print(text);
            if (!Wants(kind, text)) return;
            // The icon lives on the window's thread, which pumps its messages.
            Form window = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            try { window?.BeginInvoke(new Action(() => Show(text))); } catch { }
        }

        private static void Show(string text)
        {
            icon?.Dispose();
            string title = WindowName();
            // The icon's text holds at most 63 characters.
            icon = new NotifyIcon { Icon = SystemIcons.Application, Text = title.Length > 63 ? title.Substring(0, 63) : title, Visible = true };
            icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
            // The icon goes once its balloon has had its time, so none is left behind.
            NotifyIcon shown = icon;
            var timer = new Timer { Interval = 6000 };
            timer.Tick += (_, __) =>
            {
                timer.Dispose();
                shown.Dispose();
                if (icon == shown) icon = null;
            };
            timer.Start();
        }
    }
}
