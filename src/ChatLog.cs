using System;
using System.Diagnostics;
using System.IO;

namespace TtCmd
{
    // Chat lines kept in a text file per server and day, in a logs folder under the settings folder.
    internal static class ChatLog
    {
        public static Func<bool> Enabled = () => false;
        internal static string Folder { get { return Path.Combine(Program.SettingsDir, "logs"); } }
        private static readonly object gate = new object();

        public static void Write(string serverName, string line)
        {
            if (!Enabled()) return;
            DateTime now = DateTime.Now;
            string name = string.Join("_", (serverName ?? "").Split(Path.GetInvalidFileNameChars()));
            // A log that cannot be written never stops the chat.
            try
            {
                lock (gate)
                {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(Path.Combine(Folder, name + " " + now.ToString("yyyy-MM-dd") + ".txt"),
                        now.ToString("HH:mm:ss") + " " + line + Environment.NewLine);
                }
            }
            catch { }
        }

        // Opens the folder with the system's file manager; throws when it cannot.
        public static void OpenFolder()
        {
            Directory.CreateDirectory(Folder);
            Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
        }
    }
}
