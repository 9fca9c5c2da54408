/*
 * Tests settings that outlast a restart, backup and restore, self-update, menu switches, start
 * with Windows, chat logs and notification filtering. Unlike the other test classes, it uses no
 * server fixture. The app runs through App.Start, App.Run or App.Command on threads, and results
 * are read from the config object, files on disk or the form. The restore and update tests point
 * exePath or dir at a place that cannot start, so the restart at the end fails inside the test;
 * they put the old values back afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace TtCmd.Tests
{
    /// <summary>Settings, backup, updates, start-up, chat logs and notifications.</summary>
    public class SettingsTests
    {
        [Fact]
        public void SettingsSurviveARestartAndOnlyTheirPasswordOpensThem()
        {
            // A config in its own folder with master password "secret", made the app's settings
            // folder before Run starts.
            string dir = Path.Combine(App.Root, "master");
            var first = new SecureConfig(dir, "secret");
            first.Servers.Add(new JObj { { "name", "Home" } });
            first.Set("chat_logs", true);
            App.Set("settingsDir", dir);
            var t = App.Run(() => App.Call("Run", new object[] { new string[0] }));
            // A wrong master password is refused and asked for again.
            App.Type("wrong", "Master password");
            App.Wait("Wrong password.");
            App.Type("secret", "Master password");
            Assert.Equal("Main Menu", App.Prompt());
            var loaded = (SecureConfig)App.Get("config");
            Assert.Equal("Home", ((JObj)loaded.Servers[0]).Str("name"));
            Assert.True(loaded.GetBool("chat_logs"));
            // output_volume is never set here, yet it reads 100.
            Assert.Equal(100, loaded.GetInt("output_volume"));
            App.Stop(t);
        }

        [Fact]
        public void BackupThenRestoreGivesTheSameServers()
        {
            var c = App.Fresh();
            string dir = (string)App.Get("settingsDir"), file = Path.Combine(dir, "b.ttcmdbackup");
            c.Servers.Add(new JObj { { "name", "Home" } });
            // The backup is taken while Home is listed. The list is then emptied and saved, so the
            // restore has something to replace.
            App.Command("/backup " + file).Join();
            App.Wait("Settings backed up");
            c.Servers.Clear();
            c.Save();
            // Restore ends by restarting the program; a program file that cannot start stops it
            // there instead of ending the test run.
            object exePath = App.Get("exePath");
            App.Set("exePath", Path.Combine(dir, "none.exe"));
            var t = App.Command("/restore " + file);
            App.Pick("Yes", "Replace all");
            // Join waits for the whole restore, including the restart that fails.
            t.Join();
            App.Set("exePath", exePath);
            // Read afresh from disk, which shows that the restored file was written.
            var back = new SecureConfig(dir, "PASSWORDLESS_MODE_ACTIVE");
            Assert.True(back.Load());
            Assert.Equal("Home", ((JObj)back.Servers[0]).Str("name"));
        }

        [Fact]
        public void UpdateInstallsTheNewCopyFromAFileFeed()
        {
            string dir = Path.Combine(App.Root, "update"), exe = Path.Combine(dir, "TtCmd.exe");
            string next = Path.Combine(dir, "next.exe"), feed = Path.Combine(dir, "feed.json");
            // The feed's file URI is written to update-feed.txt beside the tested assembly, and
            // the file is deleted in finally.
            string pointer = Path.Combine(Path.GetDirectoryName(typeof(Updater).Assembly.Location), "update-feed.txt");
            Directory.CreateDirectory(dir);
            // A copy of the assembly is the installed program that the update overwrites.
            File.Copy(typeof(Updater).Assembly.Location, exe);
            File.WriteAllText(next, "the new version");
            // The feed offers 99.1.0 with a file URI to next.exe, whose text the installed copy
            // should hold afterwards.
            File.WriteAllText(feed, Json.Write(new JObj { { "version", "99.1.0" }, { "url", new Uri(next).AbsoluteUri } }));
            File.WriteAllText(pointer, new Uri(feed).AbsoluteUri);
            // The restart after the update starts the copy in a folder that does not exist, so it
            // fails there instead of ending the test run.
            object exePath = App.Get("exePath"), home = App.Get("dir");
            App.Set("exePath", exe);
            App.Set("dir", Path.Combine(dir, "none"));
            var t = App.Start();
            try
            {
                App.Type("/update", "Main Menu");
                App.Wait("Downloading version 99.1.0...");
                App.Wait("Updated to 99.1.0. Restarting.");
                // The restart into the missing folder fails, and the app reports it.
                App.Wait("Could not update");
            }
            finally
            {
                File.Delete(pointer);
                App.Set("exePath", exePath);
                App.Set("dir", home);
                App.Stop(t);
            }
            // Checked after Stop: TtCmd.exe now holds next.exe's text.
            Assert.Equal("the new version", File.ReadAllText(exe));
        }

        [Fact]
        public void SettingsItemsAndSwitchesTakeEffect()
        {
            var t = App.Start();
            string sounds = Environment.GetEnvironmentVariable("TT_SOUND_DIR");
            // Counts the .wav files in the folder named by TT_SOUND_DIR, expecting one more for
            // each sound played; a missing folder counts as zero.
            Func<int> played = () => Directory.Exists(sounds) ? Directory.GetFiles(sounds, "*.wav").Length : 0;
            try
            {
                App.Type("/settings", "Main Menu");
                App.Pick("Window title", "Settings");
                App.Type("Desk", "Window title");
                App.Wait("Window title Desk.");
                // Items show the current state, and picking one switches it.
                App.Pick("Remember my channel: on", "Settings");
                App.Wait("Remember my channel off.");
                Assert.Contains(App.Items(), i => i.Text == "Remember my channel: off");
                App.Type("0", "Settings");
                // The title is read from the form on its thread after leaving Settings.
                Assert.Equal("Desk", (string)App.Form.Invoke(new Func<string>(() => App.Form.Text)));
                App.Type("/background off", "Main Menu");
                App.Wait("Background speech off.");
                App.Type("/settings", "Main Menu");
                Assert.Contains(App.Items(), i => i.Text == "Speak messages when ttcmd is in the background: off");
                App.Type("0", "Settings");
                App.Type("/sounds off", "Main Menu");
                App.Wait("Sound effects off.");
                // With sounds off, Play adds no file; with them on, it adds exactly one.
                int before = played();
                Sounds.Play(Sounds.Kind.Join);
                Assert.Equal(before, played());
                App.Type("/sounds on", "Main Menu");
                App.Wait("Sound effects on.");
                Sounds.Play(Sounds.Kind.Join);
                Assert.Equal(before + 1, played());
            }
            finally { App.Stop(t); }
        }

        [Fact]
        public void StartWithWindowsTurnsOnAndOff()
        {
            App.Fresh();
            App.Command("/startup on").Join();
            App.Wait("Start with Windows on.");
            // Checked through Autostart and not only through the app's message.
            Assert.True(Autostart.IsOn());
            App.Command("/startup off").Join();
            App.Wait("Start with Windows off.");
            Assert.False(Autostart.IsOn());
        }

        [Fact]
        public void ChannelMessagesAreLoggedOnlyWhileLogsAreOn()
        {
            var t = App.Start();
            var c = (SecureConfig)App.Get("config");
            // A unique server name gives a log file of its own, named after the server and today's
            // date.
            string server = "logs " + Guid.NewGuid().ToString("N");
            string file = Path.Combine(ChatLog.Folder, server + " " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            // A Session made from the config with only a name and never opened; its Chat lines are
            // logged only while logs are on.
            using (var s = new Session(c, new JObj { { "name", server } }))
            {
                s.Chat("Channel message from Bob: before", null);
                App.Type("/chatlogs on", "Main Menu");
                App.Wait("Chat logs on.");
                s.Chat("Channel message from Bob: during", null);
                App.Type("/chatlogs off", "Main Menu");
                App.Wait("Chat logs off.");
                s.Chat("Channel message from Bob: after", null);
            }
            App.Stop(t);
            // Read after the session is disposed and the app stopped, and deleted before the
            // asserts so a failure leaves no file behind.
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
            // Wants is tested with the window in the background; windowActive is set back in
            // finally.
            App.Set("windowActive", false);
            try
            {
                // By default, direct messages pass and joins do not.
                Assert.True(Notifications.Wants(Sounds.Kind.DirectMessage, "DM from Bob: hi"));
                Assert.False(Notifications.Wants(Sounds.Kind.Join, "Bob joined"));
                var t = App.Command("/notifications");
                // Picking "People joining" switches it on, and Back leaves the menu.
                App.Pick("People joining", "Notifications");
                App.Pick("Back", "Notifications");
                t.Join();
                Assert.True(Notifications.Wants(Sounds.Kind.Join, "Bob joined"));
                // With the main notifications switch off, even direct messages are blocked.
                c.Set("notifications", false);
                Assert.False(Notifications.Wants(Sounds.Kind.DirectMessage, "DM from Bob: hi"));
            }
            finally { App.Set("windowActive", true); }
        }
    }
}
