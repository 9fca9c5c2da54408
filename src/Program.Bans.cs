/*
 * Menus and slash commands for a client built on the BearWare client library: hearing your own
 * voice, picking sound devices, editing the server's settings, replying to direct messages,
 * broadcasting, handling bans, and showing connection statistics. Most menus loop. Each pass
 * rebuilds the items from the saved config or the server, shows them with Menu or Form, and acts
 * on the key that comes back; a null or "0" key leaves. Edits are held in config, in a
 * ServerProperties copy or in local variables until a save action sends them. Audio changes reach
 * the running session under audioLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BearWare;

namespace TtCmd
{
    internal static partial class Program
    {
        // Hear myself: through the server, on this PC as sent, or on this PC from
        // each input. The monitor is restarted so a change here is used right away.
        private static void MenuHearMyself(SoundDevice[] devices)
        {
            // Shows the saved device's name when it is among the devices, "unplugged" when a
            // choice is saved but not present, and "none" when nothing is chosen.
            string Name(string key) { return AudioDevices.Find(config, key, devices) is SoundDevice found ? found.szDeviceName : AudioDevices.IsChosen(config, key) ? "unplugged" : "none"; }
            // Any mode other than "server" or "sent" is worded as the each-input mode, which
            // matches how the rest of the menu treats it.
            string ModeName(string m) { return m == "server" ? "the server" : m == "sent" ? "this PC, as sent (with voice processing)" : "this PC, each input"; }
            // Holds the last picked key, so the menu reopens on the item just used.
            var sel = "1";
            while (true)
            {
                // Read again on each pass, defaulting to "local", so a mode just cycled below
                // changes which items are built.
                var mode = S.Str("hear_mode", "local");
                var server = mode == "server";
                var sent = mode == "sent";
                // Each mode adds a toggle and a volume item: s and sv for the server, t and tv for
                // as sent, and 1, v1, 2, v2 for each input.
                var items = new List<(string, string)> { ("mode", "Hear through: " + ModeName(mode)) };
                if (server) { items.Add(("s", "Hear myself: " + OnOff("hear_server"))); items.Add(("sv", string.Format("Volume: {0}", config.GetInt("hear_server_volume")))); }
                else if (sent) { items.Add(("t", "Hear myself: " + OnOff("hear_sent"))); items.Add(("tv", string.Format("Volume: {0}", config.GetInt("hear_sent_volume")))); }
                else { items.Add(("1", "Input 1, " + Name("input_device_id") + ": " + OnOff("hear_input1"))); items.Add(("v1", string.Format("Input 1 volume: {0}", config.GetInt("hear_volume1")))); items.Add(("2", "Input 2, " + Name("input_device_id_2") + ": " + OnOff("hear_input2"))); items.Add(("v2", string.Format("Input 2 volume: {0}", config.GetInt("hear_volume2")))); }
                items.Add(("0", "Back"));
                var pick = Menu("Hear Myself", items, sel);
                if (pick == null || pick == "0") break;
                sel = pick;
                if (pick == "mode")
                {
                    // Cycles local, then sent, then server, then back to local. Any unrecognised
                    // saved value steps to local.
                    var next = mode == "local" ? "sent" : mode == "sent" ? "server" : "local";
                    config.Set("hear_mode", next);
                    Out.Print("Hear through " + ModeName(next) + ".");
                }
                else if (pick == "1" || pick == "2" || pick == "s" || pick == "t")
                {
                    var key = pick == "s" ? "hear_server" : pick == "t" ? "hear_sent" : pick == "1" ? "hear_input1" : "hear_input2";
                    var on = !config.GetBool(key);
                    config.Set(key, on);
                    Out.Print((pick == "s" || pick == "t") ? "Hear myself " + (on ? "on" : "off") + "." : "Hear input " + pick + " " + (on ? "on" : "off") + ".");
                }
                else if (pick == "sv" || pick == "tv" || pick == "v1" || pick == "v2")
                {
                    var key = pick == "sv" ? "hear_server_volume" : pick == "tv" ? "hear_sent_volume" : pick == "v1" ? "hear_volume1" : "hear_volume2";
                    int v;
                    // A null answer goes back to the menu with nothing saved. The continue also
                    // skips the monitor restart.
                    var typed = AskInt("Volume, 1 to 100 (50 is normal):");
                    if (typed == null) continue;
                    v = typed.Value;
                    // Values outside 1 to 100, such as 0 or 150, are refused and nothing is stored
                    // or restarted.
                    if (v < 1 || v > 100) { Out.Print("Volume must be from 1 to 100."); continue; }
                    config.Set(key, (long)v);
                    Out.Print(string.Format("Volume {0}.", v));
                }
                // Reached after a mode change, a toggle or an accepted volume. The session is
                // checked and restarted under audioLock; with no session, the new settings are
                // only stored.
                lock (audioLock) { if (session != null) session.RestartMonitor(); }
            }
        }

        // Other menus

        // The sound devices menu.
        private static void PickDevice(SoundDevice[] devices, string key, string title, bool allowNone)
        {
            // Choices gives the devices offered for this key. With none, the menu is not shown,
            // even when None is allowed.
            var list = AudioDevices.Choices(devices, key);
            if (list.Length == 0) { Out.Print("No sound devices found."); return; }
            var items = new List<(string key, string label)>();
            if (allowNone) items.Add(("none", "None"));
            for (int i = 0; i < list.Length; i++) items.Add(((i + 1).ToString(), list[i].szDeviceName));
            // The saved device is located in list by nDeviceID. When it is missing or nothing is
            // saved, the menu starts on "none".
            var saved = AudioDevices.Find(config, key, devices); int sel = -1; if (saved is SoundDevice cur) sel = Array.FindIndex(list, d => d.nDeviceID == cur.nDeviceID);
            var pick = Menu(title, items, sel >= 0 ? (sel + 1).ToString() : "none");
            // A cancelled menu leaves the saved choice as it was.
            if (pick == null) return;
            SoundDevice? chosen = pick == "none" ? (SoundDevice?)null : list[int.Parse(pick) - 1];
            AudioDevices.Choose(config, key, chosen);
            // Only the output device key also refreshes sound output, before the session's audio
            // is set up again.
            if (key == "output_device_id") RefreshSoundOutput();
            // Audio is set up again with the current master mute state, under audioLock, and only
            // when a session exists.
            lock (audioLock) { if (session != null) session.ReinitAudio(masterMuted); }
            Out.Print(title + ": " + (chosen is SoundDevice d ? d.szDeviceName : "none"));
        }

        // The server's own settings: what it calls itself, how busy it lets itself
        // get, when it drops people, what it writes to its log, and how fast each
        // kind of thing may be sent.

        private static void MenuServer(Session s)
        {
            // Without the update-server-properties right, the menu does not open.
            if (!Allowed(s, UserRight.USERRIGHT_UPDATE_SERVERPROPERTIES, "change the server's settings")) return;
            var props = new ServerProperties();
            // props is filled by the server. If reading fails, nothing is shown.
            if (!s.Tt.GetServerProperties(ref props)) { Out.Print("Could not read the server's settings."); return; }
            // Null strings become empty ones before the fields read them and before props can be
            // sent back by DoUpdateServer.
            props.szServerName = props.szServerName ?? "";
            props.szMOTD = props.szMOTD ?? "";
            props.szMOTDRaw = props.szMOTDRaw ?? "";
            props.szServerVersion = props.szServerVersion ?? "";
            props.szServerProtocolVersion = props.szServerProtocolVersion ?? "";
            props.szAccessToken = props.szAccessToken ?? "";
            // The ports as first read. They let the port fields and the save step tell when a port
            // was changed.
            int tcp = props.nTcpPort;
            int udp = props.nUdpPort;
            // A limit is listed and entered in kilobytes a second, while the server
            // keeps it in bytes a second.
            Field Limit(string key, string label, Func<int> get, Action<int> set) { return Number(key, label, () => get() / 1024, v => set(v * 1024), 0, 1000000, 8, "", v => v == 0 ? "no limit" : string.Format("{0} KB per second", v)); }
            var list = new List<Field>
            {
                Text("name", "Server name", () => props.szServerName, v => props.szServerName = v),
                Text("motd", "Message of the day", () => props.szMOTDRaw, v => props.szMOTDRaw = v),
                Number("max", "Maximum people", () => props.nMaxUsers, v => props.nMaxUsers = v, 1, 100000, 1),
            };
            list.Add(Number("attempts", "Wrong passwords before a ban", () => props.nMaxLoginAttempts, v => props.nMaxLoginAttempts = v, 0, 1000, 1, "", v => v == 0 ? "no limit" : v.ToString()));
            list.Add(Number("perip", "Logins from one address", () => props.nMaxLoginsPerIPAddress, v => props.nMaxLoginsPerIPAddress = v, 0, 1000, 1, "", v => v == 0 ? "no limit" : v.ToString()));
            list.Add(Number("delay", "Time between logins from one address", () => props.nLoginDelayMSec, v => props.nLoginDelayMSec = v, 0, 600000, 100, "", v => v == 0 ? "none" : string.Format("{0} milliseconds", v)));
            list.Add(Number("timeout", "Drop people who stop answering after", () => props.nUserTimeout, v => props.nUserTimeout = v, 1, 3600, 1, " seconds"));
            list.Add(Limit("voice", "Voice limit", () => props.nMaxVoiceTxPerSecond, v => props.nMaxVoiceTxPerSecond = v));
            list.Add(Limit("video", "Video limit", () => props.nMaxVideoCaptureTxPerSecond, v => props.nMaxVideoCaptureTxPerSecond = v));
            list.Add(Limit("media", "Media file limit", () => props.nMaxMediaFileTxPerSecond, v => props.nMaxMediaFileTxPerSecond = v));
            list.Add(Limit("desktop", "Desktop sharing limit", () => props.nMaxDesktopTxPerSecond, v => props.nMaxDesktopTxPerSecond = v));
            list.Add(Limit("total", "Total limit", () => props.nMaxTotalTxPerSecond, v => props.nMaxTotalTxPerSecond = v));
            list.Add(Bool("autosave", "Save changes to disk automatically", () => props.bAutoSave, v => props.bAutoSave = v));
            list.Add(Do("log", "Server log", () =>
            {
                // Builds one Bool field per log event, keyed "l" plus the flag's number. Turning
                // it on ORs the bit into uServerLogEvents, and turning it off clears it with AND
                // NOT. The change goes into props only, until the form is saved.
                var kinds = LogEventList.Select(l => Bool("l" + ((uint)l.Item1).ToString(), l.Item2, () => (props.uServerLogEvents & l.Item1) != 0, on => props.uServerLogEvents = on ? props.uServerLogEvents | l.Item1 : props.uServerLogEvents & ~l.Item1)).ToList();
                // This sub-form offers only Done, then returns to the server form.
                Form("Server log", kinds, new List<(string, string)> { ("0", "Done") });
            }));
            list.Add(Number("tcp", "TCP port", () => props.nTcpPort, v => props.nTcpPort = v, 1, 65535, 1, "", v => string.Format("{0}{1}", v, v != tcp ? ", after the server restarts" : "")));
            list.Add(Number("udp", "UDP port", () => props.nUdpPort, v => props.nUdpPort = v, 1, 65535, 1, "", v => string.Format("{0}{1}", v, v != udp ? ", after the server restarts" : "")));
            list.Add(new Field { Key = "version", Label = "Server version", Show = () => props.szServerVersion + ", protocol " + props.szServerProtocolVersion });
            // Shows the log item as a count, such as "3 of 10 kinds", in place of its default
            // display.
            list[13].Show = () => string.Format("{0} of {1} kinds", LogEventList.Count(l => (props.uServerLogEvents & l.Item1) != 0), LogEventList.Length);

            // Save is always offered. Saving to disk is added only for admins, and Cancel comes
            // last.
            var actions = new List<(string key, string label)> { ("save", "Save changes") };
            if (IsAdmin(s)) actions.Add(("disk", "Save the server's settings to disk now"));
            actions.Add(("0", "Cancel"));
            while (true)
            {
                // Form returns an action key. Field edits have already been written into props.
                var pick = Form("Server settings", list, actions);
                if (pick == null || pick == "0") break;
                // Asks the server to write its current settings to disk. The pending edits in
                // props are not sent by this step.
                if (pick == "disk")
                {
                    if (s.Run(() => s.Tt.DoSaveConfig())) Out.Print("Server settings saved to disk.");
                    continue;
                }
                // A changed port must be confirmed. Declining returns to the form with every edit
                // kept.
                if ((props.nTcpPort != tcp || props.nUdpPort != udp)
                    && !Confirm("New ports work after the server restarts, and your saved server here needs the new port too. Change them?")) continue;
                // Any other action sends all of props. On failure, the loop shows the form again.
                if (s.Run(() => s.Tt.DoUpdateServer(props)))
                {
                    Out.Print(props.bAutoSave ? "Server settings saved." : "Server settings changed. Save them to disk to keep them after a restart.");
                    // An admin with autosave off stays in the form after a successful change, so
                    // they can still save to disk. Everyone else leaves.
                    if (props.bAutoSave || !IsAdmin(s)) break;
                }
            }
        }

        // Social

        private static bool SocialCommand(string cmd, string[] parts, Session s)
        {
            // The words after the command, joined with single spaces. Empty when there are none.
            string rest = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "";
            switch (cmd)
            {
                // Each handled command returns true, and an unknown one returns false.
                case "/r": Reply(s, rest); return true;
                case "/broadcast": Broadcast(s, rest); return true;
                case "/bans": MenuBans(s, 0); return true;
                case "/channelbans":
                    // Defaults to the user's own channel. A name given is looked up instead, and
                    // an unknown one is reported while still counting as handled.
                    int cid = s.Tt.GetMyChannelID(); if (rest != "") { var found = s.FindChannel(rest); if (found == null) { Out.Print("Channel " + rest + " not found."); return true; } cid = found.Value; }
                    // An id of 0 or below means no channel, so a user outside any channel must
                    // give a name.
                    if (cid <= 0) { Out.Print("Join a channel first, with /join."); return true; }
                    MenuBans(s, cid); return true;
                // /unban needs a name or address to search for.
                case "/unban": if (rest == "") { Out.Print("Usage: /unban name or address"); return true; } UnbanCommand(s, rest); return true;
                case "/stats": Stats(s); return true;
                case "/userpan": UserPanCommand(s, parts); return true;
                default: return false;
            }
        }

        // Reply to the person the last DM came from, found again by username when
        // their user id is gone. Without text, ask for it once and send.
        private static void Reply(Session s, string text)
        {
            // 0 means no direct message has been received.
            if (s.LastDmFrom == 0) { Out.Print("No direct messages yet."); return; }
            var u = new User();
            // When the stored user id no longer resolves, the person is looked for by the username
            // saved with the last message.
            if (!s.Tt.GetUser(s.LastDmFrom, ref u))
            {
                // The cast to User? makes FirstOrDefault return null when nobody matches, instead
                // of an empty User.
                var again = s.LastDmUsername != "" ? s.Users().Cast<User?>().FirstOrDefault(x => x.Value.szUsername == s.LastDmUsername) : null;
                if (again == null) { Out.Print("They are not on the server any more."); return; }
                u = again.Value;
            }
            var other = Session.Nick(u);
            // An empty or cancelled answer sends nothing.
            if (text == "") { var typed = Ask("Reply to " + other + ":"); if (string.IsNullOrEmpty(typed)) return; text = typed; }
            // Sent to u.nUserID, which may be the id found through the username lookup rather than
            // LastDmFrom.
            s.SendText(TextMsgType.MSGTYPE_USER, u.nUserID, 0, text);
            s.Chat("DM to " + other + ": " + text, Sounds.Kind.DirectMessageSent);
        }

        // Broadcast text to everyone on the server. This needs the broadcast right.
        private static void Broadcast(Session s, string text)
        {
            // Without the broadcast right, nothing is asked or sent.
            if (!Allowed(s, UserRight.USERRIGHT_TEXTMESSAGE_BROADCAST, "send broadcasts")) return;
            if (text == "") { var typed = Ask("Broadcast to everyone on the server:"); if (string.IsNullOrEmpty(typed)) return; text = typed; }
            // A broadcast is sent with 0 as both the user and channel ids.
            s.SendText(TextMsgType.MSGTYPE_BROADCAST, 0, 0, text);
            s.Chat("Broadcast sent: " + text, Sounds.Kind.MessageSent);
        }

        // Whether this session may see or change the bans of a channel, or of the
        // server when channelId is 0.
        private static bool MayBan(Session s, int channelId) { return channelId != 0 ? May(s, UserRight.USERRIGHT_BAN_USERS, channelId) : Can(s, UserRight.USERRIGHT_BAN_USERS); }

        // The name a ban is shown by.
        private static string BanName(BannedUser b) { return b.szNickname != "" ? b.szNickname : b.szUsername != "" ? b.szUsername : b.szIPAddress != "" ? b.szIPAddress : "unknown"; }

        // A ban as one line: what it is against and where it applies.
        private static string BanLine(BannedUser b)
        {
            // Begins with the shown name. The username is added only when it is not already that
            // name.
            var parts = new List<string> { BanName(b) };
            if (b.szUsername != "" && b.szUsername != BanName(b)) parts.Add("username " + b.szUsername);
            // A ban by username only adds "by username" and leaves out the address. For example,
            // nickname Sam, username sam1 and only the username flag give "Sam, username sam1, by
            // username".
            if ((b.uBanTypes & BanType.BANTYPE_USERNAME) != 0 && (b.uBanTypes & BanType.BANTYPE_IPADDR) == 0) parts.Add("by username");
            else if (b.szIPAddress != "" && b.szIPAddress != BanName(b)) parts.Add("address " + b.szIPAddress);
            // The channel path is added only for a channel ban that has one.
            if ((b.uBanTypes & BanType.BANTYPE_CHANNEL) != 0 && b.szChannelPath != "") parts.Add("in " + b.szChannelPath);
            return string.Join(", ", parts);
        }

        // The title of a list of bans, which is the server's on channel 0.
        private static string BansTitle(Session s, int channelId) { return channelId != 0 ? "Bans in " + s.ChannelName(channelId) : "Server bans"; }

        // A list of bans. Its title shows how many there are and that Delete
        // unbans the one selected.
        private static void MenuBans(Session s, int channelId)
        {
            // Refuses with a message suited to server or channel bans, and plays the error sound.
            if (!MayBan(s, channelId)) { Out.Print(channelId == 0 ? "You do not have permission to see the server's bans." : "Only operators of that channel and people who may ban can see its bans."); Sounds.Play(Sounds.Kind.Error); return; }
            string sel = null;
            while (true)
            {
                // The bans are fetched again on each pass, so an unban or a new ban shows the next
                // time round.
                var list = s.ListBans(channelId);
                if (list == null) { Out.Print("Could not get the bans."); return; }
                // Keys "b0", "b1", and so on are indexes into this pass's list.
                var items = list.Select((b, i) => ("b" + i, BanLine(b))).ToList();
                items.Add(("add", "Add a ban"));
                items.Add(("0", "Back"));
                // A title like "Server bans, 2, Delete unbans", or "Server bans, none" when the
                // list is empty.
                var pick = Menu(BansTitle(s, channelId) + ", " + (list.Count == 0 ? "none" : list.Count.ToString()) + (list.Count > 0 ? ", Delete unbans" : ""), items, sel, null, true);
                if (pick == null || pick == "0") break;
                // A Delete press comes back as DeletePrefix plus the item's key. Only ban keys
                // unban; Delete on another item just keeps it selected.
                if (pick.StartsWith(MainForm.DeletePrefix))
                {
                    var key = pick.Substring(MainForm.DeletePrefix.Length);
                    // For example, "b2" unbans list[2], after Unban's confirmation.
                    if (key.StartsWith("b")) Unban(s, list[int.Parse(key.Substring(1))]);
                    sel = key;
                    continue;
                }
                sel = pick;
                if (pick == "add") AddBan(s, channelId); else MenuBan(s, list[int.Parse(pick.Substring(1))]);
            }
        }

        // One ban from its list: unban it or show its details.
        private static void MenuBan(Session s, BannedUser b)
        {
            // Back or a cancelled menu does nothing.
            var pick = Menu(BanName(b), new List<(string, string)> { ("unban", "Unban"), ("info", "Details"), ("0", "Back") });
            if (pick == "unban") Unban(s, b);
            else if (pick == "info") BanDetails(b);
        }

        /// <summary>
        /// Prints the names, what the ban is against, and its scope, time and owner where known. A
        /// ban with neither the username nor the address flag is described as by address.
        /// </summary>
        private static void BanDetails(BannedUser b)
        {
            var against = new List<string>();
            if ((b.uBanTypes & BanType.BANTYPE_USERNAME) != 0) against.Add("username");
            if ((b.uBanTypes & BanType.BANTYPE_IPADDR) != 0) against.Add("address");
            Out.Print(BanName(b) + (b.szUsername != "" ? ", username " + b.szUsername : "") + (b.szIPAddress != "" ? ", address " + b.szIPAddress : "") + ".");
            Out.Print("Banned by " + (against.Count == 0 ? "address" : string.Join(" and ", against)) + ((b.uBanTypes & BanType.BANTYPE_CHANNEL) != 0 ? " from " + (b.szChannelPath == "" ? "a channel" : b.szChannelPath) : " from the server") + ".");
            // Time and owner are printed together when the time is known, and the owner alone
            // otherwise.
            if (b.szBanTime != "") Out.Print("Banned " + b.szBanTime + (b.szOwner != "" ? " by " + b.szOwner : "") + ".");
            else if (b.szOwner != "") Out.Print("Banned by " + b.szOwner + ".");
        }

        // Remove one ban, asking first so that it cannot go by being picked by accident.
        private static void Unban(Session s, BannedUser b)
        {
            if (!Confirm("Unban " + BanName(b) + "?")) return;
            // Success is reported only when s.Run says the unban worked.
            if (s.Run(() => s.Tt.DoUnBanUserEx(b))) Out.Print("Unbanned " + BanName(b) + ".");
        }

        // Ban someone, by username or by address, from the server or from a channel.
        private static void AddBan(Session s, int channelId)
        {
            // The form starts on ban by username, with no one typed.
            var byName = true; var value = "";
            var list = new List<Field>
            {
                Choice("by", "Ban by", new[] { (true, "username"), (false, "address") }, () => byName, v => byName = v),
                Text("value", "Who", () => value, v => value = v, false),
            };
            while (true)
            {
                var pick = Form(channelId == 0 ? "Ban from the server" : "Ban from " + s.ChannelName(channelId), list, new List<(string, string)> { ("save", "Ban"), ("0", "Cancel") });
                if (pick == null || pick == "0") return;
                // An empty value keeps the form open, with a prompt for what is missing.
                if (value == "") { Out.Print(byName ? "Type the username first." : "Type the address first."); continue; }
                // Only a channel ban gets the channel's path, filled in by the client; a server
                // ban keeps an empty path.
                string path = ""; if (channelId > 0) s.Tt.GetChannelPath(channelId, ref path);
                // Only the chosen field carries the value. The type is username or address, with
                // the channel flag added for a channel ban, and the other text fields are empty
                // rather than null.
                var ban = new BannedUser { szIPAddress = byName ? "" : value, szUsername = byName ? value : "", szChannelPath = path, szBanTime = "", szNickname = "", szOwner = "", uBanTypes = (byName ? BanType.BANTYPE_USERNAME : BanType.BANTYPE_IPADDR) | (channelId > 0 ? BanType.BANTYPE_CHANNEL : 0) };
                // On success the loop ends. On failure the form shows again with the entries kept.
                if (s.Run(() => s.Tt.DoBanUserEx(channelId, ban))) break;
            }
            Out.Print("Banned " + value + ".");
        }

        // Remove a ban given on the command line, looked up in the server's bans and
        // the current channel's. A text that matches more than one ban asks which.
        private static void UnbanCommand(Session s, string what)
        {
            // Server bans come first, then the current channel's, each only when the user may see
            // them. A list that cannot be fetched is skipped.
            var list = new List<BannedUser>();
            int nowChan = s.Tt.GetMyChannelID();
            if (MayBan(s, 0)) { var all = s.ListBans(0); if (all != null) list.AddRange(all); }
            if (nowChan > 0 && MayBan(s, nowChan)) { var ch = s.ListBans(nowChan); if (ch != null) list.AddRange(ch); }
            // A case-insensitive substring match on nickname, username or address, so "bob"
            // matches "Bobby".
            var found = list.Where(b => new[] { b.szNickname, b.szUsername, b.szIPAddress }.Any(x => x != "" && x.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            if (found.Count == 0) { Out.Print("No ban matches " + what + "."); return; }
            // A single match goes straight to Unban, which still asks for confirmation.
            var pick = found[0];
            if (found.Count > 1)
            {
                // Matches are numbered from 1, so choice "2" selects found[1].
                var items = found.Select((m, i) => ((i + 1).ToString(), BanLine(m))).ToList(); items.Add(("0", "Cancel"));
                var choice = Menu("Which " + what + "?", items);
                if (choice == null || choice == "0") return;
                pick = found[int.Parse(choice) - 1];
            }
            Unban(s, pick);
        }

        // The connection: how far away the server is, and how many kilobits a second
        // is moving one way and the other, both overall and for voice. Two readings are
        // taken a second apart, since the client only counts bytes.
        private static void Stats(Session s)
        {
            // A negative ping time is shown as not known yet.
            string Ms(int v) { return v >= 0 ? string.Format("{0} milliseconds", v) : "not known yet"; }
            // Over the one-second gap, a byte difference is a per-second rate. For example, 4000
            // bytes gives 4000 * 8 / 1000 = 32 kbps.
            string Kbps(long bytes) { return string.Format("{0:0.#} kbps", bytes * 8 / 1000.0); }
            var first = new ClientStatistics();
            // Only the first reading is checked. If it fails, no statistics are shown.
            if (!s.Tt.GetClientStatistics(ref first)) { Out.Print("No statistics yet."); return; }
            // Blocks the calling thread for the one second between readings.
            Thread.Sleep(1000);
            var second = new ClientStatistics();
            s.Tt.GetClientStatistics(ref second);
            Out.Print("Ping " + Ms(second.nUdpPingTimeMs) + ", over TCP " + Ms(second.nTcpPingTimeMs) + ".");
            Out.Print("Now: sending " + Kbps(second.nUdpBytesSent - first.nUdpBytesSent) + ", receiving " + Kbps(second.nUdpBytesRecv - first.nUdpBytesRecv) + "; voice " + Kbps(second.nVoiceBytesSent - first.nVoiceBytesSent) + " out, " + Kbps(second.nVoiceBytesRecv - first.nVoiceBytesRecv) + " in.");
            // Totals come from the second reading alone.
            Out.Print("Since connecting: sent " + SizeText(second.nUdpBytesSent) + ", received " + SizeText(second.nUdpBytesRecv) + ".");

            // Voice packets lost, per person in this channel. Someone with no voice
            // received yet is left out rather than shown as zero.
            int ch = s.Tt.GetMyChannelID();
            // Outside a channel, the per-person losses are skipped.
            if (ch <= 0) return;
            var losses = new List<string>();
            // Everyone in the channel but the user, ordered by nickname without regard to case.
            foreach (var u in UsersIn(s, ch).Where(u => u.nUserID != s.Tt.GetMyUserID()).OrderBy(Session.Nick, StringComparer.OrdinalIgnoreCase))
            {
                var stats = new UserStatistics();
                if (s.Tt.GetUserStatistics(u.nUserID, ref stats))
                {
                    // Packets expected are those received plus those lost. For example, 95
                    // received and 5 lost give 5 * 100.0 / 100 = 5%.
                    long expected = stats.nVoicePacketsRecv + stats.nVoicePacketsLost;
                    if (expected > 0) losses.Add(string.Format("{0} {1:0.#}%", Session.Nick(u), stats.nVoicePacketsLost * 100.0 / expected));
                }
            }
            // Prints the gathered losses, or a note when no one in the channel had voice to count.
            Out.Print(losses.Count == 0 ? "No voice received yet in your channel." : "Voice packets lost: " + string.Join(", ", losses) + ".");
        }
    }
}
