using System;
using System.IO;
using Xunit;

namespace TtCmd.Tests
{
    /// <summary>Settings, backup, updates, start-up, chat logs and notifications (issue 4).</summary>
    public class SettingsTests
    {
        [Fact]
        public void SettingsSurviveARestartAndOnlyTheirPasswordOpensThem()
        {
            string dir = Path.Combine(App.Root, "master");
            var first = new SecureConfig(dir, "secret");
            first.Servers.Add(new JObj { { "name", "Home" } });
            first.Set("chat_logs", true);
            App.Set("settingsDir", dir);
            var t = App.Run(() => App.Call("Run", new object[] { new string[0] }));
            App.Type("wrong", "Master password");
            App.Wait("Wrong password.");
            App.Type("secret", "Master password");
            Assert.Equal("Main Menu", App.Prompt());
            var loaded = (SecureConfig)App.Get("config");
            Assert.Equal("Home", ((JObj)loaded.Servers[0]).Str("name"));
            Assert.True(loaded.GetBool("chat_logs"));
            Assert.Equal(100, loaded.GetInt("output_volume"));
            App.Stop(t);
        }

        [Fact]
        public void BackupThenRestoreGivesTheSameServers()
        {
            var c = App.Fresh();
            string dir = (string)App.Get("settingsDir"), file = Path.Combine(dir, "b.ttcmdbackup");
            c.Servers.Add(new JObj { { "name", "Home" } });
            App.Command("/backup " + file).Join();
            App.Wait("Settings backed up");
            c.Servers.Clear();
            c.Save();
            // Restore ends by restarting the program; a program file that cannot start stops it
            // there instead of ending the test run.
            object exe = App.Get("exePath");
            App.Set("exePath", Path.Combine(dir, "none.exe"));
            var t = App.Command("/restore " + file);
            App.Pick("Yes", "Replace all");
            t.Join();
            App.Set("exePath", exe);
            var back = new SecureConfig(dir, "PASSWORDLESS_MODE_ACTIVE");
            Assert.True(back.Load());
            Assert.Equal("Home", ((JObj)back.Servers[0]).Str("name"));
        }

        [Fact]
        public void AnUpdateOnAFileFeedIsInstalledOverACopy()
        {
            string dir = Path.Combine(App.Root, "update"), exe = Path.Combine(dir, "TtCmd.exe");
            string next = Path.Combine(dir, "next.exe"), feed = Path.Combine(dir, "feed.json");
            string pointer = Path.Combine(Path.GetDirectoryName(typeof(Updater).Assembly.Location), "update-feed.txt");
            Directory.CreateDirectory(dir);
            File.Copy(typeof(Updater).Assembly.Location, exe);
            File.WriteAllText(next, "the new version");
            File.WriteAllText(feed, Json.Write(new JObj { { "version", "99.1.0" }, { "url", new Uri(next).AbsoluteUri } }));
            File.WriteAllText(pointer, new Uri(feed).AbsoluteUri);
            try
            {
                Assert.True(Updater.Available);
                var found = Updater.Check();
                Assert.Equal(new Version(99, 1, 0), found.Value.Item1);
                Updater.Install(found.Value.Item2, exe, Path.Combine(dir, "old"));
            }
            finally { File.Delete(pointer); }
            Assert.Equal("the new version", File.ReadAllText(exe));
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "old"), "TtCmd.exe.*.old"));
        }

        [Fact]
        public void StartWithWindowsTurnsOnAndOff()
        {
            App.Fresh();
            App.Command("/startup on").Join();
            App.Wait("Start with Windows on.");
            Assert.True(Autostart.IsOn());
            App.Command("/startup off").Join();
            App.Wait("Start with Windows off.");
            Assert.False(Autostart.IsOn());
        }

        [Fact]
        public void ChannelMessagesAreLoggedOnlyWhileLogsAreOn()
        {
            var c = App.Fresh();
            ChatLog.Enabled = () => c.GetBool("chat_logs");
            string server = "logs " + Guid.NewGuid().ToString("N");
            string file = Path.Combine(ChatLog.Folder, server + " " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            using (var s = new Session(c, new JObj { { "name", server } }))
            {
                s.Chat("Channel message from Bob: before", null);
                App.Command("/chatlogs on").Join();
                s.Chat("Channel message from Bob: during", null);
                App.Command("/chatlogs off").Join();
                s.Chat("Channel message from Bob: after", null);
            }
            string log = File.ReadAllText(file);
            File.Delete(file);
            Assert.DoesNotContain("before", log);
            Assert.Contains("Channel message from Bob: during", log);
            Assert.DoesNotContain("after", log);
        }

        [Fact]
        public void NotificationSwitchesDecideWhatWantsLetsThrough()
        {
            var c = App.Fresh();
            App.Call("SetupNotifications");
            App.Set("windowActive", false);
            try
            {
                Assert.True(Notifications.Wants(Sounds.Kind.DirectMessage, "DM from Bob: hi"));
                Assert.False(Notifications.Wants(Sounds.Kind.Join, "Bob joined"));
                var t = App.Command("/notifications");
                App.Pick("People joining", "Notifications");
                App.Pick("Back", "Notifications");
                t.Join();
                Assert.True(Notifications.Wants(Sounds.Kind.Join, "Bob joined"));
                Notifications.Print(Sounds.Kind.Join, "Bob joined the channel");
                App.Wait("Bob joined the channel");
                c.Set("notifications", false);
                Assert.False(Notifications.Wants(Sounds.Kind.DirectMessage, "DM from Bob: hi"));
            }
            finally { App.Set("windowActive", true); }
        }
    }
}
