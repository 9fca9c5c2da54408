using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BearWare;

namespace TtCmd
{
    static partial class Program
    {
        // The build identity of a program file: its version and a hash of its contents.
        static string ArtifactInfo(string path)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
                return FileVersionInfo.GetVersionInfo(path).FileVersion + " " + Convert.ToBase64String(sha.ComputeHash(file));
        }

        internal static string SettingsDir { get { return settingsDir; } }

        // True once this process has installed an update itself.
        static bool Updated() { return Updater.Installed; }

        // A short state shown after the title of the window.
        static void Status(string text)
        {
            form.SetTitle((config == null ? "ttcmd" : S.Str("window_title", "ttcmd")) + " - " + text);
        }

        // The account form's rights editor: Done gives the rights, Cancel null.
        static UserRight? RightsMenu(UserAccount a)
        {
            UserRight rights = a.uUserRights;
            var fields = RightList.Select((r, i) => Bool("r" + i, r.text, () => (rights & r.r) != 0,
                v => rights = v ? rights | r.r : rights & ~r.r)).ToList();
            return Form("Rights", fields, new List<(string, string)> { ("0", "Done"), ("cancel", "Cancel") }) == "0"
                ? rights : (UserRight?)null;
        }
    }
}
