/*
 * Adds console commands and menus to Program: a per-channel list of who may talk, an audio codec
 * editor, per-account command checks, extra slash commands, saved-server management and desktop
 * notifications. ExtraCommand receives the command word, the split parts and the raw line. It
 * returns false only for words it does not own, so another handler can try them; the rest go to
 * menus, config setters or session helpers. Denied decides what a session's account may run, and
 * Help filters its list through it. Settings live in the shared config and S objects, and the
 * server indexes kept in auto_login_idx and sessionServer must be shifted whenever a server is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Windows.Forms;
using System.Xml.Linq;
using BearWare;

namespace TtCmd
{
    static partial class Program
    {
        /// <summary>
        /// Rebuilds the channel's transmitUsers array from a form with an Everyone box and one box
        /// per user now in the channel, sorted by nickname ignoring case. The flat array is read as
        /// up to 128 (user ID, value) pairs and written back as a fresh 256-int array, and ch is
        /// returned with that new array.
        /// </summary>
        static Channel ClassroomMenu(Session s, Channel ch)
        {
            var pairs = new Dictionary<int, int>();
            // Every even slot is checked, so a zero ID in the middle does not end the scan. For
            // example [5, 3, 0, 0, 9, 3, …] gives {5: 3, 9: 3}. If an ID appears twice, the later
            // pair's value wins.
            for (var i = 0; i < 128; i++) if (ch.transmitUsers[i * 2] != 0) pairs[ch.transmitUsers[i * 2]] = ch.transmitUsers[i * 2 + 1];
            // Ticking Everyone replaces every listed pair with the free-for-all ID, so all in the
            // channel may talk; unticking it takes that ID out again.
            const int all = TeamTalkBase.TT_TRANSMITUSERS_FREEFORALL;
            // Ticking Everyone drops all per-user entries at once, so unticking it later in the
            // same form does not bring them back.
            var items = new List<Field> { Bool("all", "Everyone", () => pairs.ContainsKey(all), v => { if (v) { pairs.Clear(); pairs[all] = (int)Rights.Transmit; } else pairs.Remove(all); }) };
            // Only users now in the channel get a box, but pairs for IDs not in the channel are
            // never removed and are written back unchanged.
            foreach (var u in UsersIn(s, ch.nChannelID).OrderBy<User, string>(Session.Nick, StringComparer.OrdinalIgnoreCase))
            {
                var id = u.nUserID;
                items.Add(Bool("u" + id, Session.Nick(u), () => pairs.ContainsKey(id), v =>
                {
                    // Removing first keeps one entry per user; a ticked box then stores
                    // Rights.Transmit as that user's value, replacing whatever value was read from the
                    // channel.
                    pairs.Remove(id);
                    if (v) pairs[id] = (int)Rights.Transmit;
                }));
            }
            // The form's result is not checked and there is no cancel choice, so whatever the
            // boxes left in pairs is always written back.
            Form("Who can talk", items, new List<(string, string)> { ("0", "Done") });
            // Unused slots stay zero, which the read loop above treats as empty.
            ch.transmitUsers = new int[256];
            // Take(128) keeps the count within the 256-slot array, and pairs go in dictionary
            // enumeration order. Example: pairs holding only the free-for-all entry fill slots 0
            // and 1, and every later slot stays 0.
            int j = 0; foreach (var pair in pairs.Take(128)) { ch.transmitUsers[j * 2] = pair.Key; ch.transmitUsers[j * 2 + 1] = pair.Value; ++j; }
            return ch;
        }
        /// <summary>
        /// Builds a one-line summary for the active codec; any codec value not listed gives "no
        /// codec". Opus example: 48000 Hz, 2 channels, 32000 bps, application 2049 reads "Opus, 48
        /// kHz, stereo, 32 kbps, music". A rate of 22050 would show 22.1 through the 0.# format.
        /// The bitrate uses integer division, so 31999 shows as 31, and any application other than
        /// 2049 reads "voice".
        /// </summary>
        static string CodecText(AudioCodec c)
        {
            switch (c.nCodec)
            {
                case Codec.OPUS_CODEC: return String.Format("Opus, {0:0.#} kHz, {1}, {2} kbps, {3}", c.opus.nSampleRate / 1000.0, c.opus.nChannels == 2 ? "stereo" : "mono", c.opus.nBitRate / 1000, c.opus.nApplication == 2049 ? "music" : "voice");
                case Codec.SPEEX_CODEC: return String.Format("Speex, {0}, quality {1}", BandName(c.speex.nBandmode), c.speex.nQuality);
                case Codec.SPEEX_VBR_CODEC: return String.Format("Speex VBR, {0}, quality {1}", BandName(c.speex_vbr.nBandmode), c.speex_vbr.nQuality);
                default: return "no codec";
            }
        }
        /// <summary>
        /// 0 is narrow band and 1 is wide band; every other value, including negatives, is reported
        /// as ultra-wide band.
        /// </summary>
        static string BandName(int b) { if (b == 1) return "wide band"; return b == 0 ? "narrow band" : "ultra-wide band"; }
        /// <summary>
        /// Edits a codec through one form holding the fields of all three codecs, each shown only
        /// while its codec is selected. Setters write into c, and the chosen button decides whether
        /// c or the untouched start is returned.
        /// </summary>
        static AudioCodec CodecMenu(AudioCodec start)
        {
            var c = start;
            // Attaches a visibility predicate to a field. The predicates read c.nCodec each time
            // they are evaluated, so a field follows the current codec choice rather than the
            // starting one.
            Field Only(Field f, Func<bool> when) { f.Visible = when; return f; }
            List<Field> items = new List<Field>();
            // Choosing no codec leaves every codec-specific field hidden, because no visibility
            // predicate matches NO_CODEC.
            items.Add(Choice("codec", "Codec", new[] { (Codec.OPUS_CODEC, "Opus"), (Codec.SPEEX_CODEC, "Speex"), (Codec.SPEEX_VBR_CODEC, "Speex VBR"), (Codec.NO_CODEC, "none, no voice") }, () => c.nCodec, v => c.nCodec = v));
            items.Add(Only(Choice("orate", "Sample rate", new[] { (8000, "8 kHz"), (12000, "12 kHz"), (16000, "16 kHz"), (24000, "24 kHz"), (48000, "48 kHz") }, () => c.opus.nSampleRate, v => c.opus.nSampleRate = v), () => c.nCodec == Codec.OPUS_CODEC));
            items.Add(Only(Choice("och", "Channels", new[] { (1, "mono"), (2, "stereo") }, () => c.opus.nChannels, v => c.opus.nChannels = v), () => c.nCodec == Codec.OPUS_CODEC));
            items.Add(Only(Choice("oapp", "Tuned for", new[] { (2048, "voice"), (2049, "music") }, () => c.opus.nApplication, v => c.opus.nApplication = v), () => c.nCodec == Codec.OPUS_CODEC));
            // The field shows kilobits while the struct stores bits per second. For example, 32000
            // is shown as 32, and entering 64 stores 64000.
            items.Add(Only(Number("obit", "Bitrate", () => c.opus.nBitRate / 1000, v => c.opus.nBitRate = v * 1000, 6, 510, 8, " kbps", null), () => c.nCodec == Codec.OPUS_CODEC));
            // Each toggle sets one Opus switch and keeps the others as they were.
            items.Add(Only(Bool("ovbr", "Variable bitrate", () => c.opus.bVBR, v => c.opus.bVBR = v), () => c.nCodec == Codec.OPUS_CODEC));
            items.Add(Only(Bool("ovbrc", "Constrained variable bitrate", () => c.opus.bVBRConstraint, v => c.opus.bVBRConstraint = v), () => c.nCodec == Codec.OPUS_CODEC));
            items.Add(Only(Number("ocx", "Complexity", () => c.opus.nComplexity, v => c.opus.nComplexity = v, 0, 10, 1, "", null), () => c.nCodec == Codec.OPUS_CODEC));
            items.Add(Only(Bool("ofec", "Error correction", () => c.opus.bFEC, v => c.opus.bFEC = v), () => c.nCodec == Codec.OPUS_CODEC));
            items.Add(Only(Bool("odtx", "Send nothing during silence", () => c.opus.bDTX, v => c.opus.bDTX = v), () => c.nCodec == Codec.OPUS_CODEC));
            items.Add(Only(Number("otx", "Packet interval", () => c.opus.nTxIntervalMSec, v => c.opus.nTxIntervalMSec = v, 10, 500, 10, " milliseconds", null), () => c.nCodec == Codec.OPUS_CODEC));
            // The 2.5 millisecond choice is stored as 2 and the 0 choice means the packet interval
            // is used. A stored value outside this list has no matching label.
            items.Add(Only(Choice("ofs", "Frame size", new[] { (0, "same as packet interval"), (2, "2.5 milliseconds"), (5, "5 milliseconds"), (10, "10 milliseconds"), (20, "20 milliseconds"), (40, "40 milliseconds"), (60, "60 milliseconds"), (80, "80 milliseconds"), (100, "100 milliseconds"), (120, "120 milliseconds") }, () => c.opus.nFrameSizeMSec, v => c.opus.nFrameSizeMSec = v), () => c.nCodec == Codec.OPUS_CODEC));
            // Speex and Speex VBR keep separate settings in c.speex and c.speex_vbr, so switching
            // between them carries no values across; both reuse the shared Bands list.
            items.Add(Only(Choice("sband", "Band", Bands, () => c.speex.nBandmode, v => c.speex.nBandmode = v), () => c.nCodec == Codec.SPEEX_CODEC));
            items.Add(Only(Number("sq", "Quality", () => c.speex.nQuality, v => c.speex.nQuality = v, 0, 10, 1, "", null), () => c.nCodec == Codec.SPEEX_CODEC));
            items.Add(Only(Number("stx", "Packet interval", () => c.speex.nTxIntervalMSec, v => c.speex.nTxIntervalMSec = v, 20, 500, 20, " milliseconds", null), () => c.nCodec == Codec.SPEEX_CODEC));
            items.Add(Only(Bool("sst", "Stereo playback", () => c.speex.bStereoPlayback, v => c.speex.bStereoPlayback = v), () => c.nCodec == Codec.SPEEX_CODEC));
            items.Add(Only(Choice("vband", "Band", Bands, () => c.speex_vbr.nBandmode, v => c.speex_vbr.nBandmode = v), () => c.nCodec == Codec.SPEEX_VBR_CODEC));
            items.Add(Only(Number("vq", "Quality", () => c.speex_vbr.nQuality, v => c.speex_vbr.nQuality = v, 0, 10, 1, "", null), () => c.nCodec == Codec.SPEEX_VBR_CODEC));
            // A bitrate of 0 is displayed as "by quality" and any other value in bits per second.
            // The maximum bitrate below shows 0 as "no limit".
            items.Add(Only(Number("vbit", "Bitrate", () => c.speex_vbr.nBitRate, v => c.speex_vbr.nBitRate = v, 0, 44000, 1000, "", v => v == 0 ? "by quality" : String.Format("{0} bits per second", v)), () => c.nCodec == Codec.SPEEX_VBR_CODEC));
            items.Add(Only(Number("vmax", "Maximum bitrate", () => c.speex_vbr.nMaxBitRate, v => c.speex_vbr.nMaxBitRate = v, 0, 44000, 1000, "", v => v == 0 ? "no limit" : String.Format("{0} bits per second", v)), () => c.nCodec == Codec.SPEEX_VBR_CODEC));
            items.Add(Only(Bool("vdtx", "Send nothing during silence", () => c.speex_vbr.bDTX, v => c.speex_vbr.bDTX = v), () => c.nCodec == Codec.SPEEX_VBR_CODEC));
            items.Add(Only(Number("vtx", "Packet interval", () => c.speex_vbr.nTxIntervalMSec, v => c.speex_vbr.nTxIntervalMSec = v, 20, 500, 20, " milliseconds", null), () => c.nCodec == Codec.SPEEX_VBR_CODEC));
            items.Add(Only(Bool("vst", "Stereo playback", () => c.speex_vbr.bStereoPlayback, v => c.speex_vbr.bStereoPlayback = v), () => c.nCodec == Codec.SPEEX_VBR_CODEC));
            // Only the "cancel" result returns start; "Done" or any other result returns the
            // edited c.
            return Form("Audio", items, new List<(string, string)> { ("0", "Done"), ("cancel", "Cancel") }) == "cancel" ? start : c;
        }

        /// <summary>
        /// Returns null when the session's account may run cmd, otherwise a message to print.
        /// Commands with no case here are allowed. Can checks a right on its own, while May also
        /// takes the current channel for channel-scoped commands. /files passes with either the
        /// download or the upload right.
        /// </summary>
        static string Denied(string cmd, Session s)
        {
            // Read once up front, even for commands that do not use the channel.
            var channel = s.Tt.GetMyChannelID();
            bool allowed;
            switch (cmd)
            {
                case "/accounts": case "/addaccount": case "/editaccount":
                case "/accountinfo": case "/account": case "/deleteaccount":
                    allowed = IsAdmin(s); break;
                case "/server":
                    allowed = Can(s, UserRight.USERRIGHT_UPDATE_SERVERPROPERTIES); break;
                case "/move":
                    allowed = Can(s, UserRight.USERRIGHT_MOVE_USERS); break;
                case "/upload":
                    allowed = Can(s, UserRight.USERRIGHT_UPLOAD_FILES); break;
                case "/files":
                    allowed = Can(s, UserRight.USERRIGHT_DOWNLOAD_FILES) || Can(s, UserRight.USERRIGHT_UPLOAD_FILES); break;
                case "/dm": case "/pm": case "/r":
                    allowed = Can(s, UserRight.USERRIGHT_TEXTMESSAGE_USER); break;
                case "/broadcast":
                    allowed = Can(s, UserRight.USERRIGHT_TEXTMESSAGE_BROADCAST); break;
                case "/bans":
                    allowed = Can(s, UserRight.USERRIGHT_BAN_USERS); break;
                case "/channelbans": case "/unban":
                    allowed = May(s, UserRight.USERRIGHT_BAN_USERS, channel); break;
                case "/create":
                    allowed = MayCreate(s); break;
                case "/delete":
                    allowed = Can(s, UserRight.USERRIGHT_MODIFY_CHANNELS); break;
                case "/edit":
                    allowed = May(s, UserRight.USERRIGHT_MODIFY_CHANNELS, channel); break;
                case "/kick":
                    allowed = May(s, UserRight.USERRIGHT_KICK_USERS, channel); break;
                case "/ban":
                    allowed = May(s, UserRight.USERRIGHT_BAN_USERS, channel); break;
                case "/deop": case "/op":
                    allowed = May(s, UserRight.USERRIGHT_OPERATOR_ENABLE, channel); break;
                default: allowed = true; break;
            }
            // When the command is denied, account commands get their own wording and every other
            // command, /server included, gets the generic one.
            if (allowed) return null;
            // StartsWith("/account") covers /accounts, /account and /accountinfo; the other three
            // account commands are listed by name.
            if (cmd.StartsWith("/account") || cmd == "/addaccount" || cmd == "/editaccount" || cmd == "/deleteaccount")
                return "Only server admins can see and change accounts.";
            return "Your account cannot use " + cmd + " on this server.";
        }

        // The /help command only lists what this session could run.
        static void Help(Session s)
        {
            // With a session, every command that Denied lets through is shown. Without one,
            // session commands, account commands and /leave are dropped instead. Commands that
            // Denied does not name are always allowed, so they appear whenever a session exists.
            var shown = AllCommands.Where(c => s != null ? Denied(c, s) == null : !SessionCommands.Contains(c) && !AccountCommands.Contains(c) && c != "/leave").ToList();
            Out.Print("Commands: " + string.Join(", ", shown) + "." + (s == null ? " Connect to see the rest." : "") + " commands.txt explains each.");
        }

        /// <summary>
        /// Returns true whenever it owns cmd, even if it only printed a usage line or an error, and
        /// false for anything else. Commands tied to a server session print "Not connected."
        /// instead of acting when s is null.
        /// </summary>
        static bool ExtraCommand(string cmd, string[] parts, string line, Session s)
        {
            // The argument text is every part after the command rejoined with single spaces, or ""
            // when there is none.
            string rest = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "";
            switch (cmd)
            {
                case "/connect":
                    if (s != null) { Out.Print("Already connected. Type /leave first."); return true; }
                    if (Servers.Count == 0) { Out.Print("No servers. Add one with /addserver."); return true; }
                    // With no name the connect menu opens. With a name, FindServer prints its own
                    // message or asks the user to choose, and returns null when nothing is picked,
                    // so nothing more is printed here.
                    if (rest == "") { MenuConnect(); return true; }
                    {
                        var index = FindServer(rest);
                        if (index != null) RunSession(index.Value);
                    }
                    return true;
                case "/addserver": MenuAddServer(); return true;
                case "/servers": MenuManageServers(); return true;
                case "/editserver":
                    if (rest == "") { MenuManageServers(); return true; }
                    {
                        var index = FindServer(rest);
                        if (index != null) EditServer(index.Value);
                    }
                    return true;
                case "/deleteserver":
                    if (rest == "") { Out.Print("Usage: /deleteserver name"); return true; }
                    {
                        var index = FindServer(rest);
                        if (index != null) DeleteServer(index.Value);
                    }
                    return true;
                case "/autoreconnect":
                    // No argument only reports the current auto-reconnect state; it changes
                    // nothing.
                    if (rest == "") { var index = AutoServerIndex(); if (index != null) Out.Print("Auto-reconnect on, " + Server(index.Value).Str("name", "") + "."); else Out.Print("Auto-reconnect off."); return true; }
                    // Turning off clears the stored index to -1 as well as the flag, so
                    // DeleteServer's index shifting has nothing to adjust.
                    if (rest.Equals("off", StringComparison.OrdinalIgnoreCase)) { S["auto_reconnect"] = false; S["auto_login_idx"] = -1L; config.Save(); Out.Print("Auto-reconnect off."); return true; }
                    {
                        var index = FindServer(rest);
                        if (index == null) return true;
                        var n = index.Value;
                        // Stored as a zero-based long index into Servers, the same form
                        // DeleteServer adjusts.
                        S["auto_login_idx"] = (long)n;
                        S["auto_reconnect"] = true;
                        config.Save();
                        Out.Print("Auto-reconnect on, " + Server(n).Str("name", "") + ".");
                    }
                    return true;
                case "/interval":
                    if (rest == "") { Out.Print(String.Format("Reconnect interval {0} seconds.", config.GetInt("reconnect_interval"))); return true; }
                    int seconds;
                    // Anything that is not a whole number from 1 to 30 is refused, such as "abc",
                    // 0 or 31, and the old interval stays.
                    if (!Int32.TryParse(rest, out seconds) || seconds < 1 || seconds > 30) { Out.Print("The interval must be 1 to 30 seconds."); return true; }
                    config.Set("reconnect_interval", (long)seconds);
                    Out.Print(String.Format("Reconnect interval {0} seconds.", seconds));
                    return true;
                case "/background": OnOffCommand("speak_in_background", "Background speech", true, rest); return true;
                case "/title":
                    if (rest == "") { Out.Print("Window title " + S.Str("window_title", "ttcmd") + "."); return true; }
                    config.Set("window_title", rest);
                    form.SetTitle(rest);
                    Out.Print("Window title " + rest + ".");
                    return true;
                case "/announcements": MenuAnnouncements(); return true;
                case "/joins": OnOffCommand("announce_joins", "Join and leave announcements", true, rest); return true;
                case "/logins": OnOffCommand("announce_logins", "Login and logout announcements", false, rest); return true;
                case "/sounds": OnOffCommand("sounds", "Sound effects", true, rest); return true;
                case "/timestamps": OnOffCommand("timestamps", "Timestamps", false, rest); return true;
                case "/chatlogs": OnOffCommand("chat_logs", "Chat logs", false, rest); return true;
                case "/logfolder":
                    try { ChatLog.OpenFolder(); } catch (Exception e) { Out.Print("Could not open the folder: " + e.Message); }
                    return true;
                case "/rememberchannel": OnOffCommand("remember_channel", "Remember my channel", true, rest); return true;
                case "/startup":
                    // An empty argument flips the current Windows autostart state. Text ParseOnOff
                    // cannot read is refused on the next line before anything changes.
                    bool turnOn = rest == "" ? !Autostart.IsOn() : (ParseOnOff(rest) ?? !Autostart.IsOn());
                    if (rest != "" && ParseOnOff(rest) == null) { Out.Print("Usage: /startup, /startup on or /startup off"); return true; }
                    try { Autostart.Set(turnOn, exePath); Out.Print("Start with Windows " + (turnOn ? "on" : "off") + "."); }
                    catch (Exception e) { Out.Print("Could not change that: " + e.Message); }
                    return true;
                case "/update": CheckForUpdates(); return true;
                case "/autoupdate": OnOffCommand("auto_update_check", "Check for updates when ttcmd starts", true, rest); return true;
                case "/notifications": MenuNotifications(); return true;
                case "/tray":
                    // With no argument the window hides to the tray at once; on or off changes the
                    // saved setting instead.
                    if (rest == "") { form.HideToTray(); return true; }
                    var tray = ParseOnOff(rest);
                    if (tray != null) SetMinimizeToTray(tray.Value); else Out.Print("Usage: /tray to hide now, or /tray on or off");
                    return true;
                case "/import": ImportServer(rest); return true;
                case "/backup": BackupSettings(rest); return true;
                case "/restore": RestoreSettings(rest); return true;
                case "/cancel": CancelCommand(); return true;
                case "/uservolume":
                    if (s == null) { Out.Print("Not connected."); return true; }
                    UserVolumeCommand(s, parts);
                    return true;
                case "/deletefile":
                    if (s == null) { Out.Print("Not connected."); return true; }
                    if (rest == "") { Out.Print("Usage: /deletefile name"); return true; }
                    DeleteFileCommand(s, rest);
                    return true;
                case "/input1": case "/input2": case "/output":
                    var devs = AudioDevices.List();
                    // Picks the config key, label and whether "none" is allowed. Only Input 2 may
                    // be set to none; for output and Input 1 the word "none" is treated as a
                    // device name.
                    var (key, label, allowNone) = cmd == "/output" ? ("output_device_id", "Output device", false) : cmd == "/input1" ? ("input_device_id", "Input 1", false) : ("input_device_id_2", "Input 2", true);
                    if (rest == "") { PickDevice(devs, key, label, allowNone); return true; }
                    // Clearing Input 2 rebuilds the session's audio under audioLock so it stops
                    // using that device at once.
                    if (allowNone && rest.Equals("none", StringComparison.OrdinalIgnoreCase))
                    {
                        AudioDevices.Choose(config, key, null);
                        lock (audioLock) { if (session != null) session.ReinitAudio(masterMuted); }
                        Out.Print(label + ": none"); return true;
                    }
                    // Devices match by case-insensitive substring of their name. More than one
                    // match opens the picker rather than choosing one of them.
                    var matches = AudioDevices.Choices(devs, key).Where(d => d.szDeviceName.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                    if (matches.Length == 0) { Out.Print("No device matches " + rest + "."); return true; }
                    if (matches.Length > 1) { PickDevice(devs, key, label, allowNone); return true; }
                    AudioDevices.Choose(config, key, matches[0]);
                    // Only the output device also refreshes where sound effects play, before the
                    // session's audio is rebuilt.
                    if (key == "output_device_id") RefreshSoundOutput();
                    lock (audioLock) { if (session != null) session.ReinitAudio(masterMuted); }
                    Out.Print(label + ": " + matches[0].szDeviceName);
                    return true;
                case "/mic":
                    // With no argument, or with text ParseOnOff cannot read, the mic setting
                    // simply flips. The new value is pushed to any open session.
                    bool micOn = rest == "" ? !config.GetBool("mic_enabled") : (ParseOnOff(rest) ?? !config.GetBool("mic_enabled"));
                    config.Set("mic_enabled", micOn);
                    session?.SyncTransmission();
                    Out.Print("Mic " + (micOn ? "on" : "off") + ".");
                    return true;
                case "/soundsvolume":
                    if (rest == "") { Out.Print(String.Format("Sounds volume {0}", S.Int("sounds_volume", 50))); return true; }
                    int pct;
                    // Only whole numbers from 0 to 100 are saved; a sample sound is then played at
                    // the new volume.
                    if (!int.TryParse(rest, out pct) || pct < 0 || pct > 100) { Out.Print("Sounds volume must be from 0 to 100."); return true; }
                    config.Set("sounds_volume", (long)pct);
                    Sounds.Play(Sounds.Kind.ChannelMessage);
                    Out.Print(String.Format("Sounds volume {0}", pct));
                    return true;
                case "/hearmyself": MenuHearMyself(AudioDevices.List()); return true;
                default:
                    // Words not in AccountCommands return false for another handler; those in it
                    // need a session but are not checked against Denied here.
                    if (!AccountCommands.Contains(cmd)) return false;
                    if (s == null) { Out.Print("Not connected."); return true; }
                    switch (cmd)
                    {
                        case "/accounts": MenuAccounts(s); break;
                        case "/addaccount":
                            // Splits into at most two words, so a password may contain spaces.
                            // "/addaccount bob my pass" passes "bob" and "my pass", and a missing
                            // part is passed as null.
                            var words = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            AddAccount(s, words.Length > 0 ? words[0] : null, words.Length > 1 ? words[1] : null);
                            break;
                        case "/editaccount": case "/account":
                            if (rest == "") { MenuAccounts(s); break; }
                            var editFound = FindAccount(s, rest);
                            if (editFound != null) AccountForm(s, PreparedAccount(editFound.Value), false);
                            break;
                        case "/deleteaccount":
                            if (rest == "") { Out.Print("Usage: /deleteaccount username"); break; }
                            var deleteFound = FindAccount(s, rest);
                            if (deleteFound != null) DeleteAccount(s, deleteFound.Value.szUsername);
                            break;
                        case "/server": MenuServer(s); break;
                        case "/accountinfo":
                            if (rest == "") { Out.Print("Usage: /accountinfo username"); break; }
                            var infoFound = FindAccount(s, rest);
                            if (infoFound != null) AccountDetails(s, infoFound.Value);
                            break;
                    }
                    return true;
            }
        }

        /// <summary>
        /// Case-insensitive yes/no parsing that returns null for any other text. A null argument
        /// would throw, but callers here pass rest, which is never null.
        /// </summary>
        static bool? ParseOnOff(string v)
        {
            switch (v.ToLowerInvariant())
            {
                case "on": case "yes": case "true": case "1": return true;
                case "no": case "off": case "false": case "0": return false;
                default: return null;
            }
        }

        /// <summary>
        /// An empty value hands key, label and fallback to Toggle. Text ParseOnOff cannot read is
        /// refused, and the old setting stays.
        /// </summary>
        static void OnOffCommand(string key, string label, bool fallback, string value)
        {
            if (value == "") { Toggle(key, label, fallback); return; }
            var setting = ParseOnOff(value);
            if (setting == null) { Out.Print("Say on or off."); return; }
            config.Set(key, setting.Value);
            Out.Print(label + " " + (setting.Value ? "on" : "off") + ".");
        }

        /// <summary>
        /// Resolves a server from a 1-based position or from part of its name and returns its
        /// zero-based index, or null. A number from 1 to the server count is taken as a position
        /// before any name check, so a server whose name is such a number cannot be found by that
        /// name.
        /// </summary>
        static int? FindServer(string what)
        {
            int number;
            if (Int32.TryParse(what, out number) && number >= 1 && number <= Servers.Count) return number - 1;
            var matches = Enumerable.Range(0, Servers.Count).Where(i => Server(i).Str("name", "").IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            // A single exact name match wins over several partial ones. With servers "Home" and
            // "Home 2", "home" matches both by substring but only index 0 exactly, so 0 is
            // returned.
            var exact = matches.Where(i => Server(i).Str("name", "").Equals(what, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (exact.Length == 1) return exact[0];
            if (matches.Length == 1) return matches[0];
            if (matches.Length == 0)
            {
                Out.Print("No server matches " + what + ".");
                return null;
            }
            // Menu keys are 1-based positions and "0" means cancel, so the chosen key is parsed
            // and decreased by one.
            var choices = matches.Select(i => ((i + 1).ToString(), Server(i).Str("name", ""))).ToList();
            choices.Add(("0", "Cancel"));
            var picked = Menu("Which " + what + "?", choices, null, null, false);
            return picked == null || picked == "0" ? (int?)null : int.Parse(picked) - 1;
        }

        /// <summary>
        /// Asks for confirmation and returns false unless "yes" is chosen. Stored indexes pointing
        /// past the removed server shift down by one, and those pointing at it are cleared.
        /// Example: deleting index 1 moves an auto_login_idx of 3 to 2, while an auto_login_idx of
        /// 1 becomes -1 and auto-reconnect is turned off.
        /// </summary>
        static bool DeleteServer(int n)
        {
            var name = Server(n).Str("name", "");
            if (Menu("Delete " + name + "?",
                new List<(string, string)> { ("no", "No"), ("yes", "Yes, delete it") }, null, null, false) != "yes") return false;
            Servers.RemoveAt(n);
            var auto = config.GetInt("auto_login_idx");
            if (auto == n) { S["auto_login_idx"] = -1L; S["auto_reconnect"] = false; }
            else if (auto > n) S["auto_login_idx"] = (long)(auto - 1);
            if (sessionServer == n) sessionServer = -1;
            else if (sessionServer > n) sessionServer--;
            config.Save();
            Out.Print("Deleted " + name + ".");
            return true;
        }

        /// <summary>
        /// Installs the delegates that the form and Notifications call later, so settings changed
        /// afterwards take effect without calling this again.
        /// </summary>
        static void SetupNotifications()
        {
            form.MinimizeToTray = () => S.Bool("minimize_to_tray", false);
            form.TrayIconWanted(S.Bool("minimize_to_tray", false));
            Notifications.WindowName = () => S.Str("window_title", "ttcmd");
            // No notification is shown while the switch is off or while the window is active and
            // visible. Otherwise a kind is on when any NotifyList entry lists it and its setting,
            // defaulting to Item3, is true.
            Notifications.Wants = (kind, text) =>
            {
                if (!S.Bool("notifications", true)) return false;
                if (windowActive && form.Visible) return false;
                var on = NotifyList.Any(n => n.Item4.Contains(kind) && S.Bool(n.Item1, n.Item3));
                // A channel message not otherwise enabled still notifies when the own nickname
                // appears in the text after the first ": ". For example, "ann: hi bob" with the
                // nick "Bob" checks "hi bob" and matches. Nicknames of one character never count.
                if (!on && kind == Sounds.Kind.ChannelMessage && S.Bool("notify_mention", true))
                {
                    // The session field is copied once, so the calls below all use the same
                    // session even if the field changes meanwhile.
                    var current = session;
                    User me = default(User);
                    if (current != null && current.Tt.GetUser(current.Tt.GetMyUserID(), ref me))
                    {
                        var nick = Session.Nick(me);
                        if (nick.Length > 1)
                        {
                            int colon = text.IndexOf(": ", StringComparison.Ordinal);
                            var message = colon >= 0 ? text.Substring(colon + 2) : text;
                            on = message.IndexOf(nick, StringComparison.OrdinalIgnoreCase) >= 0;
                        }
                    }
                }
                return on;
            };
        }

        /// <summary>
        /// Each box writes its setting through config.Set as it is toggled, and every box but the
        /// master one is hidden while notifications are off. The key and default are copied into
        /// locals so each closure keeps its own entry.
        /// </summary>
        static void MenuNotifications()
        {
            var items = new List<Field> { Bool("on", "Notifications", () => S.Bool("notifications", true), v => config.Set("notifications", v)) };
            foreach (var n in NotifyList)
            {
                bool def = n.Item3;
                var key = n.Item1;
                var f = Bool(key, n.Item2, () => S.Bool(key, def), v => config.Set(key, v));
                f.Visible = () => S.Bool("notifications", true);
                items.Add(f);
            }
            Form("Notifications", items, new List<(string, string)> { ("0", "Back") });
        }

        static void SetMinimizeToTray(bool on)
        {
            config.Set("minimize_to_tray", on);
            // Saves the setting and shows or hides the tray icon at once, rather than waiting for
            // the next minimize.
            form.TrayIconWanted(on);
            Out.Print("Minimize to the notification area " + (on ? "on" : "off") + ".");
        }

        /// <summary>
        /// Formats the session's volume for user u with a percent sign, such as "Volume: 80%".
        /// </summary>
        static string VolumeText(Session s, User u)
        {
            return String.Format("Volume: {0}%", s.UserVolume(u));
        }
    }
}
