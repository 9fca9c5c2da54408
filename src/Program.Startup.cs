using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using BearWare;

namespace TtCmd
{
    internal static partial class Program
    {
        /// <summary>
        /// Sets or reports one user's volume; parts[0] is the command word and the rest is
        /// rejoined, so names with spaces work.
        /// </summary>
        static void UserVolumeCommand(Session s, string[] parts)
        {
            if (parts.Length < 2) { Out.Print("Usage: /uservolume name 0-1000, or /uservolume name to hear it"); return; }
            // The name is everything but the last word, which is the level if it is a number
            string[] words = string.Join(" ", parts.Skip(1)).Split(' ');
            int? level = null;
            string name = string.Join(" ", words);
            // A level is split off only when there are at least two words, so a lone numeric name
            // stays a name. For example, "Big Al 300" gives name "Big Al" and level 300, while
            // "300" alone looks up a user called 300.
            if (words.Length > 1 && int.TryParse(words.Last(), out int typed)) { level = typed; name = string.Join(" ", words.Take(words.Length - 1)); }
            // The user is looked up before the range check, so an unknown name is reported before
            // a bad level is.
            var user = ResolveUser(s, name); if (user == null) return;
            // With no level given, the current volume is printed and nothing is changed.
            if (level == null) { Out.Print(Session.Nick(user.Value) + " volume " + s.UserVolume(user.Value) + "%"); return; }
            // int.TryParse accepts a sign, so "-5" parses and is rejected here along with anything
            // above 1000.
            if (level < 0 || level > 1000) { Out.Print("Volume must be from 0 to 1000."); return; }
            s.SetUserVolume(user.Value, level.Value);
            Out.Print(Session.Nick(user.Value) + " volume " + level.Value + "%");
        }

        /// <summary>
        /// Admins and anyone who may operate the file's channel may delete any file there; everyone
        /// else may delete only files whose uploader name matches their own account name.
        /// </summary>
        static bool MayDeleteFile(Session s, RemoteFile f)
        {
            if (IsAdmin(s) || MayOp(s, f.nChannelID)) return true;
            UserAccount account = new UserAccount();
            // If the account cannot be read, or its username is empty, the answer is false, so an
            // empty uploader name never matches.
            return s.Tt.GetMyUserAccount(ref account) && account.szUsername != "" && account.szUsername == f.szUsername;
        }

        static void DeleteFile(Session s, RemoteFile f)
        {
            // Permission is checked before asking for confirmation, so the user is not asked about
            // a delete that cannot happen.
            if (!MayDeleteFile(s, f)) { Out.Print("You can only delete files you uploaded, unless you are an operator or admin."); Sounds.Play(Sounds.Kind.Error); return; }
            if (!Confirm("Delete " + f.szFileName + " from the channel?")) return;
            // The success message is printed only when s.Run reports true.
            if (s.Run(() => s.Tt.DoDeleteFile(f.nChannelID, f.nFileID), 10000)) Out.Print("Deleted " + f.szFileName + ".");
        }

        // Delete a file by name, asking which one if there is more than one match
        static void DeleteFileCommand(Session s, string name)
        {
            // Channel IDs of zero or less mean the user is not in a channel, and files are only
            // listed for the current channel.
            int channel = s.Tt.GetMyChannelID();
            if (channel <= 0) { Out.Print("Join a channel first, with /join."); return; }
            RemoteFile[] files;
            // A failed GetChannelFiles call is treated as an empty list. Any file whose name
            // contains the typed text, ignoring case, is a match.
            RemoteFile[] matches = ((s.Tt.GetChannelFiles(channel, out files) ? files : null) ?? new RemoteFile[0])
                .Where(f => f.szFileName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            RemoteFile[] exact = matches.Where(f => f.szFileName.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
            // A single exact match wins over partial ones. For example, with "song.mp3" and
            // "song.mp3.bak" on the server, typing "song.mp3" picks the first without a menu. Two
            // exact matches still fall through to the menu.
            if (exact.Length == 1) matches = exact;
            if (matches.Length == 0) { Out.Print("No file matches " + name + "."); return; }
            RemoteFile pick = matches[0];
            if (matches.Length > 1)
            {
                // Menu keys are 1-based positions in matches, so key "2" selects matches[1] below.
                var items = matches.Select((f, i) => ((i + 1).ToString(), f.szFileName)).ToList();
                items.Add(("0", "Cancel"));
                string choice = Menu("Which " + name + "?", items);
                if (choice == null || choice == "0") return;
                pick = matches[int.Parse(choice) - 1];
            }
            DeleteFile(s, pick);
        }

        /// <summary>
        /// Cancels one transfer by ID. An ID that is not in transfers returns quietly, so
        /// cancelling twice, from the list and from a command, does nothing the second time.
        /// </summary>
        static void CancelTransferNow(int id)
        {
            FileTransfer transfer;
            lock (transfers)
            {
                if (!transfers.TryGetValue(id, out transfer)) return;
                transfers.Remove(id);
                // The ID is recorded in cancelledTransfers before the lock is released, and the
                // timer is stopped once no transfers remain.
                cancelledTransfers.Add(id);
                if (transfers.Count == 0 && transferTimer != null) transferTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            // The SDK call and the window update happen outside the lock; session may already be
            // null if the connection has ended.
            session?.Tt.CancelFileTranfer(id);
            form.RemoveTransfer(id);
            // The partial download is abandoned, so it is taken off the disk.
            if (transfer.bInbound) try { File.Delete(transfer.szLocalFilePath); } catch { }
            // Downloads are named by their remote file name, and uploads by the file name of the
            // local path.
            Out.Print("Cancelled " + (transfer.bInbound
                ? "download of " + transfer.szRemoteFileName
                : "upload of " + Path.GetFileName(transfer.szLocalFilePath)) + ".");
        }

        static void CancelCommand()
        {
            List<FileTransfer> current;
            // The list is copied under the lock, because CancelTransferNow takes the same lock and
            // removes entries while the loop runs.
            lock (transfers) current = transfers.Values.ToList();
            if (current.Count == 0) { Out.Print("Nothing is uploading or downloading."); return; }
            // With exactly one transfer, it is cancelled without a menu.
            if (current.Count == 1) { CancelTransferNow(current[0].nTransferID); return; }
            // Here the menu keys are the transfer IDs themselves, not positions, so the chosen key
            // is parsed straight into an ID.
            var items = current.Select(t => (t.nTransferID.ToString(), TransferName(t))).ToList();
            items.Add(("all", "All of them"));
            items.Add(("0", "Back"));
            string choice = Menu("Cancel which?", items);
            if (choice == null || choice == "0") return;
            if (choice == "all") foreach (var t in current) CancelTransferNow(t.nTransferID);
            else CancelTransferNow(int.Parse(choice));
        }

        // ==================== Importing servers ====================

        // Read a .tt file or tt:// link and add the servers in it
        static void ImportServer(string what)
        {
            // Surrounding quotes are removed so that a pasted quoted path still works.
            what = what.Trim().Trim('"');
            if (what == "")
            {
                // A blank entry opens a file picker; cancelling the picker ends the import.
                string path = form.PickFile("Import a TeamTalk server", "TeamTalk server files|*.tt|All files|*.*");
                if (path == null) return;
                what = path;
            }
            List<JObj> imported;
            try
            {
                imported = what.StartsWith("tt://", StringComparison.OrdinalIgnoreCase)
                    ? new List<JObj> { FromLink(what) }
                    : FromTtFile(what);
            }
            catch (Exception e) { Out.Print("Could not read that: " + e.Message); return; }
            if (imported.Count == 0) { Out.Print("No servers found in it."); return; }
            foreach (JObj server in imported)
            {
                // Each server is appended and announced, and the configuration is saved once after
                // all of them are added.
                Servers.Add(server);
                Out.Print("Added " + server.Str("name") + ", " + server.Str("host") + " port " + server.Int("tcp") + ".");
            }
            config.Save();
        }

        /// <summary>
        /// Builds one server entry. An empty name falls back to the host, ports are stored as long,
        /// and the nickname key is added only when a nickname is given.
        /// </summary>
        static JObj NewServer(string name, string host, int tcp, int udp, bool enc, string user, string pass, string nick, string channel, string channelPass)
        {
            var server = new JObj
            {
                { "name", name == "" ? host : name },
                { "host", host }, { "tcp", (long)tcp }, { "udp", (long)udp },
                { "user", user }, { "pass", pass }, { "enc", enc },
                { "channel", channel }, { "channel_pass", channelPass },
            };
            if (nick != "") server["nickname"] = nick;
            return server;
        }

        // Every <host> element in a .tt file becomes a server
        static List<JObj> FromTtFile(string path)
        {
            // XDocument.Load throws on a missing file or bad XML; ImportServer catches and reports
            // that.
            XDocument doc = XDocument.Load(path);
            var servers = new List<JObj>();
            // Descendants finds host elements at any depth, so several servers in one file all
            // come back.
            foreach (XElement host in doc.Descendants("host"))
            {
                // Read a value that may not be there
                string V(params string[] names)
                {
                    // V follows a path of child element names, such as auth then username. A
                    // missing element at any step gives null, and the result is then "".
                    XElement node = host;
                    foreach (string n in names) node = node?.Element(n);
                    return node?.Value.Trim() ?? "";
                }
                // A port that is missing, not a number, or not above zero uses the fallback.
                int Port(string n, int fallback) { return int.TryParse(V(n), out int p) && p > 0 ? p : fallback; }
                // The UDP port falls back to the TCP port, which itself falls back to 10333.
                int tcp = Port("tcpport", 10333);
                string address = V("address");
                // Host entries without an address are skipped rather than failing the whole file.
                if (address == "") continue;
                servers.Add(NewServer(
                    V("name"), address, tcp, Port("udpport", tcp),
                    V("encrypted").Equals("true", StringComparison.OrdinalIgnoreCase),
                    V("auth", "username"), V("auth", "password"), V("auth", "nickname"),
                    V("join", "channel"), V("join", "password")));
            }
            return servers;
        }

        // tt://host?tcpport=..&udpport=..&username=..&password=..&encrypted=true&channel=/Path and so on
        static JObj FromLink(string link)
        {
            // The caller has already checked the prefix case-insensitively, so only its length is
            // used here.
            string text = link.Substring("tt://".Length);
            int q = text.IndexOf('?');
            string host = (q >= 0 ? text.Substring(0, q) : text).TrimEnd('/');
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (q >= 0)
                foreach (string pair in text.Substring(q + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    // Pairs without '=' or with an empty key are ignored, and a repeated key keeps
                    // its last value. '+' becomes a space before unescaping, so an encoded %2B
                    // still gives a plus sign.
                    if (eq > 0) args[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            string A(string s) { return args.TryGetValue(s, out var v) ? v : ""; }
            // Unlike the .tt reader, any integer is accepted here, including zero or a negative
            // number.
            int tcp = int.TryParse(A("tcpport"), out int t) ? t : 10333;
            int udp = int.TryParse(A("udpport"), out int u) ? u : tcp;
            string enc = A("encrypted");
            // A link marks encryption with either "1" or "true".
            bool encrypted = enc == "1" || enc.Equals("true", StringComparison.OrdinalIgnoreCase);
            // The host doubles as the server name, and links carry no nickname.
            return NewServer(host, host, tcp, udp, encrypted, A("username"), A("password"), "", A("channel"), A("chanpasswd"));
        }

        // ==================== Settings backup ====================

        static void BackupSettings(string path)
        {
            // Quotes are trimmed as in ImportServer, and a blank path opens a save dialog.
            path = path.Trim().Trim('"');
            if (path == "")
            {
                // The suggested file name carries the current date in yyyy-MM-dd form.
                string chosen = form.SaveFile("Back up ttcmd settings", "ttcmd backup|*.ttcmdbackup",
                    "ttcmd settings " + DateTime.Now.ToString("yyyy-MM-dd") + ".ttcmdbackup");
                if (chosen != null) path = chosen;
            }
            // Still blank means the dialog was cancelled.
            if (path == "") return;
            try
            {
                // Saving first makes the encrypted file on disk hold the settings currently in
                // memory.
                config.Save();
                // The salt is Base64 text and the encrypted config is copied as it is stored,
                // without being decrypted. The marker key is what RestoreSettings looks for.
                var backup = new JObj
                {
                    { "ttcmd_backup", 1L },
                    { "salt", Convert.ToBase64String(File.ReadAllBytes(Path.Combine(settingsDir, "tt_salt.bin"))) },
                    { "config", File.ReadAllText(Path.Combine(settingsDir, "tt_secure.enc")) },
                };
                File.WriteAllText(path, Json.Write(backup));
                Out.Print("Settings backed up to " + path + ".");
            }
            catch (Exception e) { Out.Print("Could not back up: " + e.Message); }
        }

        // Replace this computer's settings with a backup, which restarts the app
        static void RestoreSettings(string path)
        {
            path = path.Trim().Trim('"');
            if (path == "")
            {
                string chosen = form.PickFile("Restore ttcmd settings", "ttcmd backup|*.ttcmdbackup|All files|*.*");
                if (chosen != null) path = chosen;
            }
            if (path == "") return;
            JObj backup;
            try
            {
                // The file must parse to a JSON object with a ttcmd_backup key; the marker's value
                // is not checked.
                if (!(Json.Parse(File.ReadAllText(path)) is JObj parsed) || !parsed.Has("ttcmd_backup"))
                { Out.Print("That is not a ttcmd backup."); return; }
                backup = parsed;
            }
            catch (Exception e) { Out.Print("Could not read it: " + e.Message); return; }
            // Confirmation comes only after the file has been read and accepted, and nothing on
            // disk changes before it.
            if (!Confirm("Replace all your settings and servers with the backup? ttcmd restarts.")) return;
            try
            {
                // The salt and the encrypted configuration are a pair: one without the
                // other decrypts to nothing.
                File.WriteAllBytes(Path.Combine(settingsDir, "tt_salt.bin"), Convert.FromBase64String(backup.Str("salt")));
                // If either write throws, the error is printed and no restart happens.
                File.WriteAllText(Path.Combine(settingsDir, "tt_secure.enc"), backup.Str("config"));
            }
            catch (Exception e) { Out.Print("Could not restore: " + e.Message); return; }
            Out.Print("Settings restored. Restarting.");
            sessionServer = -1;
            Restart();
        }

        // ==================== Startup ====================

        [STAThread]
        static int Main(string[] args)
        {
            // Native.Load returns an error message or null. On an error the program shows it and
            // exits with code 1 before any window is built.
            string error = Native.Load();
            if (error != null) { MessageBox.Show(error, "ttcmd", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
            // The engine starts building here, before the UI exists.
            Warm();
            RemoveOldVersions();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            form = new MainForm();
            // windowActive follows focus and decides whether output is spoken.
            form.Activated += (_, __) => windowActive = true;
            form.Deactivate += (_, __) => windowActive = false;
            // QuietSink only writes to the window and never speaks.
            Out.QuietSink = line => form.AppendLine(line);
            Out.Sink = line =>
            {
                form.AppendLine(line);
                // Lines are spoken when the window is active, before settings are loaded, or when
                // speak_in_background is on, which defaults to true.
                if (windowActive || config == null || config.Settings.Bool("speak_in_background", true))
                    Speech.Say(line);
            };
            // Escape stops reconnecting
            form.Escape += () => escape = true;
            // Cancel a download or upload from the transfer list
            form.CancelTransfer += id => CancelTransferNow(id);
            form.Shown += (_, __) =>
            {
                // Run starts only after the window is shown, because its prompts go through the
                // form. It runs as a background thread so it does not keep the process alive.
                new Thread(() => Run(args)) { IsBackground = true, Name = "ttcmd" }.Start();
            };
            form.FormClosed += (_, __) =>
            {
                // Disconnect errors are ignored, and Environment.Exit ends the process even while
                // Run is blocked waiting on a prompt.
                try { session?.Tt.Disconnect(); } catch { }
                Environment.Exit(0);
            };
            WatchForUpdates();
            WatchDevices();

            Application.Run(form);
            return 0;
        }

        // Older versions kept the settings beside the exe. Move them once,
        // so a program folder can be deleted for an update without losing anything.
        static void MoveSettingsFromExeFolder()
        {
            // Runs inside Run before the settings are loaded.
            Directory.CreateDirectory(settingsDir);
            // Once the new folder has an encrypted settings file, nothing is moved, so an old copy
            // beside the exe never overwrites it.
            if (File.Exists(Path.Combine(settingsDir, "tt_secure.enc"))) return;
            foreach (string name in new[] { "tt_salt.bin", "tt_secure.enc" })
            {
                string old = Path.Combine(dir, name);
                if (!File.Exists(old)) continue;
                // Failures are ignored, so one file can move while the other stays behind.
                try { File.Move(old, Path.Combine(settingsDir, name)); } catch { }
            }
        }

        // Start building the SDK instance while the user is in the menus,
        // so connecting does not wait for it.
        static void Warm()
        {
            // Replaces any task still held in warm. RunSession calls this only after TakeEngine
            // has taken the previous one.
            warm = Task.Run(() => new TeamTalk5Pro(true));
        }

        static TeamTalk5Pro TakeEngine()
        {
            var task = warm;
            warm = null;
            // Clearing warm first means each built engine is handed out only once. task.Result
            // blocks until construction ends, and with no task an engine is built here
            // synchronously.
            return task != null ? task.Result : new TeamTalk5Pro(true);
        }

        // ==================== Main ====================

        static void Run(string[] args)
        {
            try
            {
                MoveSettingsFromExeFolder();
                // Settings are first loaded with a fixed built-in string as the password.
                config = new SecureConfig(settingsDir, "PASSWORDLESS_MODE_ACTIVE");
                bool loaded = config.Load();

                // No settings file yet, so the defaults are written.
                if (!loaded && !File.Exists(Path.Combine(settingsDir, "tt_secure.enc")))
                    config.Save();

                // If a master password is in use, ask until it is right
                else if (!loaded || config.GetBool("master_pw_enabled"))
                {
                    // Reached when a settings file exists but that load failed, or when a master
                    // password is enabled. The loop only ends on the right password or when Ask
                    // throws QuitException because the window closed; a cancelled prompt just asks
                    // again.
                    while (true)
                    {
                        string pw = Ask("Master password:", true);
                        if (pw == null) continue;
                        config = new SecureConfig(settingsDir, pw);
                        if (config.Load()) break;
                        Out.Print("Wrong password.");
                    }
                }
                else config.Save();

                // This runs after config holds the final loaded settings, whichever branch loaded
                // them.
                AudioDevices.Upgrade(config);
                RefreshSoundOutput();

                form.SetTitle(S.Str("window_title", "ttcmd"));
                // These are lambdas, so later changes to settings take effect without wiring them
                // up again.
                Sounds.Enabled = () => config.Settings.Bool("sounds", true);
                Sounds.Volume = () => config.Settings.Int("sounds_volume", 50);
                SetupNotifications();
                ChatLog.Enabled = () => config.GetBool("chat_logs");
                Autostart.Refresh(exePath);

                StartupUpdateCheck();

                // Launchers pass a server number and optionally a channel ID,
                // and ttcmd connects directly.
                int connect = Arg("--connect");
                // startChannel is used and then reset by the first RunSession call.
                startChannel = Arg("--channel");
                try {
                    // --connect is a 0-based server index; an out-of-range or missing value falls
                    // back to the auto-login server, if any.
                    if (connect >= 0 && connect < Servers.Count) RunSession(connect);
                    else { int? a = AutoServerIndex(); if (a != null) RunSession(a.Value); }
                }
                catch (QuitException) { throw; }
                catch (Exception e) { Out.Print("Error: " + e.Message); }

                MainMenu();
            }
            catch (QuitException) { }

            // Returns the integer after the named flag, or -1 when the flag is missing, last, or
            // followed by a non-number. For example, "--connect 2" gives 2.
            int Arg(string name)
            {
                int i = Array.IndexOf(args, name), value;
                return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out value) ? value : -1;
            }
        }

        static string Ask(string prompt, bool secret = false)
        {
            string line = form.Ask(prompt, secret);
            // The window's closing state is checked before anything else, so closing while a
            // prompt waits leaves through QuitException.
            if (form.IsClosing) throw new QuitException();
            if (line == null) return null;
            line = line.Trim();
            // Secret input is never treated as /leave, so a password spelled that way is returned
            // as typed.
            if (!secret && line.Equals("/leave", StringComparison.OrdinalIgnoreCase))
            {
                if (session != null) throw new LeaveException();
                // When not connected, /leave gives "" rather than null, so callers see empty
                // input.
                Out.Print("Not connected."); return "";
            }
            return line;
        }

        // You cannot arrow through a menu to find one number in thousands, so a
        // channel or a server can be asked for directly. Blank means none, which
        // leaves any number already there alone.
        static int? AskInt(string prompt)
        {
            // Blank, cancelled and non-numeric input all give null; only non-numeric input also
            // prints a message.
            string text = Ask(prompt);
            if (string.IsNullOrEmpty(text)) return null;
            if (int.TryParse(text, out int n)) return n;
            Out.Print("Please enter a number.");
            return null;
        }

        // The screen for choosing from a list. While a session is open its slash commands
        // run from here as well, in case a connection ends while the screen is showing.
        static string Menu(string title, List<(string key, string label)> items, string initial = null,
                           Func<string, int, string> onRight = null, bool allowDelete = false)
        {
            while (true)
            {
                // An unknown or null initial gives -1 from FindIndex, so the first item is
                // selected.
                int pos = Math.Max(0, items.FindIndex(it => it.key == initial));
                // The same title, items and initial selection are shown again on each pass through
                // the loop.
                string result = form.ShowMenu(title, items, pos, onRight, allowDelete);
                if (form.IsClosing) throw new QuitException();
                // Ordinary keys and null go back to the caller. Slash input is handled here and
                // the same menu is shown again, as it is for other typed text that is no key.
                if (result == null || items.Any(it => it.key == result) || result.StartsWith(MainForm.DeletePrefix)) return result;
                // Typed text that is neither a key nor a slash command is ignored.
                if (!result.StartsWith("/")) continue;
                if (result.Trim().Equals("/leave", StringComparison.OrdinalIgnoreCase))
                {
                    // /leave leaves the session through LeaveException, caught by RunSession or
                    // MainMenu.
                    if (session != null) throw new LeaveException();
                    Out.Print("Not connected.");
                }
                else HandleCommand(result);
            }
        }

        /// <summary>
        /// These read config on every call, so they always reflect the currently loaded settings.
        /// </summary>
        static JObj S { get { return config.Settings; } }
        static List<object> Servers { get { return config.Servers; } }
        /// <summary>
        /// The cast throws if a stored server entry is not a JSON object.
        /// </summary>
        static JObj Server(int i) { return (JObj)Servers[i]; }

        // The server to connect to on launch, if automatic reconnection is on
        static int? AutoServerIndex()
        {
            int idx = config.GetInt("auto_login_idx");
            // An index outside the server list, or auto_reconnect being off, gives null.
            return config.GetBool("auto_reconnect") && idx >= 0 && idx < Servers.Count ? (int?)idx : null;
        }

        static List<(string key, string label)> ServerItems(bool withBack)
        {
            // Keys are 1-based positions as text, matching MenuConnect's int.Parse(choice) - 1;
            // "0" is Back.
            var items = new List<(string, string)>();
            for (int i = 0; i < Servers.Count; i++)
                items.Add(((i + 1).ToString(), Server(i).Str("name")));
            if (withBack) items.Add(("0", "Back"));
            return items;
        }

        // ==================== Menus ====================

        static void MainMenu()
        {
            // select remembers the last choice, so the menu reopens with it highlighted.
            string select = "1";
            while (true)
            {
                try
                {
                    string pick = Menu("Main Menu", new List<(string, string)>
                    {
                        ("1", "Connect"), ("2", "Add Server"), ("3", "Manage Servers"),
                        ("4", "Settings"), ("5", "Import a TeamTalk server (.tt file or tt:// link)"),
                    }, select);
                    // A null result just shows the menu again.
                    if (pick == null) continue;
                    select = pick;
                    switch (pick)
                    {
                        case "1": MenuConnect(); break;
                        case "2": MenuAddServer(); break;
                        case "3": MenuManageServers(); break;
                        case "4": MenuSettings(); break;
                        case "5":
                            string import = Ask("A tt:// link or .tt file path (blank to pick a file):");
                            if (import != null) ImportServer(import);
                            break;
                    }
                }
                catch (LeaveException) { }
                catch (QuitException) { throw; }
                catch (Exception e) { Out.Print("Error: " + e.Message); }
            }
        }

        static void MenuConnect()
        {
            if (Servers.Count == 0) { Out.Print("No servers. Add one first."); return; }
            string choice = Menu("Connect", ServerItems(true));
            if (choice == null || choice == "0") return;
            // The key is a 1-based server number, so it is turned back into an index.
            RunSession(int.Parse(choice) - 1);
        }

        static void RunSession(int serverIndex)
        {
            // session is set before the audio task starts, because that task compares session with
            // s to see if it is still current.
            session = new Session(config, Server(serverIndex), TakeEngine());
            sessionServer = serverIndex;
            masterMuted = config.GetBool("master_muted");
            // escape is reset, so an Escape pressed during an earlier session does not stop this
            // one.
            escape = false;
            var s = session;
            // A lost connection interrupts the form; ChatLoop checks s.Lost both before and after
            // each prompt.
            s.ConnectionLost += () => form.Interrupt();
            s.FileTransferChanged += OnTransfer;

            if (startChannel > 0)
            {
                // The channel password comes from the TTCMD_CHANNEL_PW environment variable, or is
                // empty. startChannel is reset so only the first session prefers that channel.
                s.PreferChannel(startChannel, Environment.GetEnvironmentVariable("TTCMD_CHANNEL_PW") ?? "");
                startChannel = -1;
            }

            // Audio can take a second or two, so it starts while the connection is being made
            var audio = Task.Run(() =>
            {
                // Under audioLock, audio starts only if this session is still current, which stops
                // it from starting on a session that has already been disposed.
                lock (audioLock) { if (session != s) return; s.InitAudio(); s.SetOutputVolume(config.GetInt("output_volume"), masterMuted); }
            });

            try
            {
                // With auto_reconnect off, a failed Open returns at once, and finally still
                // disposes the session.
                while (!s.Open())
                {
                    if (!config.GetBool("auto_reconnect")) return;
                    // The interval is at least one second, even when the setting is zero or
                    // negative.
                    int seconds = Math.Max(1, config.GetInt("reconnect_interval"));
                    Out.Print("Trying again in " + seconds + " seconds. Press Escape to stop.");
                    // Waiting in 100 ms steps lets Escape be noticed within about a tenth of a
                    // second; for example, 5 seconds gives 50 checks.
                    for (int i = 0; i < seconds * 10; i++)
                    {
                        if (escape) throw new LeaveException();
                        Thread.Sleep(100);
                    }
                }
                // Audio must finish starting before transmission is synced and chat begins.
                audio.Wait();
                s.SyncTransmission();
                ChatLoop(s);
            }
            catch (LeaveException) { }
            finally
            {
                // This takes audioLock so it cannot overlap the audio start task, which may still
                // be running if Open gave up and returned early; it then finds the session gone
                // and starts nothing.
                lock (audioLock) { s.Dispose(); session = null; }
                // After cleanup, a fresh engine starts building so the next connection does not
                // wait for one.
                sessionServer = -1;
                ClearTransfers();
                Warm();
                Out.Print("Disconnected.");
                Sounds.Play(Sounds.Kind.Disconnected);
            }
        }

        // Type a message and press Enter to send it, like any other chat window
        static void ChatLoop(Session s)
        {
            while (true)
            {
                // Lost is checked again after Ask, so a line typed as the connection drops is not
                // sent.
                if (s.Lost) return;
                string line = Ask("Message");
                if (s.Lost) return;
                if (string.IsNullOrEmpty(line)) continue;

                // A doubled slash sends a literal slash message; for example, "//help" is sent as
                // "/help".
                if (line.StartsWith("//")) line = line.Substring(1);
                else if (line.StartsWith("/")) { HandleCommand(line); continue; }

                // A message is sent only when the user is in a channel and has the channel-message
                // right; otherwise the reason is printed.
                if (s.Tt.GetMyChannelID() <= 0) Out.Print("Join a channel first, with /join.");
                else if (!Can(s, UserRight.USERRIGHT_TEXTMESSAGE_CHANNEL))
                    Out.Print("Your account cannot send channel messages on this server.");
                else
                    s.SendChannelMessage(line);
            }
        }
    }
}
