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
            if (icon == null)
            {
                icon = new NotifyIcon { Icon = SystemIcons.Application };
                // The icon goes again once its balloon has been seen.
                icon.BalloonTipClosed += (_, __) => icon.Visible = false;
                icon.BalloonTipClicked += (_, __) => icon.Visible = false;
            }
            string title = WindowName();
            // The icon's text holds at most 63 characters.
            icon.Text = title.Length > 63 ? title.Substring(0, 63) : title;
            icon.Visible = true;
            icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
        }
    }
}
