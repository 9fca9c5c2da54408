using Microsoft.Win32;

namespace TtCmd
{
    // Start with Windows, through the current user's Run key.
    internal static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "ttcmd";

        public static bool IsOn()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key?.GetValue(Name) != null;
        }

        public static void Set(bool on, string exePath)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) key.SetValue(Name, "\"" + exePath + "\"");
                else key.DeleteValue(Name, false);
            }
        }

        // At start, an existing entry is pointed at this copy of the program.
        public static void Refresh(string exePath)
        {
            try { if (IsOn()) Set(true, exePath); } catch { }
        }
    }
}
