/*
 * Tests the saved-server list, connecting and reconnecting, the notification-area icon and the
 * input line's history by driving the app's menus and commands. Most tests take a config from
 * App.Fresh, add entries built by Entry, and run MainMenu or RunSession on a thread that the
 * finally block stops. Results are checked by reading the settings back from disk through Reloaded
 * and Saved, so an assertion holds only if the app saved the change. Key and InputText reach
 * MainForm's non-public input box and key handlers through reflection, on the form's thread
 * through Invoke.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BearWare;
using Xunit;

namespace TtCmd.Tests
{
    /// <summary>Saved servers, connecting and reconnecting, the notification area and the input line.</summary>
    public class ServerListTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Matches public and non-public instance members, so MainForm fields and handlers that
        /// aren't public can be reached.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        readonly ServerFixture server;
        public ServerListTests(ServerFixture server) { this.server = server; }

        /// <summary>
        /// A server entry for the admin account on localhost. The one port goes into both tcp and
        /// udp as long, so Entry("Drop", port) saves the same number twice. Typing "/" for the root
        /// channel saves an empty channel, which is this default.
        /// </summary>
        static JObj Entry(string name, int port = 10333, string channel = "")
        {
            return new JObj { { "name", name }, { "host", "127.0.0.1" }, { "tcp", (long)port }, { "udp", (long)port },
                { "user", "admin" }, { "pass", "adminpass" }, { "enc", false }, { "channel", channel }, { "channel_pass", "" } };
        }

        /// <summary>
        /// Opens the settings file again from the app's settings folder, with the fixed password
        /// string that the backup test also uses to read the app's file. Load must succeed, so a
        /// missing or unreadable file fails the test here.
        /// </summary>
        static SecureConfig Reloaded()
        {
            var c = new SecureConfig((string)App.Get("settingsDir"), "PASSWORDLESS_MODE_ACTIVE");
            Assert.True(c.Load());
            return c;
        }

        /// <summary>
        /// The server at index i as stored on disk, not as held in memory.
        /// </summary>
        static JObj Saved(int i) { return (JObj)Reloaded().Servers[i]; }

        /// <summary>
        /// Runs MainMenu on its own thread so the test can type into it; App.Stop ends the returned
        /// thread.
        /// </summary>
        static Thread MainMenu() { return App.Run(() => App.Call("MainMenu")); }

        // A permanent channel in the root, made by a session already in; returns its id.
        static int Permanent(Session s, string name)
        {
            // Fails the test if the server refuses the channel; the id is then looked up by path,
            // so "Hall" gives "/Hall/".
            Assert.True(s.Run(() => s.Tt.DoMakeChannel(new Channel
            {
                nParentID = s.Tt.GetRootChannelID(), szName = name, nMaxUsers = 10, uChannelType = ChannelType.CHANNEL_PERMANENT,
            })));
            return s.Tt.GetChannelIDFromPath("/" + name + "/");
        }

        /// <summary>
        /// Kills a test server and waits for it to exit. Any exception, such as the process having
        /// exited already, is swallowed so that cleanup in finally does not throw.
        /// </summary>
        static void Kill(Process p) { try { p.Kill(); p.WaitForExit(); } catch (Exception) { } }

        // A key pressed on the input line or the menu, as the window gets it.
        static void Key(Keys key, string text = null, bool onMenu = false)
        {
            // App.Prompt is called first so the key arrives while a prompt is waiting.
            App.Prompt();
            // Runs on the form's thread because WinForms controls may only be touched there. Any
            // text is set first, as if typed, and then the key handler is called with the key.
            App.Form.Invoke(new Action(() =>
            {
                var input = (TextBox)typeof(MainForm).GetField("input", Any).GetValue(App.Form);
                if (text != null) input.Text = text;
                // MenuKeyDown handles keys on a menu and InputKeyDown handles keys on the input
                // line.
                typeof(MainForm).GetMethod(onMenu ? "MenuKeyDown" : "InputKeyDown", Any).Invoke(App.Form, new object[] { input, new KeyEventArgs(key) });
            }));
        }

        static string InputText()
        {
            // Reads the input box text on the form's thread, in the same way Key reaches it.
            return (string)App.Form.Invoke(new Func<string>(() => ((TextBox)typeof(MainForm).GetField("input", Any).GetValue(App.Form)).Text));
        }

        [Fact]
        public void AddServerAsksEachDetailAndKeepsNothingUnfinished()
        {
            var c = App.Fresh();
            var t = MainMenu();
            try
            {
                // Choice 2 on the main menu asks each detail of a new server in turn.
                App.Type("2", "Main Menu");
                App.Type("Local", "Server name");
                App.Type("127.0.0.1", "Host");
                // An empty port takes the default, which is saved as 10333 for both tcp and udp.
                App.Type("", "Port");
                App.Type("me", "Username");
                App.Type("pw", "Password");
                App.Type("/Lobby/", "Channel to join");
                App.Type("lobbypw", "Channel password");
                App.Wait("Added Local.");
                var s = Saved(0);
                // The check reads the file on disk, so the entry was saved as soon as it was
                // added.
                Assert.Equal(new object[] { "127.0.0.1", 10333, 10333, "me", "pw", "/Lobby/", "lobbypw" },
                    new object[] { s.Str("host"), s.Int("tcp"), s.Int("udp"), s.Str("user"), s.Str("pass"), s.Str("channel"), s.Str("channel_pass") });
                // A port that is not a number, or Escape part way, keeps nothing.
                App.Type("/addserver", "Main Menu");
                App.Type("Bad", "Server name");
                App.Type("h", "Host");
                App.Type("ten", "Port");
                App.Wait("That is not a port number.");
                App.Type("2", "Main Menu");
                App.Type("Gone", "Server name");
                // Backing out at Host ends the questions and returns to the Main Menu.
                App.Type(null, "Host");
                Assert.Equal("Main Menu", App.Prompt());
                // Only Local is kept, both in memory and on disk.
                Assert.Single(c.Servers);
                Assert.Single(Reloaded().Servers);
            }
            finally { App.Stop(t); }
        }

        [Fact]
        public void EditServerChangesEachDetailAndSlashMeansTheRootChannel()
        {
            var c = App.Fresh();
            c.Servers.Add(Entry("Test"));
            // Saved before the menu starts, so the app finds Test in the file.
            c.Save();
            var t = MainMenu();
            try
            {
                // 3 opens Manage Servers and 1 picks Test, the only entry. 1 in its edit menu
                // renames it, and the menu title then follows the new name.
                App.Type("3", "Main Menu");
                App.Type("1", "Manage Servers");
                App.Type("1", "Edit Test");
                App.Type("Home", "New name");
                App.Type("3", "Edit Home");
                // A port that is not a number is refused and the old one kept; 20000 then sets
                // both tcp and udp, as the check below shows.
                App.Type("port", "New port");
                App.Wait("That is not a port number.");
                App.Type("3", "Edit Home");
                App.Type("20000", "New port");
                // 6 switches encryption, which Entry saved as off.
                App.Type("6", "Edit Home");
                App.Wait("Encryption on.");
                // 7 asks for the channel and then its password.
                App.Type("7", "Edit Home");
                App.Type("/Lobby/", "Channel to join");
                App.Type("pw", "Channel password");
                App.Type("0", "Edit Home");
                App.Type("0", "Manage Servers");
                var s = Saved(0);
                Assert.Equal(new object[] { "Home", 20000, 20000, true, "/Lobby/", "pw" },
                    new object[] { s.Str("name"), s.Int("tcp"), s.Int("udp"), s.Bool("enc"), s.Str("channel"), s.Str("channel_pass") });
                // /editserver finds the server by name regardless of case, so "home" finds Home.
                App.Type("/editserver home", "Main Menu");
                App.Type("7", "Edit Home");
                App.Type("/", "Channel to join");
                App.Type("0", "Edit Home");
                Assert.Equal("Main Menu", App.Prompt());
                // "/" saves the root channel as empty and clears its password too, so the two
                // values joined give an empty string.
                Assert.Equal("", Saved(0).Str("channel") + Saved(0).Str("channel_pass"));
            }
            finally { App.Stop(t); }
        }

        [Fact]
        public void DeleteKeepsAutoReconnectOnTheSameServer()
        {
            var c = App.Fresh();
            // Three servers, with auto-reconnect pointing at C, index 2.
            foreach (string name in new[] { "A", "B", "C" }) c.Servers.Add(Entry(name));
            c.Set("auto_reconnect", true);
            c.Set("auto_login_idx", 2L);
            var t = MainMenu();
            try
            {
                App.Type("/deleteserver A", "Main Menu");
                App.Pick("Yes", "Delete A?");
                App.Wait("Deleted A.");
                // Deleting A shifts C from index 2 to 1, and the saved auto-reconnect index
                // follows it.
                Assert.Equal(1, Reloaded().GetInt("auto_login_idx"));
                App.Type("/autoreconnect", "Main Menu");
                // With no name, /autoreconnect reports the current state and which server it uses.
                App.Wait("Auto-reconnect on, C.");
                // No keeps it; Delete in the edit menu of the auto-reconnect server turns it off.
                App.Type("/deleteserver C", "Main Menu");
                // Answering No leaves C in place.
                App.Pick("No", "Delete C?");
                App.Type("3", "Main Menu");
                // 2 now picks C, the second of the remaining servers.
                App.Type("2", "Manage Servers");
                App.Pick("Delete this server", "Edit C");
                App.Pick("Yes", "Delete C?");
                App.Wait("Deleted C.");
                App.Type("0", "Manage Servers");
                var saved = Reloaded();
                Assert.Equal("B", string.Join(",", saved.Servers.Select(s => ((JObj)s).Str("name"))));
                // Deleting the auto-reconnect server itself sets the index to -1 and turns the
                // switch off.
                Assert.Equal(-1, saved.GetInt("auto_login_idx"));
                Assert.False(saved.GetBool("auto_reconnect"));
            }
            finally { App.Stop(t); }
        }

        [Fact]
        public void DeletingServersWhileConnectedKeepsTheNicknameOnTheConnectedOne()
        {
            var c = App.Fresh();
            c.Servers.Add(Entry("Old"));
            // The test server goes second, at index 1, which is the index RunSession is given.
            c.Servers.Add(App.Server(server));
            c.Save();
            var t = App.Run(() => App.Call("RunSession", 1));
            App.Wait("Joined root channel");
            try
            {
                App.Type("/deleteserver Old", "Message");
                App.Pick("Yes", "Delete Old?");
                App.Wait("Deleted Old.");
                App.Type("/nc Newname", "Message");
                App.Wait("Nickname changed to Newname");
                // After Old is deleted, the connected server is at index 0, and the nickname is
                // saved there rather than at its old index.
                Assert.Equal("Newname", Saved(0).Str("nickname"));
                App.Type("/deleteserver Test", "Message");
                App.Pick("Yes", "Delete Test?");
                App.Wait("Deleted Test.");
                App.Type("/nc Other", "Message");
                App.Wait("Nickname changed to Other");
                // With the connected server's entry deleted, the later nickname change adds no
                // entry back.
                Assert.Empty(Reloaded().Servers);
            }
            finally { App.Stop(t); }
        }

        [Fact]
        public void ImportReadsLinksAndTtFilesAndRefusesWhatHasNoHost()
        {
            var c = App.Fresh();
            string dir = (string)App.Get("settingsDir"), file = Path.Combine(dir, "club.tt"), bad = Path.Combine(dir, "bad.tt");
            // A .tt file with two hosts: Club, which has tcpport 0, and a host with no address.
            File.WriteAllText(file, "<?xml version=\"1.0\"?><teamtalk version=\"5.0\"><host><name>Club</name><address>127.0.0.1</address>"
                + "<tcpport>0</tcpport><encrypted>true</encrypted><auth><username>u</username><password>p</password><nickname>Nick</nickname></auth>"
                + "<join><channel>/Hall/</channel><password>hp</password></join></host><host><name>No address</name></host></teamtalk>");
            // XML cut off after its opening tags.
            File.WriteAllText(bad, "<teamtalk><host>");
            var t = MainMenu();
            try
            {
                App.Type("5", "Main Menu");
                // The password is URL-encoded: %2B decodes to "+" and "+" decodes to a space,
                // which gives "a+b c". With no name in the link, the host is used as the name.
                App.Type("tt://127.0.0.1/?tcpport=20000&username=me&password=a%2Bb+c&encrypted=1&channel=/Lobby/&chanpasswd=x", "A tt:// link");
                // The link gives only tcpport, and udp takes the same 20000.
                App.Wait("Added 127.0.0.1, 127.0.0.1 port 20000.");
                var s = Saved(0);
                Assert.Equal(new object[] { 20000, "me", "a+b c", true, "/Lobby/", "x" },
                    new object[] { s.Int("udp"), s.Str("user"), s.Str("pass"), s.Bool("enc"), s.Str("channel"), s.Str("channel_pass") });
                App.Type("/import \"" + file + "\"", "Main Menu");
                // tcpport 0 in the file gives 10333. The host without an address is refused, which
                // leaves two servers in all.
                App.Wait("Added Club, 127.0.0.1 port 10333.");
                s = Saved(1);
                Assert.Equal(new object[] { 10333, true, "u", "p", "Nick", "/Hall/", "hp" },
                    new object[] { s.Int("udp"), s.Bool("enc"), s.Str("user"), s.Str("pass"), s.Str("nickname"), s.Str("channel"), s.Str("channel_pass") });
                // A malformed file and a missing file give the same message and add nothing.
                App.Type("/import " + bad, "Main Menu");
                App.Wait("Could not read that");
                App.Type("/import " + Path.Combine(dir, "none.tt"), "Main Menu");
                App.Wait("Could not read that");
                Assert.Equal(2, Reloaded().Servers.Count);
            }
            finally { App.Stop(t); }
        }

        [Fact]
        public void ConnectFromTheMainMenuAndLeave()
        {
            var c = App.Fresh();
            c.Servers.Add(App.Server(server));
            c.Save();
            var t = MainMenu();
            try
            {
                // 1 then 1 connects to the only saved server.
                App.Type("1", "Main Menu");
                App.Type("1", "Connect");
                App.Wait("Joined root channel");
                // /connect while connected does not open a second session.
                App.Type("/connect", "Message");
                App.Wait("Already connected.");
                App.Type("/leave", "Message");
                App.Wait("Disconnected.");
                Assert.Equal("Main Menu", App.Prompt());
                // Leaving clears the app's session.
                Assert.Null(App.Session);
            }
            finally { App.Stop(t); }
        }

        [Fact]
        public void LoginJoinsTheStartChannelThenTheSavedThenTheConfiguredOne()
        {
            // A separate admin session makes the channels and is closed before the app starts, so
            // the app finds them already there.
            var admin = App.Other(server, "admin", "adminpass");
            Permanent(admin, "Hall");
            int porch = Permanent(admin, "Porch");
            admin.Dispose();
            var c = App.Fresh();
            // Server 0 is set to join Hall; server 1 reaches the same test server but names a
            // channel that does not exist.
            c.Servers.Add(App.Server(server, channel: "Hall"));
            c.Servers.Add(Entry("Elsewhere", server.Port, "Nowhere"));
            c.Save();
            // The command-line arguments connect to server 0 and join Porch by id instead of Hall.
            var t = App.Run(() => App.Call("Run", new object[] { new[] { "--connect", "0", "--channel", porch.ToString() } }));
            try
            {
                App.Wait("Joined Porch");
                App.Type("/leave", "Message");
                // A reconnect by lowercase name joins Porch again, so the channel remembered from
                // the last visit comes before the configured Hall.
                App.Type("/connect test", "Main Menu");
                App.Wait("Joined Porch");
                // With remembering off, the next connect uses the configured channel.
                App.Type("/rememberchannel off", "Message");
                App.Type("/leave", "Message");
                App.Type("/connect 1", "Main Menu");
                App.Wait("Joined Hall");
                App.Type("/leave", "Message");
                App.Type("/connect Elsewhere", "Main Menu");
                // A configured channel that can't be found falls back to the root channel with a
                // message.
                App.Wait("Channel 'Nowhere' not found; joining the root channel.");
                App.Wait("Joined root channel");
                // With remember off, the saved channel stays as it was.
                Assert.Equal("/Porch/", ((JObj)((SecureConfig)App.Get("config")).Servers[0]).Str("last_channel"));
            }
            finally { App.Stop(t); }
        }

        [Fact]
        public void ReconnectsAfterTheServerDropsUntilTurnedOff()
        {
            // Port 0 makes the system pick a free port, which is then released for the test server
            // to use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The state folder is reused when the server restarts, so Hall, made permanent below,
            // is there again after each restart.
            string state = Path.Combine(App.Root, "drop-" + port);
            var p = ServerFixture.Start(port, state);
            var c = App.Fresh();
            c.Servers.Add(Entry("Drop", port));
            c.Save();
            App.Clear();
            // RunSession connects to index 0, the only entry, Drop.
            var t = App.Run(() => App.Call("RunSession", 0));
            try
            {
                App.Wait("Joined root channel");
                Permanent(App.Session, "Hall");
                App.Type("/join Hall", "Message");
                App.Wait("Joined Hall");
                App.Type("/autoreconnect Drop", "Message");
                App.Wait("Auto-reconnect on, Drop.");
                // A 1-second interval keeps the waits for retries short.
                App.Type("/interval 1", "Message");
                App.Wait("Reconnect interval 1 seconds.");
                // Killing the server drops the connection, and the first retry fails while it is
                // down.
                Kill(p);
                App.Wait("Connection to Drop lost. Reconnecting.");
                App.Wait("Could not connect to Drop.");
                p = ServerFixture.Start(port, state);
                // Once the server is back, a retry rejoins Hall, the channel in use before the
                // drop.
                App.Wait("Joined Hall");
                App.Type("/autoreconnect off", "Message");
                App.Wait("Auto-reconnect off.");
                // With auto-reconnect off, a drop ends the session and the thread returns.
                Kill(p);
                App.Wait("Connection to Drop lost.");
                App.Wait("Disconnected.");
                Assert.True(t.Join(10000));
                // With it on, a first connect that fails is tried again until the server is up.
                c.Set("auto_reconnect", true);
                t = App.Run(() => App.Call("RunSession", 0));
                App.Wait("Trying again in 1 seconds. Press Escape to stop.");
                // Escape stops it, also where the menu a connect was picked from still has the keys.
                App.Form.Invoke(new Action(() => typeof(MainForm).GetMethod("MenuKeyDown", Any).Invoke(App.Form, new object[] { null, new KeyEventArgs(Keys.Escape) })));
                App.Wait("Disconnected.");
                Assert.True(t.Join(10000));
                t = App.Run(() => App.Call("RunSession", 0));
                App.Wait("Trying again in 1 seconds. Press Escape to stop.");
                // Starting the server while the retries wait lets the next attempt succeed.
                p = ServerFixture.Start(port, state);
                App.Wait("Joined Hall");
            }
            finally
            {
                App.Set("escape", true);
                App.Stop(t);
                Kill(p);
            }
        }

        [Fact]
        public void TrayHidesTheWindowAndRestoresIt()
        {
            App.Fresh();
            // SetupNotifications sets up the tray icon, which is read below through reflection.
            App.Call("SetupNotifications");
            var tray = (NotifyIcon)typeof(MainForm).GetField("tray", Any).GetValue(App.Form);
            bool Visible() { return (bool)App.Form.Invoke(new Func<bool>(() => App.Form.Visible)); }
            try
            {
                // App.Command returns a thread, and Join waits until the command has finished.
                App.Command("/tray on").Join();
                App.Wait("Minimize to the notification area on.");
                // An empty Invoke returns only after the form's thread has handled the work queued
                // before it.
                App.Form.Invoke(new Action(() => { }));
                // Minimizing asks this; Xvfb has no window manager to minimize the window itself.
                Assert.True(tray.Visible && App.Form.MinimizeToTray());
                App.Command("/tray off").Join();
                App.Wait("Minimize to the notification area off.");
                Assert.False(App.Form.MinimizeToTray());
                // /tray with no argument hides the window to the tray at once.
                App.Command("/tray").Join();
                App.Form.Invoke(new Action(() => { }));
                Assert.False(Visible());
                Assert.True(tray.Visible);
                // Restoring shows the window and hides the icon.
                App.Form.RestoreFromTray();
                App.Form.Invoke(new Action(() => { }));
                Assert.True(Visible());
                Assert.False(tray.Visible);
                // An unknown argument gets the usage line.
                App.Command("/tray maybe").Join();
                App.Wait("Usage: /tray");
            }
            finally
            {
                // Shows the window and sets it back to normal, then runs SetupNotifications again,
                // so later tests get a visible window and fresh notification setup.
                App.Form.Invoke(new Action(() => { App.Form.Show(); App.Form.WindowState = FormWindowState.Normal; }));
                App.Call("SetupNotifications");
            }
        }

        [Fact]
        public void UpAndDownRecallWhatWasTypedAndEscapeBacksOut()
        {
            var t = App.Connect(server);
            try
            {
                // Return sends the typed text, plain text as a channel message and a leading slash
                // as a command.
                Key(Keys.Return, "hello");
                App.Wait("Channel message sent: hello");
                Key(Keys.Return, "/interval");
                App.Wait("Reconnect interval");
                // Answers to other prompts are not kept.
                Key(Keys.Return, "/addserver");
                Key(Keys.Return, "Srv");
                Key(Keys.Escape);
                Assert.Equal("Message", App.Prompt());
                Assert.Single(((SecureConfig)App.Get("config")).Servers);
                App.Type("/servers");
                // Escape on the servers menu returns to the message prompt.
                Key(Keys.Escape, onMenu: true);
                Assert.Equal("Message", App.Prompt());
                // Up keeps the unsent "draft" and shows the latest entry, /addserver; Srv answered
                // a prompt and is not in the history.
                Key(Keys.Up, "draft");
                Assert.Equal("/addserver", InputText());
                // Two more Ups go past /interval to hello, the oldest entry, and a further Up
                // stays there.
                Key(Keys.Up);
                Key(Keys.Up);
                Assert.Equal("hello", InputText());
                Key(Keys.Up);
                Assert.Equal("hello", InputText());
                // Three Downs step through /interval and /addserver back to the draft.
                Key(Keys.Down);
                Key(Keys.Down);
                Key(Keys.Down);
                Assert.Equal("draft", InputText());
                // Two Ups reach /interval again, and Return runs it.
                Key(Keys.Up);
                Key(Keys.Up);
                Key(Keys.Return);
                App.Wait("Reconnect interval");
            }
            finally { App.Stop(t); }
        }
    }
}
