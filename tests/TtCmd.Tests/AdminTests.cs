/*
 * End-to-end checks of the program's admin features, driven through App. Each test connects with
 * App.Connect, logged in as admin unless it names another account, then types commands, picks menu
 * items at the prompts they open, and waits for output lines. In its finally block each test hands
 * the returned thread to App.Stop so the next test finds no program running. The class fixture
 * shares one server among all these tests, so every test uses account and channel names that no
 * other test here uses. Helpers add accounts as the admin would, check logins from a separate
 * Session, make channels and write test files.
 */
using System;
using System.IO;
using System.Linq;
using BearWare;
using Xunit;

namespace TtCmd.Tests
{
    /// <summary>Files, bans, accounts, server settings and statistics.</summary>
    public class AdminTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// The one server process shared by every test in the class; App.Connect and App.Server
        /// read its Port.
        /// </summary>
        readonly ServerFixture server;
        public AdminTests(ServerFixture server) { this.server = server; }

        // An account made as the admin makes one.
        static void Account(string name)
        {
            // The password is always "pw" plus the name, which LogsIn and the App.Connect and
            // App.Other calls below rely on; Type first waits for a prompt, so the program must be
            // waiting for input.
            App.Type("/addaccount " + name + " pw" + name);
            App.Wait("Added account " + name + ".");
        }

        // Whether the person can log in (and join the channel), as another copy of the program would.
        bool LogsIn(string name, string channel = "")
        {
            // A settings folder of its own, named by a new GUID, so this Session shares nothing
            // with the program's config; it is saved before the Session is built on it, as
            // App.Other does.
            var c = new SecureConfig(Path.Combine(App.Root, Guid.NewGuid().ToString("N")), "x");
            c.Save();
            using (var s = new Session(c, App.Server(server, name, "pw" + name)))
            {
                // Open is false when the server refuses the login, which is how a server ban shows
                // up here.
                if (!s.Open())
                    return false;
                // Before a join is tried, waits until the server has put the user in a channel;
                // Until gives up after 300 polls of 20 ms, about 6 seconds.
                App.Until(() => s.Tt.GetMyChannelID() > 0);
                // An empty channel name means logging in is enough; otherwise Value throws if
                // FindChannel does not know the name. Disposing the Session at the end of the
                // using block ends this login.
                return channel == "" || s.Join(s.FindChannel(channel).Value, "");
            }
        }

        // A permanent channel under root, made as the admin's program would send it.
        static int Channel(string name, long quota = 0)
        {
            // Made through the program's own Session (Program.session), so the admin who is logged
            // in owns the request.
            var s = App.Session;
            var ch = new Channel { nParentID = s.Tt.GetRootChannelID(), szName = name, nMaxUsers = 100, nDiskQuota = quota, uChannelType = ChannelType.CHANNEL_PERMANENT };
            // Run wraps the SDK call and returns its result, which must be true for the request to
            // have been sent.
            Assert.True(s.Run(() => s.Tt.DoMakeChannel(ch)));
            // The new ID only exists once the server's reply has come back, so the test polls
            // before reading it.
            App.Until(() => s.FindChannel(name) != null);
            return s.FindChannel(name).Value;
        }

        static string Temp(string name, int bytes)
        {
            // Files go under App.Root, the temp folder for this test process.
            string path = Path.Combine(App.Root, name);
            // The byte cast wraps, so the content is 0..255 over and over; any change in a round
            // trip shows up in the byte comparison.
            File.WriteAllBytes(path, Enumerable.Range(0, bytes).Select(i => (byte)i).ToArray());
            return path;
        }

        [Fact]
        public void FilesUploadDownloadAndDelete()
        {
            var t = App.Connect(server);
            string file = Temp("notes.txt", 40000), got = null;
            try
            {
                App.Type("/upload " + file);
                App.Wait("Uploading notes.txt.");
                App.Wait("Uploaded notes.txt.");
                App.Type("/files");
                // 40000 bytes shows as 39 KB: 40000 / 1024 = 39.06, listed as a whole number.
                // Picking the file starts its download.
                App.Pick("notes.txt, 39 KB, from admin", "Files in root channel");
                string line = App.Wait("Downloaded notes.txt to ");
                // DownloadsFolder is a private Program method reached by reflection; the newest
                // file that matches is taken because the pattern also matches other names that
                // begin with notes.
                got = Directory.GetFiles((string)App.Call("DownloadsFolder"), "notes*.txt").OrderBy(File.GetLastWriteTime).Last();
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(got));
                // The output line must name the folder the file really landed in.
                Assert.Contains(Path.GetDirectoryName(got), line);
                // Deleting is answered as DeletePrefix plus the item's key, as the delete key on
                // that item would send; the key is looked up by the item's text because it is not
                // known in advance.
                App.Type(MainForm.DeletePrefix + App.Items().First(i => i.Text.StartsWith("notes.txt")).Value, "Files in root channel");
                App.Type("yes", "Delete notes.txt from the channel?");
                App.Wait("Deleted notes.txt.");
                App.Wait("No files in root channel.");
            }
            finally
            {
                // Only the downloaded copy is removed; the uploaded source stays under App.Root.
                if (got != null) File.Delete(got);
                App.Stop(t);
            }
        }

        [Fact]
        public void UploadOverTheQuotaFailsAndCancelStopsADownload()
        {
            var t = App.Connect(server);
            try
            {
                // A quota of 10000 on the channel against a 20000-byte file, so the upload must be
                // refused.
                int small = Channel("Small", 10000);
                App.Type("/join Small");
                App.Wait("Joined Small");
                App.Type("/upload " + Temp("big.bin", 20000));
                App.Wait("Error: The channel's disk quota has no room for the file");
                App.Wait("Upload of big.bin failed.");
                // The server must not have kept any part of the refused file in Small.
                App.Session.Tt.GetChannelFiles(small, out var none);
                Assert.Empty(none);

                App.Type("/join /");
                App.Wait("Joined root channel");
                // Two million bytes, so the download is still running when /cancel arrives.
                App.Type("/upload " + Temp("huge.bin", 2000000));
                App.Wait("Uploaded huge.bin.");
                App.Type("/files");
                App.Pick("huge.bin", "Files in root channel");
                App.Wait("Downloading huge.bin.");
                // Program.transfers, read by reflection; polling under a lock on it waits until
                // the download is really listed, so /cancel has something to stop.
                var transfers = (System.Collections.IDictionary)App.Get("transfers");
                App.Until(() => { lock (transfers) return transfers.Count > 0; });
                App.Type("/cancel", "Files in root channel");
                App.Wait("Cancelled download of huge.bin.");
                // A cancelled download leaves no partial file behind.
                Assert.Empty(Directory.GetFiles((string)App.Call("DownloadsFolder"), "huge*.bin"));
                // A second cancel finds no transfer and says so.
                App.Type("/cancel", "Files in root channel");
                App.Wait("Nothing is uploading or downloading.");
                App.Type("/deletefile huge.bin", "Files in root channel");
                App.Type("yes", "Delete huge.bin from the channel?");
                App.Wait("Deleted huge.bin.");
            }
            finally
            {
                App.Stop(t);
            }
        }

        [Fact]
        public void OnlyTheUploaderOrAnOperatorDeletesAFile()
        {
            // As admin, makes both accounts, then reconnects as kay, who is a normal account.
            var t = App.Connect(server);
            Account("kay");
            Account("lee");
            App.Stop(t);
            t = App.Connect(server, "kay", "pwkay");
            // lee is a second Session placed in the root channel, beside kay.
            var lee = App.Other(server, "lee", "pwlee", "/");
            try
            {
                App.Until(() => lee.Tt.GetMyChannelID() > 0);
                // lee sends the file straight through the SDK, since lee is not the program under
                // test.
                Assert.True(lee.Run(() => lee.Tt.DoSendFile(lee.Tt.GetMyChannelID(), Temp("lee.txt", 10))));
                App.Wait("lee added the file lee.txt");
                App.Type("/deletefile lee.txt");
                // kay did not upload lee.txt and is no operator, so the program refuses before
                // asking.
                App.Wait("You can only delete files you uploaded, unless you are an operator or admin.");
                App.Type("/upload " + Temp("kay.txt", 10));
                App.Wait("Uploaded kay.txt.");
                // A partial name is enough; the confirmation shows it matched kay.txt.
                App.Type("/deletefile kay");
                App.Type("yes", "Delete kay.txt from the channel?");
                App.Wait("Deleted kay.txt.");
            }
            finally
            {
                // lee is disposed before the program stops, in every outcome.
                lee.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void ServerBanAddedInTheMenuKeepsThemOutUntilDeleted()
        {
            var t = App.Connect(server);
            Account("mallory");
            try
            {
                App.Type("/bans");
                App.Pick("Add a ban", "Server bans, none");
                App.Pick("Who", "Ban from the server");
                App.Type("mallory", "Who");
                App.Type("save", "Ban from the server");
                App.Wait("Banned mallory.");
                // mallory's separate login must fail; the refusal then shows up among the output
                // lines.
                Assert.False(LogsIn("mallory"));
                App.Wait("Error: You are banned from this server");
                // The menu title now counts one ban and offers the delete key.
                App.Pick("mallory, by username", "Server bans, 1, Delete unbans");
                App.Pick("Details", "mallory");
                App.Wait("Banned by username from the server.");
                // The ban is removed by typing the delete key on item b0, the one entry listed.
                App.Type(MainForm.DeletePrefix + "b0", "Server bans, 1");
                App.Type("yes", "Unban mallory?");
                App.Wait("Unbanned mallory.");
                // With the ban gone, the list is back to none, and mallory's login works again.
                Assert.Equal("Server bans, none", App.Prompt());
                Assert.True(LogsIn("mallory"));
            }
            finally
            {
                App.Stop(t);
            }
        }

        [Fact]
        public void ChannelBanByAddressAndUnbanByCommand()
        {
            var t = App.Connect(server);
            Account("nina");
            try
            {
                Channel("Den");
                App.Type("/join Den");
                App.Wait("Joined Den");
                App.Type("/channelbans");
                App.Pick("Add a ban", "Bans in Den, none");
                App.Pick("Ban by: username", "Ban from Den");
                App.Pick("Who", "Ban from Den");
                App.Type("127.0.0.1", "Who");
                App.Type("save", "Ban from Den");
                App.Wait("Banned 127.0.0.1.");
                Assert.Equal("Bans in Den, 1, Delete unbans", App.Prompt());
                Assert.Equal("127.0.0.1, in /Den/", App.Items()[0].Text);
                // A channel ban does not stop the server login, only joining Den.
                Assert.True(LogsIn("nina"));
                Assert.False(LogsIn("nina", "Den"));
                // /unban is typed while the bans menu is showing, and it still asks for
                // confirmation.
                App.Type("/unban 127.0.0.1", "Bans in Den, 1");
                App.Type("yes", "Unban 127.0.0.1?");
                App.Wait("Unbanned 127.0.0.1.");
                Assert.True(LogsIn("nina", "Den"));
            }
            finally
            {
                App.Stop(t);
            }
        }

        [Fact]
        public void AccountMadeInTheFormWithRightsThenShownAndDeleted()
        {
            var t = App.Connect(server);
            try
            {
                App.Type("/accounts");
                // Typed text that is no item leaves the menu where it was.
                App.Type("olga", "Accounts, ");
                App.Pick("Add an account", "Accounts, ");
                App.Pick("Username", "New account");
                App.Type("olga", "Username");
                App.Pick("Password", "New account");
                App.Type("pwolga", "Password");
                App.Pick("Rights", "New account");
                // Picking a right flips it; the count of rights shown below changes with it.
                App.Pick("Kick people: no", "Rights");
                App.Pick("Done", "Rights");
                // Items reads the menu list directly and does not wait, so Prompt first waits for
                // the form to show again.
                App.Prompt();
                Assert.Contains(App.Items(), i => i.Text == "Rights: 14 of 24");
                // The limit is typed in kbps and kept in bits per second.
                App.Pick("Audio bitrate limit: none", "New account");
                App.Type("64", "Audio bitrate limit, 0 to 1000");
                App.Prompt();
                Assert.Contains(App.Items(), i => i.Text == "Audio bitrate limit: 64 kbps");
                App.Pick("Add account", "New account");
                App.Wait("Added account olga.");
                App.Prompt();
                Assert.Contains(App.Items(), i => i.Text == "olga");
                // Answers the Accounts menu with 0 before the next command is typed.
                App.Type("0", "Accounts, ");
                App.Type("/accountinfo olga");
                App.Wait("olga, normal account.");
                // Wait returns the whole Rights line, which must include the right that was turned
                // on.
                Assert.Contains("Kick people", App.Wait("Rights: "));
                App.Wait("Audio limit 64 kbps.");
                Assert.True(LogsIn("olga"));
                App.Type("/deleteaccount olga");
                App.Type("yes", "Delete the account olga?");
                App.Wait("Deleted account olga.");
                // After deletion, the same login must fail.
                Assert.False(LogsIn("olga"));
            }
            finally
            {
                App.Stop(t);
            }
        }

        [Fact]
        public void RenamedAccountWithOperatorChannelKeepsOnlyTheNewName()
        {
            var t = App.Connect(server);
            Account("pete");
            try
            {
                int stage = Channel("Stage");
                App.Type("/editaccount pete");
                // Makes pete an operator in Stage before the rename, so the test can see whether
                // the rename keeps it.
                App.Pick("Operator in channels: 0 channels", "Account pete");
                App.Pick("Stage", "Operator in channels");
                App.Pick("Done", "Operator in channels");
                App.Pick("Username: pete", "Account pete");
                App.Type("peter", "Username");
                App.Pick("Save changes", "Account pete");
                // Saving the renamed account is reported as adding the account under its new name.
                App.Wait("Added account peter.");
                // The old name no longer logs in.
                Assert.False(LogsIn("pete"));
                var c = new SecureConfig(Path.Combine(App.Root, Guid.NewGuid().ToString("N")), "x");
                c.Save();
                // The password stays pwpete; the server entry names Stage, so this Session joins
                // it on connect.
                using (var s = new Session(c, App.Server(server, "peter", "pwpete", "Stage")))
                {
                    Assert.True(s.Open());
                    // The server marks peter as operator in Stage, so the operator channel moved
                    // to the new name.
                    App.Until(() => s.Tt.IsChannelOperator(s.Tt.GetMyUserID(), stage));
                }
            }
            finally
            {
                App.Stop(t);
            }
        }

        [Fact]
        public void ANormalAccountIsRefusedTheAdminCommands()
        {
            var t = App.Connect(server);
            Account("quinn");
            App.Stop(t);
            // quinn, a normal account, is logged in in place of admin for the checks below.
            t = App.Connect(server, "quinn", "pwquinn");
            try
            {
                App.Type("/accounts");
                App.Wait("Only server admins can see and change accounts.");
                App.Type("/accountinfo admin");
                App.Wait("Only server admins can see and change accounts.");
                App.Type("/bans");
                // /bans is refused with its own message, not the accounts one.
                App.Wait("Your account cannot use /bans on this server.");
            }
            finally
            {
                App.Stop(t);
            }
        }

        [Fact]
        public void ServerSettingsAreSavedToDisk()
        {
            var t = App.Connect(server);
            // ServerFixture started the server with its state folder at App.Root/server-<port>, so
            // this is the file it writes.
            string state = Path.Combine(App.Root, "server-" + server.Port, "state.xml");
            try
            {
                App.Type("/server");
                App.Pick("Server name", "Server settings");
                App.Type("Test Hall", "Server name");
                App.Type("save", "Server settings");
                App.Wait("Server settings saved.");
                // With automatic saving on, saving the form writes the new name to disk at once.
                Assert.Contains("Test Hall", File.ReadAllText(state));

                App.Type("/server");
                // Picking the item turns automatic saving off, as its label shows it is on.
                App.Pick("Save changes to disk automatically: yes", "Server settings");
                App.Pick("Server name", "Server settings");
                App.Type("Night Hall", "Server name");
                App.Type("save", "Server settings");
                App.Wait("Server settings changed. Save them to disk to keep them after a restart.");
                // With automatic saving off, the change is held but not yet in the file.
                Assert.DoesNotContain("Night Hall", File.ReadAllText(state));
                App.Pick("Save the server's settings to disk now", "Server settings");
                App.Wait("Server settings saved to disk.");
                Assert.Contains("Night Hall", File.ReadAllText(state));
                // Leaves the settings form without making further changes.
                App.Pick("Cancel", "Server settings");
            }
            finally
            {
                App.Stop(t);
            }
        }

        [Fact]
        public void StatsAfterVoiceHasFlowed()
        {
            var t = App.Connect(server);
            Account("rita");
            var rita = App.Other(server, "rita", "pwrita", "/");
            try
            {
                App.Type("/stats");
                App.Wait("No voice received yet in your channel.");
                // rita starts her audio and sends voice on her own Session.
                rita.InitAudio();
                rita.SyncTransmission();
                var s = App.Session;
                int id = 0;
                // Users gives structs, so FirstOrDefault yields an nUserID of 0 until rita is
                // seen; the loop waits for a real ID.
                App.Until(() => (id = s.Users().FirstOrDefault(u => u.szUsername == "rita").nUserID) > 0);
                // More than 10 voice packets received, so the statistics have something to report.
                App.Until(() => { var us = new UserStatistics(); s.Tt.GetUserStatistics(id, ref us); return us.nVoicePacketsRecv > 10; });
                App.Type("/stats");
                Assert.Matches(@"^Ping \d+ milliseconds, over TCP \d+ milliseconds\.$", App.Wait("Ping "));
                // Receiving and voice-in must start with a nonzero digit, so they cannot read 0.
                Assert.Matches(@"^Now: sending [\d.]+ kbps, receiving [1-9][\d.]* kbps; voice [\d.]+ kbps out, [1-9][\d.]* kbps in\.$", App.Wait("Now: "));
                App.Wait("Since connecting: sent ");
                // No packet was lost from rita.
                App.Wait("Voice packets lost: rita 0%.");
            }
            finally
            {
                rita.Dispose();
                App.Stop(t);
            }
        }
    }
}
