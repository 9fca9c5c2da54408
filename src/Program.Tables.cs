/*
 * Holds the client's shared static state and lookup tables, plus a few helpers for placing voices
 * left or right. The tables hold command sets, rights, channel types, notifications and log
 * events, paired with their menu text. The /userpan handler splits its arguments into a name and
 * an optional number, resolves the person and passes the value to SetPersonPan, which clamps it
 * and applies it through the session. StepInputPan moves an input's pan in steps of five and
 * stores it, then either rebuilds audio on a background task or reapplies pans. It then delays
 * saving and speaking until stepping pauses. AddChannelTree turns a flat channel list into a
 * parent-then-children order.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using BearWare;

namespace TtCmd
{
    static partial class Program
    {
        static MainForm form = null;
        static SecureConfig config = null;
        static int sessionServer = -1;
        /// <summary>
        /// Marked volatile so a read on any thread sees the latest write without taking a lock.
        /// </summary>
        static volatile bool windowActive = true;

        // Where the executable lives and where user data goes.
        static readonly string exePath = Application.ExecutablePath;
        /// <summary>
        /// The folder part of the executable path, such as the directory that holds the running
        /// .exe.
        /// </summary>
        static readonly string dir = Path.GetDirectoryName(Application.ExecutablePath);
        static readonly string settingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ttcmd");

        // Commands that work on the current server session.
        static readonly HashSet<string> SessionCommands = new HashSet<string>
        { "/mute", "/unmute", "/mm", "/mastermute", "/mutemaster", "/unmutemaster",
          "/nc", "/nickname", "/subscribe", "/unsubscribe",
          "/dm", "/pm", "/join", "/channels", "/files", "/upload", "/create", "/topic", "/op",
          "/deop", "/move", "/kick", "/ban", "/channel", "/people", "/info", "/edit", "/delete",
          "/opme", "/user", "/whois", "/hear", "/unhear", "/server", "/uservolume", "/deletefile",
          "/r", "/broadcast", "/bans", "/channelbans", "/unban", "/stats", "/userpan" };

        static int startChannel = -1;

        // File transfers that are still running, and the ones cancelled by hand.
        static readonly Dictionary<int, FileTransfer> transfers = new Dictionary<int, FileTransfer>();
        static readonly HashSet<int> cancelledTransfers = new HashSet<int>();

        // Guards audio device setup.
        static readonly object audioLock = new object();

        /// <summary>
        /// Seeded from the hash code of a fresh GUID instead of the default seed, so separately
        /// created generators are unlikely to share a sequence.
        /// </summary>
        static readonly Random reverbRng = new Random(Guid.NewGuid().GetHashCode());

        /// <summary>
        /// Builds the label from the session's current pan for this person, for example "Position:
        /// " followed by PanText's wording for that value.
        /// </summary>
        static string PanItemText(Session s, User u) { return "Position: " + PanText(s.UserPan(u)); }

        static void SetPersonPan(Session s, User u, int pan, bool speak)
        {
            // Out-of-range input is clamped rather than rejected here, so 150 becomes 100 and -130
            // becomes -100.
            pan = Math.Max(-100, Math.Min(100, pan));
            int was = s.UserPan(u);
            // The notice is printed only when the session refuses the pan and either the caller
            // wants feedback or the person was centred before. A silent call on someone already
            // off-centre that fails falls through without any message.
            if (!s.SetUserPan(u, pan) && (speak || was == 0))
            {
                Out.Print("This channel does not allow recording, so TeamTalk cannot place people here;"
                    + " they are heard in the center.");
                return;
            }
            if (speak)
                Out.Print(Session.Nick(u) + " " + PanText(pan) + ".");
        }

        // /userpan name value: place one person, /userpan name: hear where they are, no value.
        static void UserPanCommand(Session s, string[] parts)
        {
            // parts[0] is the command word itself, so fewer than two parts means no name was
            // given.
            if (parts.Length < 2)
            {
                Out.Print("Usage: /userpan name -100 to 100 (left to right, 0 center), or /userpan name to hear it");
                return;
            }
            // Joins everything after the command and splits on single spaces again, so a name made
            // of several words stays in order and only its last word is tested as a number.
            string[] rest = string.Join(" ", parts.Skip(1)).Split(' ');
            int? value = null;
            string target = string.Join(" ", rest);
            int n;
            // A number counts only when at least two words are present. "/userpan Anna Lee -40"
            // gives target "Anna Lee" and value -40, while "/userpan 42" keeps "42" as the name
            // and only reports the position.
            if (rest.Length > 1 && int.TryParse(rest.Last(), out n)) { value = n; target = string.Join(" ", rest.Take(rest.Length - 1)); }

            // When ResolveUser yields null the command stops here, with nothing further printed by
            // this method.
            User? found = ResolveUser(s, target); if (found == null) return; User u = found.Value;
            if (value == null)
            {
                Out.Print(Session.Nick(u) + " " + PanText(s.UserPan(u)) + ".");
                return;
            }
            // Values outside the range are refused here, so the clamp in SetPersonPan never alters
            // a value coming from this command.
            if (value.Value < -100 || value.Value > 100) { Out.Print("Position must be from -100 (left) to 100 (right)."); return; }
            SetPersonPan(s, u, value.Value, true);
            // Plays the cue at a fraction of full pan, so -40 plays at -0.4.
            Sounds.PlayPan(value.Value / 100.0);
        }

        // One thread, started when the client starts: after a few seconds it checks the update
        // server.
        static void StartupUpdateCheck()
        {
            // Skipped entirely when the auto_update_check flag reads false (true is the default
            // passed) or when Updater reports it is not available.
            if (!S.Bool("auto_update_check", true) || !Updater.Available) return;
            new Thread(delegate ()
            {
                // Waits 5000 ms on this background thread before contacting the update server, so
                // the check runs after startup has begun.
                Thread.Sleep(5000);
                try
                {
                    var hit = Updater.Check();
                    // Both items of the result must be present before anything is printed. Any
                    // exception from the check is swallowed below, so a failed check is silent.
                    if (hit != null && hit.Value.Item1 != null && hit.Value.Item2 != null)
                        Out.Print("ttcmd " + hit.Value.Item1.ToString(3) + " is available. Type /update"
                            + " to install it.");
                }
                catch { }
            }) { IsBackground = true, Name = "Update check" }.Start();
        }

        // Things a server administrator can allow and deny, in list order.
        static readonly (UserRight r, string text)[] RightList = new (UserRight, string)[]
        {
            (UserRight.USERRIGHT_MULTI_LOGIN, "Log in more than once at a time"),
            (UserRight.USERRIGHT_VIEW_ALL_USERS, "See everyone on the server"),
            (UserRight.USERRIGHT_VIEW_HIDDEN_CHANNELS, "See hidden channels"),
            (UserRight.USERRIGHT_CREATE_TEMPORARY_CHANNEL, "Create temporary channels"),
            (UserRight.USERRIGHT_MODIFY_CHANNELS, "Create, change and delete any channel"),
            (UserRight.USERRIGHT_TEXTMESSAGE_USER, "Send direct messages"),
            (UserRight.USERRIGHT_TEXTMESSAGE_CHANNEL, "Send channel messages"),
            (UserRight.USERRIGHT_TEXTMESSAGE_BROADCAST, "Send broadcasts"),
            (UserRight.USERRIGHT_KICK_USERS, "Kick people"),
            (UserRight.USERRIGHT_BAN_USERS, "Ban people"),
            (UserRight.USERRIGHT_MOVE_USERS, "Move people"),
            (UserRight.USERRIGHT_OPERATOR_ENABLE, "Make people channel operators"),
            (UserRight.USERRIGHT_UPLOAD_FILES, "Upload files"),
            (UserRight.USERRIGHT_DOWNLOAD_FILES, "Download files"),
            (UserRight.USERRIGHT_UPDATE_SERVERPROPERTIES, "Change server settings"),
            (UserRight.USERRIGHT_TRANSMIT_VOICE, "Talk"),
            (UserRight.USERRIGHT_TRANSMIT_VIDEOCAPTURE, "Send video"),
            (UserRight.USERRIGHT_TRANSMIT_DESKTOP, "Share desktop"),
            (UserRight.USERRIGHT_TRANSMIT_DESKTOPINPUT, "Control shared desktops"),
            (UserRight.USERRIGHT_TRANSMIT_MEDIAFILE_AUDIO, "Stream audio files"),
            (UserRight.USERRIGHT_TRANSMIT_MEDIAFILE_VIDEO, "Stream video files"),
            (UserRight.USERRIGHT_RECORD_VOICE, "Record voices"),
            (UserRight.USERRIGHT_LOCKED_NICKNAME, "Nickname locked"),
            (UserRight.USERRIGHT_LOCKED_STATUS, "Status locked"),
        };

        // Channel types, in menu order.
        static readonly (ChannelType t, string text)[] TypeList = new (ChannelType, string)[]
        {
            (ChannelType.CHANNEL_PERMANENT, "Permanent"),
            (ChannelType.CHANNEL_HIDDEN, "Hidden"),
            (ChannelType.CHANNEL_SOLO_TRANSMIT, "One person talks at a time"),
            (ChannelType.CHANNEL_CLASSROOM, "Classroom"),
            (ChannelType.CHANNEL_OPERATOR_RECVONLY, "Only operators hear others"),
            (ChannelType.CHANNEL_NO_VOICEACTIVATION, "No voice activation"),
            (ChannelType.CHANNEL_NO_RECORDING, "No recording"),
        };

        // One field of a form: its key, its label, the value it shows and how it changes.
        sealed class Field
        {
            public string Key = "", Label = "";
            /// <summary>
            /// Defaults to an empty string, which makes Text show the label alone.
            /// </summary>
            public Func<string> Show = delegate () { return ""; };
            public Func<bool> Visible = delegate () { return true; };
            /// <summary>
            /// Step and OnEnter have no default, so they stay null until a form assigns them.
            /// </summary>
            public Action<int> Step;
            public Action OnEnter;
            public string Text
            {
                get
                {
                    string shown = Show();
                    // With Label "Volume" and Show returning "50", Text is "Volume: 50"; when Show
                    // returns "" it is just "Volume".
                    return shown == "" ? Label : Label + ": " + shown;
                }
            }
        }

        // The codec bands, from lowest to highest quality.
        static readonly (int band, string name)[] Bands = new (int, string)[]
        { (0, "narrow band, 8 kHz"), (1, "wide band, 16 kHz"), (2, "ultra-wide band, 32 kHz") };

        // Moves the pan of input 1 (key "p1") or input 2 (key "p2") by five in the given direction
        // and returns its new label, or null for any other key.
        internal static string StepInputPan(string key, int dir)
        {
            // Returns null for any key other than "p1" or "p2", so a caller can hand over any
            // field key and tell whether it was an input pan.
            if (key != "p1" && key != "p2") return null;
            int input = key == "p1" ? 1 : 2;
            string panKey = "pan_input" + input;
            // Snaps the stored value to a multiple of five before stepping and clamps the result
            // to -100..100. For example, 37 snaps to 35, and dir 1 makes it 40. From 100, dir 1
            // gives 105, which clamps back to 100.
            double v = Math.Max(-100, Math.Min(100, Math.Round(S.Num(panKey, 0) / 5) * 5 + dir * 5));
            // Stored as a whole number, since the value is always a multiple of five.
            S[panKey] = (long)v;
            Sounds.PlayPan(v / 100);
            // Copied into a local so the check below and the background task both use the same
            // session object.
            Session current = session;
            // Audio is rebuilt only when the mixer is not active and the new pan is off centre.
            // Returning to 0, or stepping while the mixer already runs, just reapplies pans on the
            // current setup.
            if (current != null && !current.MixerActive && v != 0)
            {
                // Setting the audio up again runs on a thread of its own, one at a time.
                if (Interlocked.Exchange(ref panSwitching, 1) == 0)
                    Task.Run(delegate
                    {
                        // The flag is cleared in finally, so a rebuild that throws still lets
                        // later steps start another.
                        try { lock (audioLock) current.ReinitAudio(masterMuted); }
                        finally { panSwitching = 0; }
                    });
            }
            else if (current != null)
                current.ApplyPans();
            // Captured now so the delayed announcement speaks the text for this step's value.
            string said = "Input " + input + " " + PanText(v);
            // Creates a placeholder timer on the first call so the Dispose below always has a
            // timer to act on.
            if (panIdle == null) panIdle = new System.Threading.Timer(delegate { });
            // Disposing the pending timer drops its callback if it has not fired yet. Rapid steps
            // therefore keep pushing the save and the speech later.
            panIdle.Dispose();
            // Fires once, 500 ms after the last step, saving the config and speaking only the
            // newest position.
            panIdle = new System.Threading.Timer(delegate { config.Save(); Speech.Say(said); }, null, 500, Timeout.Infinite);
            // The returned label is rebuilt from the value just stored, so the caller shows the
            // clamped result.
            return InputPanText(input);
        }

        // The label for an input and its pan.
        internal static string InputPanText(int input)
        {
            // With no stored value the default of 0 is used, so the label reads "Input 1: "
            // followed by PanText's wording for 0.
            double v = S.Num("pan_input" + input, 0);
            return string.Format("Input {0}: {1}", input, PanText(v));
        }

        // One pass over the channel list, a child after its own, each level sorted by name.
        static void AddChannelTree(int parent, ref ChannelLists lists)
        {
            // Depth-first: each channel is added and its whole subtree follows it before the next
            // sibling. Siblings are ordered by name, ignoring case. A channel is reached only if
            // its chain of parents leads back to the starting parent, so orphans never appear in
            // list.
            foreach (Channel ch in lists.all.Where(delegate (Channel c) { return c.nParentID == parent; })
                .OrderBy(delegate (Channel c) { return c.szName; }, StringComparer.OrdinalIgnoreCase))
            {
                // The parent is added before the recursive call, which is what puts every child
                // after its own channel.
                lists.list.Add(ch);
                AddChannelTree(ch.nChannelID, ref lists);
            }
        }

        // All channels, and the same channels in tree order.
        sealed class ChannelLists
        {
            /// <summary>
            /// Filled by the caller as input. AddChannelTree only reads it and appends to list, so
            /// list must start empty for one pass to produce a single tree order.
            /// </summary>
            public List<Channel> all = new List<Channel>();
            public List<Channel> list = new List<Channel>();
        }

        // Notifications: the settings key, the menu text, the default and the sounds that belong to it.
        static readonly (string key, string text, bool def, Sounds.Kind[] needs)[] NotifyList =
            { ("notify_dm", "Direct messages", true, new[] { Sounds.Kind.DirectMessage }),
              ("notify_mention", "Channel messages that mention you", true, new Sounds.Kind[0]),
              ("notify_channel", "All channel messages", false, new[] { Sounds.Kind.ChannelMessage }),
              ("notify_broadcast", "Broadcasts", true, new[] { Sounds.Kind.Broadcast }),
              ("notify_joins", "People joining and leaving your channel", false,
               new[] { Sounds.Kind.Join, Sounds.Kind.Leave }),
              ("notify_logins", "People logging in and out", false,
               new[] { Sounds.Kind.UserLoggedIn, Sounds.Kind.UserLoggedOut }),
              ("notify_files", "Files added to or removed from your channel", false,
               new[] { Sounds.Kind.NewFile, Sounds.Kind.FileRemoved }),
              ("notify_transfers", "Uploads and downloads finished or failed", true,
               new[] { Sounds.Kind.UploadFinished, Sounds.Kind.DownloadFinished, Sounds.Kind.TransferFailed }),
              ("notify_connection", "Kicked or disconnected", true,
               new[] { Sounds.Kind.Kicked, Sounds.Kind.Disconnected }) };

        // Server log events, in list order, with their menu text.
        static readonly (ServerLogEvent e, string text)[] LogEventList = new (ServerLogEvent, string)[]
        {
            (ServerLogEvent.SERVERLOGEVENT_USER_CONNECTED, "People connecting"),
            (ServerLogEvent.SERVERLOGEVENT_USER_DISCONNECTED, "People disconnecting"),
            (ServerLogEvent.SERVERLOGEVENT_USER_LOGGEDIN, "Logins"),
            (ServerLogEvent.SERVERLOGEVENT_USER_LOGGEDOUT, "Logouts"),
            (ServerLogEvent.SERVERLOGEVENT_USER_LOGINFAILED, "Failed logins"),
            (ServerLogEvent.SERVERLOGEVENT_USER_TIMEDOUT, "Connections timing out"),
            (ServerLogEvent.SERVERLOGEVENT_USER_KICKED, "Kicks"),
            (ServerLogEvent.SERVERLOGEVENT_USER_BANNED, "Bans"),
            (ServerLogEvent.SERVERLOGEVENT_USER_UNBANNED, "Unbans"),
            (ServerLogEvent.SERVERLOGEVENT_USER_UPDATED, "People changing nickname or status"),
            (ServerLogEvent.SERVERLOGEVENT_USER_JOINEDCHANNEL, "Joining channels"),
            (ServerLogEvent.SERVERLOGEVENT_USER_LEFTCHANNEL, "Leaving channels"),
            (ServerLogEvent.SERVERLOGEVENT_USER_MOVED, "People being moved"),
            (ServerLogEvent.SERVERLOGEVENT_USER_TEXTMESSAGE_PRIVATE, "Direct messages"),
            (ServerLogEvent.SERVERLOGEVENT_USER_TEXTMESSAGE_CUSTOM, "Custom messages"),
            (ServerLogEvent.SERVERLOGEVENT_USER_TEXTMESSAGE_CHANNEL, "Channel messages"),
            (ServerLogEvent.SERVERLOGEVENT_USER_TEXTMESSAGE_BROADCAST, "Broadcasts"),
            (ServerLogEvent.SERVERLOGEVENT_CHANNEL_CREATED, "Channels created"),
            (ServerLogEvent.SERVERLOGEVENT_CHANNEL_UPDATED, "Channels changed"),
            (ServerLogEvent.SERVERLOGEVENT_CHANNEL_REMOVED, "Channels deleted"),
            (ServerLogEvent.SERVERLOGEVENT_FILE_UPLOADED, "Files uploaded"),
            (ServerLogEvent.SERVERLOGEVENT_FILE_DOWNLOADED, "Files downloaded"),
            (ServerLogEvent.SERVERLOGEVENT_FILE_DELETED, "Files deleted"),
            (ServerLogEvent.SERVERLOGEVENT_SERVER_UPDATED, "Server settings changed"),
            (ServerLogEvent.SERVERLOGEVENT_SERVER_SAVECONFIG, "Server settings saved"),
        };

        // Commands about user accounts and the server.
        static readonly HashSet<string> AccountCommands = new HashSet<string>
            { "/accounts", "/addaccount", "/editaccount", "/account", "/deleteaccount",
              "/accountinfo", "/server" };

        // Every command, in list order.
        static readonly string[] AllCommands = { "/channels", "/channel", "/join", "/people",
            "/info", "/create", "/edit", "/delete", "/topic", "/opme", "/files", "/upload",
            "/dm", "/nc", "/user", "/whois", "/hear", "/unhear", "/op", "/deop", "/move",
            "/kick", "/ban", "/subscribe", "/unsubscribe", "/mute", "/unmute", "/mm",
            "/mastermute", "/unmutemaster", "/volume", "/mc", "/mic", "/soundsvolume", "/output",
            "/input1", "/input2", "/hearmyself", "/audio", "/uservolume", "/userpan", "/deletefile",
            "/cancel", "/r", "/broadcast", "/stats", "/bans", "/channelbans", "/unban",
            "/server", "/accounts", "/addaccount", "/editaccount", "/deleteaccount", "/accountinfo",
            "/import", "/backup", "/restore", "/notifications", "/tray", "/connect", "/addserver",
            "/servers", "/editserver", "/deleteserver", "/settings", "/autoreconnect", "/interval",
            "/background", "/title", "/announcements", "/joins", "/logins", "/sounds", "/timestamps",
            "/chatlogs", "/logfolder", "/rememberchannel", "/startup", "/update", "/autoupdate",
            "/version", "/restart", "/help", "/leave", "/quit" };

        // Commands that depend on the rights of the account that is logged in.
        static readonly HashSet<string> RightsCommands = new HashSet<string> { "/accounts", "/addaccount",
            "/editaccount", "/deleteaccount", "/accountinfo", "/server", "/move", "/upload", "/files",
            "/dm", "/create", "/delete", "/edit", "/kick", "/ban", "/op", "/deop" };
    }
}
