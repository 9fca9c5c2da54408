using System;
using System.IO;
using System.Net;

namespace TtCmd
{
    // Updates from a feed: a small JSON of the newest version and its download address. The
    // feed's address is kept in update-feed.txt beside the program.
    internal static class Updater
    {
        public static readonly Version Current = typeof(Updater).Assembly.GetName().Version;
        private static string FeedFile
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(Updater).Assembly.Location), "update-feed.txt"); }
        }
        public static bool Available { get { return File.Exists(FeedFile); } }
        // Set once this process has put an update in place itself.
        internal static volatile bool Installed;

        // The newest version and its download address when newer than this one, else null.
        public static (Version, string)? Check()
        {
            string text;
            using (var web = new WebClient()) text = web.DownloadString(File.ReadAllText(FeedFile).Trim());
            if (!(Json.Parse(text) is JObj feed)) return null;
            Version.TryParse(feed.Str("version"), out Version latest);
            return latest != null && latest > Current ? (latest, feed["url"] as string) : ((Version, string)?)null;
        }

        // Downloads the new copy, moves the running one aside (RemoveOldVersions cleans up what
        // is left) and puts the new one in its place.
        public static void Install(string url, string exePath, string oldFolder)
        {
            string download = exePath + ".download";
            using (var web = new WebClient()) web.DownloadFile(url, download);
            Installed = true;
            // A running program can be renamed where it is, though not always moved elsewhere.
            string aside = exePath + "." + DateTime.Now.Ticks + ".old";
            File.Move(exePath, aside);
            try { File.Move(download, exePath); }
            catch { File.Move(aside, exePath); Installed = false; throw; }
            try
            {
                Directory.CreateDirectory(oldFolder);
                File.Move(aside, Path.Combine(oldFolder, Path.GetFileName(aside)));
            }
            catch { }
        }
    }
}
