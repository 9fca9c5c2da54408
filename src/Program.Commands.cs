/*
 * Reads a typed command line, checks it, and carries it out, together with the helpers those
 * commands use for volume and mute, channel files and their transfers, picking users, watching for
 * updates and sound devices, restarting, and the saved server list. HandleCommand trims and splits
 * the line, asks Denied whether a connected session may run it, then tries the commands that need
 * no connection, then ExtraCommand, then SocialCommand, and last its own session commands. State
 * is shared through static fields: session, sessionServer, masterMuted, config, form, and the
 * transfers table. The transfers table is guarded by a lock, because a timer polls the progress of
 * running transfers every 500 ms.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using BearWare;

namespace TtCmd
{
    static partial class Program
    {
        static void HandleCommand(string cmdLine)
        {
            string line = cmdLine.Trim();
            // Accept "/m1 ..." and "/pm1 name message": a number glued to a command is split off from it,
            // unless the whole is a command of its own, such as /input1.
            Match glued = Regex.Match(line, @"^(/[A-Za-z]+)(\d+)(.*)$");
            // Only letters count as the command word, so "/m1 hi" gives "/m", "1" and " hi" and
            // becomes "/m 1 hi", and "/mc1 40" becomes "/mc 1 40". The test against AllCommands
            // uses the whole first word, lowercased, so a word such as "/input1" stays as it is.
            if (glued.Success && !AllCommands.Contains(line.Split(' ')[0].ToLowerInvariant())) line = glued.Groups[1].Value + " " + glued.Groups[2].Value + glued.Groups[3].Value;
            // The split makes at most three pieces: the command, one word, and the untouched rest,
            // so "/dm bob hello  there" gives parts[2] = "hello  there". Commands that take a
            // whole name join parts.Skip(1) with one space, which brings back everything after the
            // command.
            string[] parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
            // A line that is empty or only spaces does nothing and prints nothing.
            if (parts.Length == 0) return;
            string cmd = parts[0].ToLowerInvariant();
            // The field is copied once, so the whole command works on one session even if the
            // field is replaced while it runs.
            Session s = session;
            if (s != null)
            {
                // Denied returns a message to show, or null to allow the command. It is asked only
                // while connected, so offline every command reaches the switch.
                string denial = Denied(cmd, s);
                if (denial != null)
                {
                    Out.Print(denial);
                    Sounds.Play(Sounds.Kind.Error);
                    return;
                }
            }
            switch (cmd)
            {
                case "/settings": MenuSettings(); break;
                case "/audio": MenuAudio(); break;
                case "/help": Help(s); break;
                case "/version": Out.Print("ttcmd " + Native.Arch + ", TeamTalk " + TeamTalkBase.GetVersion()); break;
                case "/restart": Restart(); break;
                case "/volume":
                case "/micvolume":
                case "/mc":
                    VolumeCommand(cmd, parts);
                    break;
                case "/quit":
                    // Exit ends the process here, so the break after it is never reached. The
                    // session is disposed and the tray icon removed first.
                    if (s != null) s.Dispose();
                    form.RemoveTrayIcon();
                    Environment.Exit(0);
                    break;
                default:
                    // ExtraCommand gets the first try, even offline. With no session, a command
                    // named in SessionCommands is reported as needing a connection, and any other
                    // command as unknown.
                    if (ExtraCommand(cmd, parts, line, s))
                        break;
                    else if (s == null)
                        Out.Print(SessionCommands.Contains(cmd) ? "Not connected." : "Unknown command " + cmd + ". Type /help for the list.");
                    else if (SocialCommand(cmd, parts, s))
                        break;
                    else
                        switch (cmd)
                        {
                            case "/mute": MuteCommand(s, true, parts); break;
                            case "/unmute": MuteCommand(s, false, parts); break;
                            // /mm always flips the state, so it never meets the unchanged case.
                            // /mastermute and /unmutemaster ask for a fixed state and say so when
                            // it already holds.
                            case "/mm": SetMasterMute(!masterMuted, false); break;
                            case "/mastermute":
                            case "/mutemaster": SetMasterMute(true, true); break;
                            case "/unmutemaster": SetMasterMute(false, true); break;
                            case "/nc":
                            case "/nickname":
                                // With no argument, the own user is read by its ID and only the
                                // nickname is shown.
                                if (parts.Length < 2) { User me = new User(); s.Tt.GetUser(s.Tt.GetMyUserID(), ref me); Out.Print("Your nickname is " + Session.Nick(me) + "."); break; }
                                string nick = string.Join(" ", parts.Skip(1));
                                s.Tt.DoChangeNickname(nick);
                                // Only the first of these statements depends on the if. The new
                                // nickname goes into the saved server entry when the session came
                                // from a saved server, always goes into the general settings, and
                                // the config is then saved.
                                if (sessionServer >= 0) Server(sessionServer)["nickname"] = nick; S["nickname"] = nick; config.Save();
                                Out.Print("Nickname changed to " + nick);
                                break;
                            case "/subscribe":
                            case "/unsubscribe":
                                // The second word must be the letter v, because only the voice
                                // subscription is handled; parts[2] holds the rest of the line as
                                // the name.
                                if (parts.Length < 3 || !parts[1].Equals("v", StringComparison.OrdinalIgnoreCase))
                                {
                                    Out.Print("Usage: " + cmd + " v name");
                                    break;
                                }
                                User? heard = ResolveUser(s, parts[2]);
                                if (!heard.HasValue) break;
                                User hear = heard.Value;
                                bool wantHear = cmd == "/subscribe";
                                User current = new User();
                                // The user is read again by ID, and the SUBSCRIBE_VOICE bit of its
                                // local subscriptions decides whether voice is heard now.
                                s.Tt.GetUser(hear.nUserID, ref current);
                                bool hearing = (current.uLocalSubscriptions & Subscription.SUBSCRIBE_VOICE) != 0;
                                if (wantHear == hearing)
                                    Out.Print("Already " + (wantHear ? "hearing" : "not hearing") + " " + Session.Nick(hear) + ".");
                                else
                                {
                                    if (wantHear) s.Tt.DoSubscribe(hear.nUserID, Subscription.SUBSCRIBE_VOICE);
                                    else s.Tt.DoUnsubscribe(hear.nUserID, Subscription.SUBSCRIBE_VOICE);
                                    Out.Print((wantHear ? "Hearing" : "Not hearing") + " " + Session.Nick(hear));
                                }
                                break;
                            case "/dm":
                            case "/pm":
                                // The name is only parts[1], one word matched as part of a
                                // nickname, and the message is everything after it.
                                if (parts.Length < 3) { Out.Print("Usage: /dm name message"); break; }
                                User? dmFound = ResolveUser(s, parts[1]);
                                if (!dmFound.HasValue) break;
                                User dmTarget = dmFound.Value;
                                s.SendText(TextMsgType.MSGTYPE_USER, dmTarget.nUserID, 0, parts[2]);
                                s.Chat("DM to " + Session.Nick(dmTarget) + ": " + parts[2], Sounds.Kind.DirectMessageSent);
                                break;
                            case "/join":
                                // A channel ID above zero means the user is in a channel.
                                if (parts.Length < 2) { int here = s.Tt.GetMyChannelID(); Out.Print(here > 0 ? "You are in " + s.ChannelName(here) + "." : "You are not in a channel."); break; }
                                string target = string.Join(" ", parts.Skip(1));
                                int? joinId = s.FindChannel(target);
                                if (!joinId.HasValue) { Out.Print("Channel " + target + " not found."); break; }
                                JoinChannel(s, joinId.Value);
                                break;
                            case "/create":
                                // Without a name, the new channel goes under the current channel,
                                // or under the root channel when the user is in none.
                                if (parts.Length < 2)
                                    CreateChannel(s, s.Tt.GetMyChannelID() > 0 ? s.Tt.GetMyChannelID() : s.Tt.GetRootChannelID());
                                else
                                    CreateChannelNamed(s, string.Join(" ", parts.Skip(1)));
                                break;
                            case "/topic":
                                int joined = s.Tt.GetMyChannelID();
                                Channel? topicFound = joined > 0 ? GetChannel(s, joined) : null;
                                if (!topicFound.HasValue) { Out.Print("Join a channel first, with /join."); break; }
                                Channel topicChan = topicFound.Value;
                                // An empty topic string is reported as no topic.
                                if (parts.Length < 2) { Out.Print(topicChan.szTopic == "" ? "No topic." : "Topic " + topicChan.szTopic + "."); break; }
                                // Channel is a struct, so the topic is set on a local copy, which
                                // UpdateChannel sends. The new topic is printed only when
                                // UpdateChannel returns true.
                                topicChan.szTopic = string.Join(" ", parts.Skip(1));
                                if (UpdateChannel(s, topicChan)) Out.Print("Topic " + topicChan.szTopic + ".");
                                break;
                            case "/deop":
                            case "/kick":
                            case "/op":
                            case "/ban":
                                {
                                    if (parts.Length < 2) { Out.Print("Usage: " + cmd + " name" + (cmd == "/kick" || cmd == "/ban" ? ", or add server at the end for the whole server" : "")); break; }
                                    string who = string.Join(" ", parts.Skip(1));
                                    // A trailing word "server" asks for the whole server: "/ban
                                    // bob server" gives who = "bob" and wholeServer = true. "/kick
                                    // server" alone has no space before the word, so "server" is
                                    // taken as the name.
                                    bool wholeServer = (cmd == "/kick" || cmd == "/ban") && who.EndsWith(" server", StringComparison.OrdinalIgnoreCase);
                                    if (wholeServer) who = who.Substring(0, who.Length - " server".Length).Trim();
                                    User? opFound = ResolveUser(s, who);
                                    if (!opFound.HasValue) break;
                                    User op = opFound.Value;
                                    if (cmd == "/op" || cmd == "/deop")
                                        SetOperator(s, op, cmd == "/op");
                                    else if (cmd == "/kick")
                                        Kick(s, op, wholeServer);
                                    else
                                        Ban(s, op, wholeServer);
                                    break;
                                }
                            case "/move":
                                {
                                    if (parts.Length < 2) { Out.Print("Usage: /move name, then pick the channel; or /move name channel"); break; }
                                    User? moverFound = ResolveUser(s, parts[1]);
                                    if (!moverFound.HasValue) break;
                                    User mover = moverFound.Value;
                                    // With a third part, the channel is looked up by that text;
                                    // otherwise a picker opens at the user's current channel. A
                                    // cancelled picker gives null and does nothing, while a failed
                                    // lookup is reported.
                                    int? chosenMove = parts.Length > 2 ? s.FindChannel(parts[2]) : PickChannel(s, "Move " + Session.Nick(mover) + " to", mover.nChannelID);
                                    if (parts.Length > 2 && !chosenMove.HasValue) { Out.Print("Channel " + parts[2] + " not found."); break; }
                                    if (chosenMove.HasValue) MoveUser(s, mover, chosenMove.Value);
                                    break;
                                }
                            case "/files":
                                if (s.Tt.GetMyChannelID() <= 0) { Out.Print("Join a channel first, with /join."); break; }
                                MenuFiles(s, s.Tt.GetMyChannelID());
                                break;
                            case "/upload":
                                // The path comes from the raw line rather than from parts, so
                                // spaces inside it survive. Surrounding quotes are removed:
                                // /upload "C:\a b.txt" gives C:\a b.txt. An empty path makes
                                // Upload open a file picker.
                                Upload(s, line.Substring(parts[0].Length).Trim().Trim('"').Trim());
                                break;
                            case "/channels":
                                MenuChannels(s);
                                break;
                            case "/info":
                            case "/edit":
                            case "/opme":
                            case "/delete":
                            case "/people":
                            case "/channel":
                                {
                                    // For every command except /opme, q is the channel name. /opme
                                    // always uses the current channel, and q is passed to
                                    // BecomeOperator instead, or null when empty.
                                    string q = string.Join(" ", parts.Skip(1));
                                    int channel;
                                    if (cmd == "/opme" || q == "")
                                    {
                                        // /delete needs an explicit channel name, so it never
                                        // falls back to the current channel.
                                        if (cmd == "/delete" && q == "") { Out.Print("Usage: /delete channel"); break; }
                                        channel = s.Tt.GetMyChannelID();
                                        if (channel <= 0) { Out.Print("Join a channel first, with /join."); break; }
                                    }
                                    else
                                    {
                                        int? found = s.FindChannel(q);
                                        if (!found.HasValue) { Out.Print("Channel " + q + " not found."); break; }
                                        channel = found.Value;
                                    }
                                    switch (cmd)
                                    {
                                        case "/channel": MenuChannel(s, channel); break;
                                        case "/people": MenuPeople(s, channel); break;
                                        case "/info":
                                            Channel? show = GetChannel(s, channel);
                                            if (show.HasValue)
                                                ChannelDetails(s, show.Value);
                                            break;
                                        case "/edit":
                                            Channel? editing = GetChannel(s, channel);
                                            // Editing goes ahead only when the channel still
                                            // exists and Allowed grants the modify-channels right
                                            // for that channel.
                                            if (editing.HasValue && Allowed(s, UserRight.USERRIGHT_MODIFY_CHANNELS, "change this channel", channel))
                                                EditChannel(s, editing.Value);
                                            break;
                                        case "/delete": DeleteChannel(s, channel); break;
                                        case "/opme": BecomeOperator(s, channel, q == "" ? null : q); break;
                                    }
                                    break;
                                }
                            case "/user":
                            case "/hear":
                            case "/unhear":
                            case "/whois":
                                {
                                    if (parts.Length < 2) { Out.Print("Usage: " + cmd + " name"); break; }
                                    // Hear and unhear hand the name on whole, so the subscribe
                                    // command asks which user only once.
                                    if (cmd == "/hear" || cmd == "/unhear")
                                    {
                                        // A new line is built and HandleCommand runs again, so
                                        // Denied and the v check apply to /subscribe. The name
                                        // arrives whole in parts[2], because the split stops at
                                        // three pieces.
                                        HandleCommand((cmd == "/hear" ? "/subscribe" : "/unsubscribe") + " v " + string.Join(" ", parts.Skip(1)));
                                        break;
                                    }
                                    User? found = ResolveUser(s, string.Join(" ", parts.Skip(1)));
                                    if (!found.HasValue) break;
                                    User u = found.Value;
                                    if (cmd == "/user")
                                        MenuPerson(s, u.nUserID);
                                    else
                                        PersonDetails(s, u);
                                    break;
                                }
                            default:
                                Out.Print("Unknown command " + cmd + ". Type /help for the list.");
                                break;
                        }
                    break;
            }
        }

        // Tells or sets the output volume, or the volume of both inputs or of input 1 or 2.
        static void VolumeCommand(string cmd, string[] parts)
        {
            // /volume sets the output level. /micvolume and /mc fall through to the input gain
            // code below.
            if (cmd == "/volume")
            {
                // With no number, the stored setting is shown, not the live one.
                if (parts.Length < 2) { Out.Print("Output volume " + config.GetInt("output_volume") + "%"); return; }
                int outVol;
                // The output level accepts 0 to 1000, while input levels below accept only 1 to
                // 100.
                if (!int.TryParse(parts[1], out outVol) || outVol < 0 || outVol > 1000) { Out.Print("Output volume must be from 0 to 1000."); return; }
                config.Set("output_volume", (long)outVol);
                // masterMuted is passed along, so changing the volume keeps the master mute in
                // force.
                if (session != null) session.SetOutputVolume(outVol, masterMuted);
                Out.Print("Output volume " + outVol + "%");
                return;
            }
            if (parts.Length < 2) { Out.Print("Input 1 volume " + config.GetInt("input1_volume") + ", input 2 volume " + config.GetInt("input2_volume")); return; }
            // The words are split again because parts[2] may hold several words. "/mc 1 40" gives
            // args = ["1", "40"].
            string[] args = string.Join(" ", parts.Skip(1)).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int? one = null;
            // A leading 1 or 2 names one input only when another word follows. "/mc 2" sets both
            // inputs to 2, and "/mc 1 40" sets input 1 to 40.
            if (args.Length >= 2 && (args[0] == "1" || args[0] == "2"))
            {
                one = int.Parse(args[0]);
                args = args.Skip(1).ToArray();
            }
            int vol;
            if (!int.TryParse(args[0], out vol) || vol < 1 || vol > 100) { Out.Print("Usage: /mc 1-100, or /mc 1 40 for one input."); return; }
            // When no input is named, the level is written to input1_volume and input2_volume. The
            // config is saved once after the loop, and a live session then applies the gain.
            foreach (int n in one == null ? new[] { 1, 2 } : new[] { one.Value })
                S["input" + n + "_volume"] = (long)vol;
            config.Save();
            if (session != null) session.ApplyInputGain();
            Out.Print(one == null ? "Both inputs volume " + vol : "Input " + one.Value + " volume " + vol);
        }

        // Mute or unmute one input, or both.
        static void MuteCommand(Session s, bool mute, string[] parts)
        {
            if (parts.Length < 2)
            {
                // Unmuting everything is refused while the mic_enabled setting is off. Muting is
                // always allowed.
                if (!mute && !config.GetBool("mic_enabled")) { Out.Print("The mic is off in Audio Settings."); return; }
                s.Muted = mute;
                // Muting or unmuting everything also clears both per-input flags, so a later
                // unmute brings both inputs back.
                s.InputMuted[1] = false;
                s.InputMuted[2] = false;
                s.SyncTransmission();
                s.SaveMutes();
                Out.Print(mute ? "Muted." : "Unmuted.");
                Sounds.Play(mute ? Sounds.Kind.Muted : Sounds.Kind.Unmuted);
                return;
            }
            // The argument must be exactly "1" or "2"; anything else only prints the usage.
            if (parts[1] != "1" && parts[1] != "2") { Out.Print("Usage: " + (mute ? "/mute" : "/unmute") + ", or with 1 or 2 for one input."); return; }
            int input = parts[1] == "1" ? 1 : 2;
            if (!s.InputsInUse.Contains(input)) { Out.Print("Input " + input + " is not in use."); return; }
            // Unmuting one input while everything is muted ends the full mute but marks each input
            // in use as muted. Only the named input is then opened: with inputs 1 and 2 in use,
            // "/unmute 2" leaves input 1 muted and input 2 live.
            if (!mute && s.Muted)
            {
                s.Muted = false;
                foreach (int i in s.InputsInUse) s.InputMuted[i] = true;
            }
            if (s.InputMuted[input] == mute) { Out.Print("Input " + input + " is already " + (mute ? "muted" : "unmuted") + "."); return; }
            s.InputMuted[input] = mute;
            // The transmission is brought in line with the flags before they are saved, and the
            // same happens in the mute-all branch.
            s.SyncTransmission();
            s.SaveMutes();
            Out.Print("Input " + input + " " + (mute ? "muted" : "unmuted") + ".");
            Sounds.Play(mute ? Sounds.Kind.Muted : Sounds.Kind.Unmuted);
        }

        // Mutes or unmutes the master volume, quiet or loud.
        static void SetMasterMute(bool mute, bool reportUnchanged)
        {
            if (mute == masterMuted)
            {
                if (reportUnchanged) Out.Print(mute ? "Master volume already muted." : "Master volume not muted.");
                return;
            }
            masterMuted = mute;
            config.Set("master_muted", mute);
            // The stored output volume is applied again together with the new mute flag;
            // masterMuted and the master_muted setting are updated before this.
            session.SetOutputVolume(config.GetInt("output_volume"), mute);
            Out.Print(mute ? "Master volume muted." : "Master volume unmuted.");
            Sounds.Play(mute ? Sounds.Kind.Muted : Sounds.Kind.Unmuted);
        }

        // The files in a channel. The list is refreshed as it browses; Enter saves the file to
        // Downloads, Delete removes it.
        static void MenuFiles(Session s, int ch)
        {
            // key is the menu item to select when the menu is shown again, so the cursor stays
            // where the user left it; it starts on the first file.
            string key = "1";
            while (true)
            {
                RemoteFile[] listed;
                // The list is fetched again on every pass, so deletions and new uploads show up. A
                // failed or null fetch counts as no files and leaves the menu.
                RemoteFile[] files = s.Tt.GetChannelFiles(ch, out listed) && listed != null ? listed : new RemoteFile[0];
                if (files.Length == 0) { Out.Print("No files in " + s.ChannelName(ch) + "."); return; }
                List<(string, string)> items = new List<(string, string)>();
                for (int i = 0; i < files.Length; i++)
                    items.Add(((i + 1).ToString(), files[i].szFileName + ", " + SizeText(files[i].nFileSize) + ", from " + files[i].szUsername));
                items.Add(("0", "Back"));
                string pick = Menu("Files in " + s.ChannelName(ch) + ", Enter downloads, Delete removes", items, key, null, true);
                if (pick == null || pick == "0") return;
                // A pick that starts with MainForm.DeletePrefix carries the key of the item marked
                // for removal. Deleting the Back row is ignored.
                if (pick.StartsWith(MainForm.DeletePrefix))
                {
                    string k = pick.Substring(MainForm.DeletePrefix.Length);
                    if (k != "0") DeleteFile(s, files[int.Parse(k) - 1]);
                    // The cursor keeps the same position; after the refresh that position may hold
                    // the next file.
                    key = k;
                    continue;
                }
                key = pick;
                RemoteFile f = files[int.Parse(pick) - 1];
                // The download right is checked on each try. When it is refused, the menu simply
                // comes back.
                if (!Allowed(s, UserRight.USERRIGHT_DOWNLOAD_FILES, "download files")) continue;
                // The file goes into the downloads folder under a name that does not overwrite an
                // existing file. Progress and the final message come through OnTransfer.
                string dest = FreePath(DownloadsFolder(), f.szFileName);
                // "Downloading" is printed only when s.Run returns true for the receive request.
                if (s.Run(() => s.Tt.DoRecvFile(ch, f.nFileID, dest), 10000))
                    Out.Print("Downloading " + f.szFileName + ".");
            }
        }

        // Sends a file from this computer to the current channel.
        static void Upload(Session s, string path)
        {
            // The channel must be known before the picker opens, so its name can be shown in the
            // picker title.
            int ch = s.Tt.GetMyChannelID();
            if (ch <= 0) { Out.Print("Join a channel first, with /join."); return; }
            if (!Allowed(s, UserRight.USERRIGHT_UPLOAD_FILES, "upload files")) return;
            if (path == "")
            {
                string pick = form.PickFile("Upload to " + s.ChannelName(ch), "All files|*.*");
                // A null pick means the picker was cancelled, and nothing is sent.
                if (pick == null) return;
                path = pick;
            }
            // Environment variables are expanded and the path made absolute, so
            // "%USERPROFILE%\a.txt" becomes a full path and a relative path is resolved against
            // the current directory. A path that cannot be parsed is reported, not thrown.
            try { path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)); }
            catch { Out.Print("Not a file path: " + path); return; }
            if (!File.Exists(path)) { Out.Print("File not found: " + path); return; }
            if (s.Run(() => s.Tt.DoSendFile(ch, path), 10000))
                Out.Print("Uploading " + Path.GetFileName(path) + ".");
        }

        // A size in bytes as words.
        static string SizeText(long bytes)
        {
            // The unit is chosen by powers of 1024. 500 gives "500 bytes", 2048 gives "2 KB", and
            // 5,000,000 gives 4.768… which shows as "4.8 MB"; KB are shown as whole numbers, MB
            // and GB with one decimal.
            if (bytes < 1L << 30) { if (bytes < 1L << 20) { if (bytes < 1L << 10) return bytes + " bytes"; return (bytes / 1024.0).ToString("0") + " KB"; } return (bytes / 1048576.0).ToString("0.#") + " MB"; }
            return (bytes / 1073741824.0).ToString("0.#") + " GB";
        }

        // Where downloads are saved: the Downloads folder.
        static string DownloadsFolder()
        {
            try
            {
                IntPtr p;
                // The shell returns 0 on success and hands back a string it allocated, which is
                // copied and then freed with FreeCoTaskMem.
                if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0)
                {
                    string path = Marshal.PtrToStringUni(p);
                    Marshal.FreeCoTaskMem(p);
                    if (!string.IsNullOrEmpty(path)) return path;
                }
            }
            catch { }
            // When the shell call fails or gives an empty path, Downloads under the user profile
            // is used and created if missing. Errors at either step are ignored.
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            try { Directory.CreateDirectory(downloads); } catch { }
            return downloads;
        }

        // A path in the folder that does not hold such a file already.
        static string FreePath(string dir, string name)
        {
            // Each character not allowed in a file name becomes an underscore, so "a:b.txt"
            // becomes "a_b.txt".
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            string path = Path.Combine(dir, name);
            // Numbering starts at 2 and counts up until no file has that name: "report.txt", then
            // "report (2).txt", then "report (3).txt".
            for (int n = 2; File.Exists(path); n++)
                path = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
            return path;
        }

        // A file transfer's name, as shown in the tray and the window's menu.
        static string TransferName(FileTransfer t) { return (t.bInbound ? "Downloading " : "Uploading ") + (t.bInbound ? t.szRemoteFileName : Path.GetFileName(t.szLocalFilePath)); }

        // How far a transfer has got, in per cent.
        static int Percent(FileTransfer t) { return t.nFileSize > 0 ? (int)(t.nTransferred * 100 / t.nFileSize) : 0; }

        // Shows a running transfer in the tray and the window's menu, and tells how it ended.
        static void OnTransfer(FileTransfer t)
        {
            // The lock is shared with UpdateTransfers and ClearTransfers, because the progress
            // timer runs them on another thread.
            lock (transfers)
            {
                if (t.nStatus == FileTransferStatus.FILETRANSFER_ACTIVE)
                {
                    // A transfer whose ID is in cancelledTransfers is not shown again while it
                    // still reports as active.
                    if (cancelledTransfers.Contains(t.nTransferID)) return;
                    // The start sound plays only on the first active report for an ID.
                    if (!transfers.ContainsKey(t.nTransferID)) Sounds.Play(Sounds.Kind.TransferStarted);
                    transfers[t.nTransferID] = t;
                    form.SetTransfer(t.nTransferID, TransferName(t), Percent(t));
                    // The timer is made once and reused. It is started, at 500 ms intervals, when
                    // the first transfer enters the table.
                    if (transfers.Count == 1)
                    {
                        if (transferTimer == null) transferTimer = new System.Threading.Timer(_ => UpdateTransfers());
                        transferTimer.Change(500, 500);
                    }
                    return;
                }
                // The end of a transfer in cancelledTransfers is swallowed, and its ID dropped, so
                // no failure message follows.
                if (cancelledTransfers.Remove(t.nTransferID)) return;
                if (transfers.Remove(t.nTransferID))
                {
                    form.RemoveTransfer(t.nTransferID);
                    // The timer is stopped once the table is empty, but the timer object is kept.
                    if (transfers.Count == 0 && transferTimer != null) transferTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                }
                else if (t.nStatus == FileTransferStatus.FILETRANSFER_CLOSED)
                    return;
            }
            string name = t.bInbound ? t.szRemoteFileName : Path.GetFileName(t.szLocalFilePath);
            // Any status other than finished counts as a failure.
            Sounds.Kind kind = t.nStatus != FileTransferStatus.FILETRANSFER_FINISHED ? Sounds.Kind.TransferFailed : t.bInbound ? Sounds.Kind.DownloadFinished : Sounds.Kind.UploadFinished;
            Sounds.Play(kind);
            string message = t.nStatus != FileTransferStatus.FILETRANSFER_FINISHED ? ((t.bInbound ? "Download" : "Upload") + " of " + name + " failed.") : (t.bInbound ? "Downloaded " + name + " to " + Path.GetDirectoryName(t.szLocalFilePath) + "." : "Uploaded " + name + ".");
            Notifications.Print(kind, message);
        }

        // The per-cent of each transfer still running, refreshed every so often.
        static void UpdateTransfers()
        {
            lock (transfers)
            {
                // The session is read inside the lock. With no session, the shown percentages stay
                // as they are.
                Session s = session;
                if (s == null) return;
                // The keys are copied to an array before the loop. A transfer whose info cannot be
                // read keeps its last shown percentage.
                foreach (int id in transfers.Keys.ToArray())
                {
                    FileTransfer t = new FileTransfer();
                    if (s.Tt.GetFileTransferInfo(id, ref t)) form.SetTransfer(id, TransferName(t), Percent(t));
                }
            }
        }

        // All file transfers off the tray and the window's menu, when the connection has gone.
        static void ClearTransfers()
        {
            lock (transfers)
            {
                // Every shown transfer is taken off the form, both tables are emptied, and the
                // timer is paused for the next connection.
                foreach (int id in transfers.Keys) form.RemoveTransfer(id);
                transfers.Clear();
                cancelledTransfers.Clear();
                if (transferTimer != null) transferTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }

        // The one user a given part of a nickname points at, asking when more than one does.
        static User? ResolveUser(Session s, string target)
        {
            // The match is a case-insensitive substring of the nickname, so "al" finds both
            // "Alice" and "Sal".
            User[] matches = s.Users().Where(u => Session.Nick(u).IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            if (matches.Length == 0) { Out.Print("No user matches " + target + "."); return null; }
            // A single match is used without asking.
            if (matches.Length == 1) return matches[0];
            List<(string, string)> items = new List<(string, string)>();
            for (int i = 0; i < matches.Length; i++) items.Add(((i + 1).ToString(), Session.Nick(matches[i])));
            items.Add(("0", "Cancel"));
            // The menu keys are 1-based positions in matches. "0" or a closed menu gives null, and
            // only the no-match case prints a message here.
            string pick = Menu("Which " + target + "?", items);
            return pick == null || pick == "0" ? (User?)null : matches[int.Parse(pick) - 1];
        }

        // Tidies stray old copies, once the program is running off an update already put in place.
        static void RemoveOldVersions()
        {
            // Files are removed from three places: the old folder under local application data,
            // copies named after the program with an .old ending, and leftover download and old
            // executables in the program folder.
            string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ttcmd", "old");
            try
            {
                // Each delete has its own try, so one locked file does not stop the rest.
                if (Directory.Exists(old)) foreach (string f in Directory.GetFiles(old)) { try { File.Delete(f); } catch { } }
                foreach (string f in Directory.GetFiles(dir, Path.GetFileName(exePath) + ".*.old")) { try { File.Delete(f); } catch { } }
                foreach (string pattern in new[] { ".ttcmd-old-*.exe", ".ttcmd-download-*.exe", Path.GetFileName(exePath) + ".download" })
                    foreach (string f in Directory.GetFiles(dir, pattern)) { try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { } }
            }
            catch { }
        }

        // Watches the program's file on disk, to tell once a new version has been put in place.
        static void WatchForUpdates()
        {
            // The write time at start is kept, so events on a file with the same time are ignored.
            DateTime started = File.GetLastWriteTimeUtc(exePath);
            bool told = false;
            try
            {
                // running describes the program as it started. Only a file whose ArtifactInfo
                // differs counts as a new version.
                string running = ArtifactInfo(exePath);
                // Only the program's own file name in its folder is watched, for renames, size
                // changes and writes.
                watcher = new FileSystemWatcher(dir, Path.GetFileName(exePath)) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
                FileSystemEventHandler onChange = (sender, e) =>
                {
                    try
                    {
                        if (e.ChangeType == WatcherChangeTypes.Renamed && string.Equals(e.Name, File.Exists(exePath) ? "checked" : null, StringComparison.OrdinalIgnoreCase)) return;
                        // While the program's file is missing, for example during replacement, the
                        // file named in the event is checked instead.
                        string file = File.Exists(exePath) ? exePath : e.FullPath;
                        if (!File.Exists(file) || File.GetLastWriteTimeUtc(file) == started) return;
                        if (ArtifactInfo(file) == running) return;
                        // told makes sure the message is shown only once. Nothing is shown when
                        // Updated() returns true.
                        if (told || Updated()) return;
                        told = true;
                        Status("Update waiting");
                        Out.Print("A new version is waiting, choose Options, Update.");
                    }
                    catch { }
                };
                watcher.Changed += onChange;
                watcher.Created += onChange;
                // Renamed needs a RenamedEventHandler, so the shared handler is wrapped in a
                // lambda.
                watcher.Renamed += (sender, e) => onChange(sender, e);
                // Events are enabled only after every handler is attached. Any failure while
                // setting up the watcher is ignored, and the program runs without it.
                watcher.EnableRaisingEvents = true;
            }
            catch { }
        }

        // Sound devices coming and going send bursts of notifications, so the check waits a
        // second after the last one.
        static void WatchDevices()
        {
            try
            {
                // The timer is created stopped. Each device notification sets it to fire once
                // after 1000 ms, and a period of Infinite means it does not repeat.
                deviceTimer = new System.Threading.Timer(_ => DevicesChanged(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                deviceWatcher = new WasapiCapture.DeviceWatcher(() => deviceTimer.Change(1000, System.Threading.Timeout.Infinite));
            }
            catch { }
        }

        // Points the notification sounds at the chosen output device again.
        static void RefreshSoundOutput()
        {
            try
            {
                // The saved output device is looked up among the devices present now. When it is
                // missing or its ID is empty, null is passed to Sounds.SetOutput.
                SoundDevice? picked = AudioDevices.Find(config, "output_device_id", AudioDevices.List());
                Sounds.SetOutput(picked.HasValue && !string.IsNullOrEmpty(picked.Value.szDeviceID) ? picked.Value.szDeviceID : null);
            }
            catch { }
        }

        /// <summary>
        /// Runs on the device timer thread and rebuilds audio after sound devices change: it waits
        /// for warm, then under audioLock rebuilds the live session's audio, keeping the master
        /// mute, or restarts the sound system when there is no session. It then points the
        /// notification sounds at the chosen output again. Errors are printed rather than thrown,
        /// because an unhandled exception in a timer callback would end the process.
        /// </summary>
        static void DevicesChanged()
        {
            try
            {
                if (warm != null) warm.Wait();
                lock (audioLock)
                {
                    if (session != null) session.ReinitAudio(masterMuted);
                    else TeamTalkBase.RestartSoundSystem();
                }
                RefreshSoundOutput();
                Out.Print("Sound devices changed.");
            }
            catch (Exception ex)
            {
                Out.Print("Could not refresh sound devices: " + ex.Message);
            }
        }

        static void Restart()
        {
            Session s = session;
            // --connect and --channel are added only when the session came from a saved server.
            // Starting a new process and exiting this one hands over to the new copy.
            string args = sessionServer >= 0 ? "--connect " + sessionServer : "";
            // The channel goes along only with its server; after a restore or a deleted server
            // its ID would name a channel on another one.
            if (s != null && sessionServer >= 0 && s.CurrentChannel > 0) args += " --channel " + s.CurrentChannel;
            ProcessStartInfo start = new ProcessStartInfo(exePath, args) { UseShellExecute = false, WorkingDirectory = dir };
            // The channel password is put in the child's environment, not in its arguments;
            // UseShellExecute is false, so EnvironmentVariables applies.
            if (s != null && s.CurrentChannelPassword != "") start.EnvironmentVariables["TTCMD_CHANNEL_PW"] = s.CurrentChannelPassword;
            // A failed disconnect is ignored, so the new copy is still started.
            try { if (s != null) s.Tt.Disconnect(); } catch { }
            Process.Start(start);
            form.RemoveTrayIcon();
            Environment.Exit(0);
        }

        // Add a server to the saved list, step by step. Nothing is kept until all asked for is in.
        static void MenuAddServer()
        {
            // Ask gives null when cancelled. An empty name or host also stops, while the later
            // fields may be left blank.
            string name = Ask("Server name:", false);
            if (string.IsNullOrEmpty(name)) return;
            string host = Ask("Host:", false);
            if (string.IsNullOrEmpty(host)) return;
            string portText = Ask("Port (blank for 10333):", false);
            if (portText == null) return;
            int port = 10333;
            // A blank port keeps 10333. Text that is not a number, or outside 1 to 65535 such as
            // 70000, stops the whole addition.
            if (portText != "" && (!int.TryParse(portText, out port) || port < 1 || port > 65535)) { Out.Print("That is not a port number."); return; }
            string user = Ask("Username:", false);
            if (user == null) return;
            string pass = Ask("Password:", true);
            if (pass == null) return;
            string channel = Ask("Channel to join (blank for the root channel):", false);
            if (channel == null) return;
            // The channel password is asked only when a channel is named. Cancelling that question
            // stores an empty password.
            string channelPass = channel == "" ? "" : (Ask("Channel password (blank for none):", true) ?? "");
            // The one port is stored as both the TCP and the UDP port, and encryption is stored as
            // off.
            Servers.Add(new JObj { { "name", name }, { "host", host }, { "tcp", (long)port }, { "udp", (long)port }, { "user", user }, { "pass", pass }, { "enc", false }, { "channel", channel }, { "channel_pass", channelPass } });
            config.Save();
            Out.Print("Added " + name + ".");
        }

        // Remove, or change details of, a saved server.
        static void MenuManageServers()
        {
            while (true)
            {
                // The list is shown again after each edit and ends when the last server is gone.
                // Keys are 1-based positions in Servers, and "0" or a closed menu leaves.
                if (Servers.Count == 0) { Out.Print("No servers saved."); return; }
                string pick = Menu("Manage Servers", ServerItems(true));
                if (pick == null || pick == "0") return;
                EditServer(int.Parse(pick) - 1);
            }
        }
    }
}
