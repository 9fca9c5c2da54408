/*
 * Drives the console screens for one channel, the people in it and the channel create and edit
 * form. Each menu loop reads the channel or user again from the TeamTalk client on every pass,
 * builds its items from the current rights, and remembers the last picked key so it can be passed
 * back to Menu. Actions that change server state go through s.Run and print a result only when
 * that call returns true. Creating and editing both pass through Prepared, which sizes the
 * transmit arrays and fills null strings before the channel reaches the server. ChannelForm is
 * shared by create and edit: new channels end in MakeChannel, edited ones in UpdateChannel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BearWare;

namespace TtCmd
{
    static partial class Program
    {
        /// <summary>
        /// Loops until Back or a cancelled menu. Each pass fetches the channel again, so a topic
        /// set here or a change made by others shows on the next pass, and a channel deleted
        /// meanwhile ends the menu.
        /// </summary>
        static void MenuChannel(Session s, int id)
        {
            var key = "join";
            for (; ; )
            {
                // GetChannel returns a nullable value, so ch below is a copy; changing its fields
                // affects nothing until it is sent with UpdateChannel.
                var found = GetChannel(s, id);
                if (found == null)
                {
                    Out.Print("That channel is gone."); return;
                }
                var ch = found.Value;
                bool mine = s.Tt.GetMyChannelID() == id;
                bool amOp = s.Tt.IsChannelOperator(
                        s.Tt.GetMyUserID(), id);
                int count = UsersIn(s, id).Length;
                // May takes the channel id, unlike Can, so this right is checked for this channel;
                // it decides between an editable topic and a plain "topicshow" item.
                bool edit = May(s,
                        UserRight.USERRIGHT_MODIFY_CHANNELS, id);

                var items = new List<(string, string)>();
                items.Add(("join", mine ? "Join: you are here"
                        : "Join"));
                items.Add(("people",
                        count == 1 ? "People: 1"
                        : "People: " + count));
                // Files appear if the user may either download or upload; MenuFiles gets the
                // channel id either way.
                if (Can(s, UserRight.USERRIGHT_DOWNLOAD_FILES)
                    || Can(s, UserRight.USERRIGHT_UPLOAD_FILES))
                {
                    items.Add(("files", "Files"));
                }
                // When the topic is not editable the key is "topicshow", which matches no case
                // below, so choosing it only redraws the menu.
                items.Add((edit ? "topic" : "topicshow",
                        "Topic: " + (ch.szTopic == ""
                            ? "none" : ch.szTopic)));
                items.Add(("info", "Details"));
                if (edit) items.Add(("edit", "Edit channel"));
                if (MayCreate(s)) items.Add(("sub",
                        "Create a subchannel here"));
                items.Add(("op", amOp ? "Stop being operator"
                        : "Become operator"));
                if (MayBan(s, id)) items.Add(("bans", "Bans"));
                // nParentID of zero or less is taken as the root channel, which is never offered
                // for deletion.
                if (ch.nParentID > 0
                    && Can(s, UserRight.USERRIGHT_MODIFY_CHANNELS))
                {
                    items.Add(("delete", "Delete channel"));
                }
                items.Add(("0", "Back"));

                var pick = Menu(
                    string.IsNullOrEmpty(ch.szName)
                    ? "Root channel" : ch.szName,
                    items, key);
                // key keeps the last pick and is passed back to Menu on the next pass, so the menu
                // starts on the item just used.
                if (pick == null || pick == "0") break;
                key = pick;

                switch (pick)
                {
                    case "join":
                        if (!mine) JoinChannel(s, id);
                        break;
                    case "people":
                        MenuPeople(s, id);
                        break;
                    case "files":
                        MenuFiles(s, id);
                        break;
                    case "topic":
                        {
                            // Ask returns null on cancel, which leaves the topic unchanged; an
                            // empty answer is a real value and clears the topic.
                            var t = Ask("Topic (blank for none):",
                                    false);
                            if (t != null)
                            {
                                ch.szTopic = t;
                                if (UpdateChannel(s, ch))
                                    Out.Print(t == ""
                                            ? "Topic cleared."
                                            : "Topic " + t + ".");
                            }
                        }
                        break;
                    case "info":
                        ChannelDetails(s, ch);
                        break;
                    case "edit":
                        if (Allowed(s,
                            UserRight.USERRIGHT_MODIFY_CHANNELS,
                            "change this channel", id))
                        {
                            EditChannel(s, ch);
                        }
                        break;
                    case "sub":
                        CreateChannel(s, id);
                        break;
                    case "bans":
                        MenuBans(s, id);
                        break;
                    case "op":
                        if (amOp)
                        {
                            // Giving up operator status needs no password; becoming one may, so
                            // that path goes through BecomeOperator.
                            if (s.Run(() => s.Tt.DoChannelOp(
                                    s.Tt.GetMyUserID(), id, false),
                                    10000))
                                Out.Print("No longer operator.");
                        }
                        else
                        {
                            BecomeOperator(s, id, null);
                        }
                        break;
                    case "delete":
                        // Only a confirmed and successful delete leaves the menu, since the
                        // channel no longer exists to redraw.
                        if (DeleteChannel(s, id)) return;
                        break;
                }
            }
        }

        /// <summary>
        /// Prints a channel's settings as sentences and skips lines for features that are off, such
        /// as a zero voice time limit or a channel without solo transmit.
        /// </summary>
        static void ChannelDetails(Session s, Channel ch)
        {
            string path = "";
            s.Tt.GetChannelPath(ch.nChannelID, ref path);
            Out.Print("Path " + path
                + ", ID " + ch.nChannelID + ".");
            if (ch.szTopic != "")
                Out.Print("Topic " + ch.szTopic + ".");
            Out.Print("Password "
                + (ch.bPassword ? "yes" : "no")
                + ", max " + ch.nMaxUsers + " people, file space "
                + QuotaText(ch.nDiskQuota) + ".");
            string types = TypeNames(ch.uChannelType);
            Out.Print(types == "" ? "Normal channel."
                    : types + ".");
            Out.Print("Audio " + CodecText(ch.audiocodec) + ".");
            if (ch.audiocfg.bEnableAGC)
            {
                Out.Print("Channel audio processing on, gain level "
                    + ch.audiocfg.nGainLevel + ".");
            }
            if (ch.nTimeOutTimerVoiceMSec > 0)
            {
                Out.Print("Voice time limit "
                    + ch.nTimeOutTimerVoiceMSec + " milliseconds.");
            }
            if (ch.nTimeOutTimerMediaFileMSec > 0)
            {
                Out.Print("Media file time limit "
                    + ch.nTimeOutTimerMediaFileMSec
                    + " milliseconds.");
            }
            if ((ch.uChannelType & ChannelType.CHANNEL_SOLO_TRANSMIT) != 0)
            {
                Out.Print("Talk queue delay "
                    + ch.nTransmitUsersQueueDelayMSec
                    + " milliseconds.");
                // The talk queue is only read for solo transmit channels; zero entries are
                // skipped, and each id is turned into a nickname, or "user N" if the user is not
                // known.
                var queue = (ch.transmitUsersQueue ?? new int[0])
                    .Where(u => u != 0)
                    .Select(u => UserName(s, u)).ToArray();
                if (queue.Length > 0)
                    Out.Print("Talk queue: "
                        + string.Join(", ", queue) + ".");
            }
            // Only users currently in the channel are checked, so an operator who is elsewhere is
            // not listed.
            var ops = UsersIn(s, ch.nChannelID)
                .Where(u => s.Tt.IsChannelOperator(
                        u.nUserID, ch.nChannelID))
                .Select(Session.Nick).ToArray();
            if (ops.Length > 0)
                Out.Print("Operators: " + string.Join(", ", ops) + ".");
        }

        /// <summary>
        /// Falls back to "user 42" for id 42 when the client has no record of that user.
        /// </summary>
        static string UserName(Session s, int id)
        {
            User u = new User();
            return s.Tt.GetUser(id, ref u)
                ? Session.Nick(u)
                : "user " + id;
        }

        /// <summary>
        /// A quota of zero or below means no file space and prints "none" instead of a size.
        /// </summary>
        static string QuotaText(long bytes)
        {
            return bytes > 0 ? SizeText(bytes) : "none";
        }

        /// <summary>
        /// Joins the label of every TypeList entry whose flag is set in t; with no matching flags
        /// the result is empty, which ChannelDetails shows as "Normal channel.".
        /// </summary>
        static string TypeNames(ChannelType t)
        {
            return string.Join(", ", TypeList
                .Where(x => (t & x.Item1) != 0)
                .Select(x => x.Item2));
        }

        /// <summary>
        /// Joins directly when there is no password; otherwise keeps asking until s.Join returns
        /// true or the user gives a blank or cancelled answer.
        /// </summary>
        static void JoinChannel(Session s, int id)
        {
            var ch = GetChannel(s, id);
            if (ch == null) return;
            if (!ch.Value.bPassword)
            {
                s.Join(id, "");
                return;
            }
            string pw;
            do
            {
                pw = Ask("Password for "
                    + (ch.Value.szName == ""
                        ? "root channel" : ch.Value.szName)
                    + ":", true);
                if (string.IsNullOrEmpty(pw)) return;
            } while (!s.Join(id, pw));
        }

        /// <summary>
        /// Lets the user pick one channel from the whole server.
        /// </summary>
        static int? PickChannel(Session s, string title,
            int? exclude = null)
        {
            // Keys are "c" plus the channel id, and the return line strips the "c" to parse the id
            // back. With exclude null the comparison is always true, so no channel is dropped.
            var items = ChannelTree(s)
                .Where(c => c.nChannelID != exclude)
                .Select(c => ("c" + c.nChannelID,
                        ChannelLine(s, c, true)))
                .ToList();
            items.Add(("0", "Cancel"));
            var pick = Menu(title, items, null);
            return pick != null && pick != "0"
                ? int.Parse(pick.Substring(1)) : (int?)null;
        }

        /// <summary>
        /// Lists everyone in the channel sorted by nickname ignoring case, and opens MenuPerson for
        /// the pick; the list is rebuilt each pass so people who leave disappear.
        /// </summary>
        static void MenuPeople(Session s, int channelId)
        {
            string key = null;
            for (; ; )
            {
                var users = UsersIn(s, channelId)
                    .OrderBy(Session.Nick,
                        StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (users.Length == 0)
                {
                    Out.Print("Nobody is in that channel."); return;
                }
                // Keys are "u" plus the user id; pick.Substring(1) below turns "u17" back into 17.
                var items = users.Select(u => ("u" + u.nUserID,
                        PersonLine(s, u, channelId))).ToList();
                items.Add(("0", "Back"));
                var pick = Menu("People in " + s.ChannelName(channelId),
                        items, key);
                if (pick == null || pick == "0") break;
                key = pick;
                MenuPerson(s, int.Parse(pick.Substring(1)));
            }
        }

        /// <summary>
        /// Builds a line such as "Sam, you, operator" from the nickname and whichever of the three
        /// tags apply.
        /// </summary>
        static string PersonLine(Session s, User u, int channelId)
        {
            var parts = new List<string> { Session.Nick(u) };
            if (u.nUserID == s.Tt.GetMyUserID()) parts.Add("you");
            if (s.Tt.IsChannelOperator(u.nUserID, channelId))
                parts.Add("operator");
            if ((u.uUserType & UserType.USERTYPE_ADMIN) != 0)
                parts.Add("admin");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Per-person menu. The user is read again on each pass, and the loop ends when GetUser
        /// fails because they have left.
        /// </summary>
        static void MenuPerson(Session s, int userId)
        {
            var key = "dm";
            for (; ; )
            {
                User u = new User();
                if (!s.Tt.GetUser(userId, ref u))
                {
                    Out.Print("They left."); return;
                }
                int chan = u.nChannelID;
                // A channel id of zero or below means the user is in no channel, so they cannot be
                // an operator anywhere.
                bool op = chan > 0
                    && s.Tt.IsChannelOperator(userId, chan);
                // The voice flag is read from uLocalSubscriptions, so "Hear their voice" shows
                // this client's subscription to that user.
                bool hear = (u.uLocalSubscriptions
                    & Subscription.SUBSCRIBE_VOICE) != 0;

                var items = new List<(string, string)>();
                if (Can(s, UserRight.USERRIGHT_TEXTMESSAGE_USER))
                    items.Add(("dm", "Send a message"));
                items.Add(("hear", hear
                    ? "Hear their voice: yes" : "Hear their voice: no"));
                items.Add(("vol", VolumeText(s, u)));
                items.Add(("pan", PanItemText(s, u)));
                items.Add(("info", "Details"));
                // Channel-level rights use May with the user's channel; server-wide kick and ban
                // use Can and are offered regardless of channel.
                if (May(s, UserRight.USERRIGHT_OPERATOR_ENABLE, chan))
                {
                    items.Add(("op", op ? "Remove operator"
                            : "Make operator"));
                }
                if (Can(s, UserRight.USERRIGHT_MOVE_USERS))
                    items.Add(("move", "Move to another channel"));
                if (May(s, UserRight.USERRIGHT_KICK_USERS, chan))
                    items.Add(("kick", "Kick from channel"));
                if (Can(s, UserRight.USERRIGHT_KICK_USERS))
                    items.Add(("kickserver", "Kick from server"));
                if (May(s, UserRight.USERRIGHT_BAN_USERS, chan))
                    items.Add(("ban", "Ban from channel"));
                if (Can(s, UserRight.USERRIGHT_BAN_USERS))
                    items.Add(("banserver", "Ban from server"));
                items.Add(("0", "Back"));

                // who is the copy the callback works on; it is fixed when the menu opens and is
                // not read again until the next pass.
                var who = u;
                var name = Session.Nick(u);
                // The callback handles left and right changes on the current item: it returns the
                // new label for "pan" and "vol" and null for every other key, leaving those items
                // unchanged.
                var pick = Menu(name, items, key,
                    (k, dir) =>
                    {
                        if (k == "pan")
                        {
                            // Snaps the current pan to a multiple of 5, steps 5 in the given
                            // direction and clamps to -100..100. Example: pan 37, dir +1: 37/5 =
                            // 7.4 rounds to 7, times 5 is 35, plus 5 gives 40.
                            int v = Math.Max(-100, Math.Min(100,
                                (int)Math.Round(s.UserPan(who) / 5.0)
                                * 5 + dir * 5));
                            SetPersonPan(s, who, v, false);
                            Sounds.PlayPan(v / 100.0);
                            var said = Session.Nick(who) + " "
                                + PanText(v);
                            // Each step disposes the previous one-shot timer and starts a new one
                            // at 500, so during quick repeated steps only the last position is
                            // spoken, once the steps stop.
                            panIdle?.Dispose();
                            panIdle = new System.Threading.Timer(
                                _ => Speech.Say(said),
                                null, 500, Timeout.Infinite);
                            return PanItemText(s, who);
                        }
                        if (k != "vol") return null;
                        // Volume moves by 10 per step, held to 0..1000; for example 995 stepped up
                        // gives 1000, not 1005.
                        s.SetUserVolume(who,
                            Math.Max(0, Math.Min(1000,
                                s.UserVolume(who) + dir * 10)));
                        return VolumeText(s, who);
                    });
                if (pick == null || pick == "0") break;
                key = pick;

                switch (pick)
                {
                    case "dm":
                        {
                            var t = Ask("Message to " + name + ":",
                                    false);
                            if (string.IsNullOrEmpty(t)) break;
                            s.SendText(TextMsgType.MSGTYPE_USER,
                                userId, 0, t);
                            s.Chat("DM to " + name + ": " + t,
                                    Sounds.Kind.DirectMessageSent);
                            break;
                        }
                    case "vol":
                        {
                            // Typed volume is checked against the same 0..1000 range the step keys
                            // use; a cancelled prompt (null) changes nothing.
                            int? n = AskInt("Volume for " + name
                                + ", 0 to 1000 (100 is normal):");
                            if (n == null) break;
                            if (n < 0 || n > 1000)
                            {
                                Out.Print("Volume must be from 0 "
                                        + "to 1000.");
                                break;
                            }
                            s.SetUserVolume(u, n.Value);
                            Out.Print(name + " volume " + n + "%");
                            break;
                        }
                    case "pan":
                        {
                            var t = Ask("Position for " + name
                                + ", -100 left to 100 right:",
                                    false);
                            if (string.IsNullOrEmpty(t)) break;
                            int v;
                            // Text that is not a whole number, or that is outside -100..100, is
                            // rejected before any pan is applied.
                            if (!int.TryParse(t, out v) || v < -100
                                    || v > 100)
                            {
                                Out.Print("Must be from -100 to 100.");
                                break;
                            }
                            SetPersonPan(s, u, v, true);
                            Sounds.PlayPan(v / 100.0);
                            break;
                        }
                    case "hear":
                        // hear was read before the menu opened, so this toggles the current
                        // subscription. The message is printed whatever s.Run returns.
                        if (hear)
                        {
                            s.Run(() => s.Tt.DoUnsubscribe(userId,
                                Subscription.SUBSCRIBE_VOICE));
                        }
                        else
                        {
                            s.Run(() => s.Tt.DoSubscribe(userId,
                                Subscription.SUBSCRIBE_VOICE));
                        }
                        Out.Print((hear ? "Not hearing" : "Hearing")
                                + " " + name + ".");
                        break;
                    case "info":
                        PersonDetails(s, u);
                        break;
                    case "op":
                        SetOperator(s, u, !op);
                        break;
                    case "move":
                        {
                            // The user's current channel is left out of the list, so they cannot
                            // be moved to where they already are.
                            int? to = PickChannel(s, "Move " + name
                                + " to", chan);
                            if (to != null) MoveUser(s, u, to.Value);
                            break;
                        }
                    case "kick":
                        Kick(s, u, false);
                        break;
                    case "kickserver":
                        Kick(s, u, true);
                        break;
                    case "ban":
                        Ban(s, u, false);
                        break;
                    case "banserver":
                        Ban(s, u, true);
                        break;
                }
            }
        }

        /// <summary>
        /// Prints one line for the user, leaving out the channel, operator, admin and address parts
        /// when they do not apply, then the status message if there is one.
        /// </summary>
        static void PersonDetails(Session s, User u)
        {
            int chan = u.nChannelID;
            Out.Print(Session.Nick(u)
                + ", username " + u.szUsername
                + ", in " + (chan > 0
                    ? s.ChannelName(chan) : "no channel")
                + (chan > 0 && s.Tt.IsChannelOperator(
                        u.nUserID, chan) ? ", operator" : "")
                + ((u.uUserType & UserType.USERTYPE_ADMIN) != 0
                    ? ", admin" : "")
                + (u.szIPAddress != "" ? ", address "
                        + u.szIPAddress : "")
                + ", client " + u.szClientName
                + " " + VersionText(u.uVersion) + ".");
            if (u.szStatusMsg != "")
                Out.Print("Status " + u.szStatusMsg + ".");
        }

        /// <summary>
        /// Returns true only when the right check, the confirmation and the server call all
        /// succeed; MenuChannel leaves its loop on true. The right is checked with channel 0, not
        /// the channel being deleted.
        /// </summary>
        static bool DeleteChannel(Session s, int id)
        {
            var name = s.ChannelName(id);
            if (!Allowed(s, UserRight.USERRIGHT_MODIFY_CHANNELS,
                "delete channels", 0)) return false;
            if (!Confirm("Delete " + name + "?")) return false;
            if (!s.Run(() => s.Tt.DoRemoveChannel(id), 10000))
                return false;
            Out.Print("Deleted " + name + ".");
            return true;
        }

        /// <summary>
        /// A null password means ask for one; a blank answer is sent as an empty password, and a
        /// cancelled prompt (null again) stops before anything is sent.
        /// </summary>
        static void BecomeOperator(Session s, int channelId,
            string password)
        {
            if (password == null)
            {
                password = Ask("Operator password (blank to try "
                    + "without):", true);
            }
            if (password == null) return;
            if (s.Run(() => s.Tt.DoChannelOpEx(s.Tt.GetMyUserID(),
                    channelId, password, true),
                    10000))
            {
                Out.Print("You are now operator of "
                    + s.ChannelName(channelId) + ".");
            }
        }

        /// <summary>
        /// Reads three byte fields from the packed number; for example 0x00050203 gives "5.2.3".
        /// The top byte is ignored.
        /// </summary>
        static string VersionText(uint v)
        {
            return ((v >> 16) & 0xFF) + "." + ((v >> 8) & 0xFF)
                + "." + (v & 0xFF);
        }

        /// <summary>
        /// Checks the operator-enable right against the target's own channel; users in no channel
        /// are refused before any right check.
        /// </summary>
        static void SetOperator(Session s, User u, bool make)
        {
            if (u.nChannelID <= 0)
            {
                Out.Print(Session.Nick(u) + " is not in a channel.");
                return;
            }
            if (!Allowed(s, UserRight.USERRIGHT_OPERATOR_ENABLE,
                "make people operators", u.nChannelID)) return;
            if (s.Run(() => s.Tt.DoChannelOp(u.nUserID,
                    u.nChannelID, make), 10000))
            {
                Out.Print(Session.Nick(u) + " "
                    + (make ? "is now operator"
                        : "is no longer operator") + ".");
            }
        }

        /// <summary>
        /// Moving is checked as a server-wide right, passing channel 0 to Allowed.
        /// </summary>
        static void MoveUser(Session s, User u, int to)
        {
            if (!Allowed(s, UserRight.USERRIGHT_MOVE_USERS,
                "move people", 0)) return;
            if (s.Run(() => s.Tt.DoMoveUser(u.nUserID, to), 10000))
            {
                Out.Print("Moved " + Session.Nick(u) + " to "
                    + s.ChannelName(to) + ".");
            }
        }

        /// <summary>
        /// Kicking from the server passes channel 0 both to the right check and to DoKickUser; a
        /// channel kick passes the user's current channel.
        /// </summary>
        static void Kick(Session s, User u, bool fromServer)
        {
            int ch = fromServer ? 0 : u.nChannelID;
            if (!Allowed(s, UserRight.USERRIGHT_KICK_USERS,
                fromServer ? "kick people from the server"
                : "kick people", ch)) return;
            if (s.Run(() => s.Tt.DoKickUser(u.nUserID, ch),
                    10000))
            {
                Out.Print("Kicked " + Session.Nick(u) + " from "
                    + (fromServer ? "the server" : "the channel")
                    + ".");
            }
        }

        /// <summary>
        /// Bans first and, only if the ban succeeds, kicks from the same scope. The kick result is
        /// not checked, and "Banned" is printed either way.
        /// </summary>
        static void Ban(Session s, User u, bool fromServer)
        {
            int ch = fromServer ? 0 : u.nChannelID;
            if (!Allowed(s, UserRight.USERRIGHT_BAN_USERS,
                fromServer ? "ban people from the server"
                : "ban people", ch)) return;
            if (!Confirm("Ban " + Session.Nick(u) + " from "
                + (fromServer ? "the server" : "the channel") + "?"))
            {
                return;
            }
            if (!s.Run(() => s.Tt.DoBanUser(u.nUserID, ch),
                    10000))
            {
                return;
            }
            s.Run(() => s.Tt.DoKickUser(u.nUserID, ch), 10000);
            Out.Print("Banned " + Session.Nick(u) + " from "
                + (fromServer ? "the server" : "the channel")
                + ".");
        }

        /// <summary>
        /// Give a channel arrays of the right size and no null
        /// strings before asking the server to create or change it.
        /// </summary>
        static Channel Prepared(Channel ch)
        {
            // Any array that is missing or of another length is replaced with a new zero-filled
            // one of the required length, and its old contents are lost.
            if (ch.transmitUsers == null
                || ch.transmitUsers.Length != 256)
            {
                ch.transmitUsers = new int[256];
            }
            if (ch.transmitUsersQueue == null
                || ch.transmitUsersQueue.Length != 16)
            {
                ch.transmitUsersQueue = new int[16];
            }
            if (ch.szName == null) ch.szName = "";
            if (ch.szTopic == null) ch.szTopic = "";
            if (ch.szPassword == null) ch.szPassword = "";
            if (ch.szOpPassword == null) ch.szOpPassword = "";
            // Channel is a value copy here, so callers must use the returned channel; changes made
            // here do not reach the caller's variable.
            return ch;
        }

        /// <summary>
        /// Audio settings given to a new channel when the parent has no codec set: Opus at 48000
        /// Hz, one channel, 32000 bit/s with variable bit rate and FEC on.
        /// </summary>
        static AudioCodec DefaultOpus()
        {
            return new AudioCodec
            {
                nCodec = Codec.OPUS_CODEC,
                opus = new OpusCodec
                {
                    nSampleRate = 48000,
                    nChannels = 1,
                    nApplication = 2048,
                    nComplexity = 10,
                    bFEC = true,
                    bDTX = false,
                    nBitRate = 32000,
                    bVBR = true,
                    bVBRConstraint = false,
                    nTxIntervalMSec = 20,
                    nFrameSizeMSec = 0,
                },
            };
        }

        /// <summary>
        /// Users with MODIFY_CHANNELS skip the check; others must pass Allowed for the temporary
        /// channel right before the form opens.
        /// </summary>
        static void CreateChannel(Session s, int parent)
        {
            if (!Can(s, UserRight.USERRIGHT_MODIFY_CHANNELS)
                && !Allowed(s,
                    UserRight.USERRIGHT_CREATE_TEMPORARY_CHANNEL,
                    "create channels", 0)) return;
            // Starts from a copy of the parent so limits, quota, codec, audio settings and timers
            // are inherited. If the parent is not found, GetValueOrDefault gives an all-default
            // channel instead.
            var ch = GetChannel(s, parent).GetValueOrDefault();
            ch.nParentID = parent;
            // Id zero, empty name and passwords, default type and no transmit arrays keep the new
            // channel from taking the parent's identity, passwords or talker lists.
            ch.nChannelID = 0;
            ch.szName = "";
            ch.szTopic = "";
            ch.szPassword = "";
            ch.szOpPassword = "";
            ch.bPassword = false;
            ch.uChannelType = ChannelType.CHANNEL_DEFAULT;
            ch.transmitUsers = null;
            ch.transmitUsersQueue = null;
            // A maximum of zero or below from the parent is replaced by 1000.
            if (ch.nMaxUsers <= 0) ch.nMaxUsers = 1000;
            if (ch.audiocodec.nCodec == Codec.NO_CODEC)
                ch.audiocodec = DefaultOpus();
            ChannelForm(s, Prepared(ch), true);
        }

        /// <summary>
        /// Make a channel of the given name where the user is, then
        /// join it.
        /// </summary>
        static void CreateChannelNamed(Session s, string name)
        {
            // The new channel goes inside the user's current channel, or under the root when the
            // user is in none.
            int parent = s.Tt.GetMyChannelID() > 0
                ? s.Tt.GetMyChannelID() : s.Tt.GetRootChannelID();
            var ch = GetChannel(s, parent).GetValueOrDefault();
            ch.nParentID = parent;
            ch.nChannelID = 0;
            ch.szName = name;
            ch.szTopic = "";
            ch.szPassword = "";
            ch.szOpPassword = "";
            ch.bPassword = false;
            ch.uChannelType = ChannelType.CHANNEL_DEFAULT;
            ch.transmitUsers = null;
            ch.transmitUsersQueue = null;
            if (ch.nMaxUsers <= 0) ch.nMaxUsers = 1000;
            if (ch.audiocodec.nCodec == Codec.NO_CODEC)
                ch.audiocodec = DefaultOpus();
            // No form is shown: the channel is made at once with the given name and, since join is
            // true, joined after creation.
            MakeChannel(s, Prepared(ch), true);
        }

        static void EditChannel(Session s, Channel ch)
        {
            ChannelForm(s, Prepared(ch), false);
        }

        /// <summary>
        /// One form for making a channel and for changing one.
        /// </summary>
        static void ChannelForm(Session s, Channel ch, bool isNew)
        {
            // Only used for new channels; the "join" field that sets it is added only when isNew.
            var join = true;

            // Every getter and setter closes over the parameter ch, so the form edits this one
            // local copy, which the save step then sends.
            var fields = new List<Field>
            {
                Text("name", "Name", () => ch.szName,
                    v => ch.szName = v),
                Text("topic", "Topic", () => ch.szTopic,
                    v => ch.szTopic = v),
                Text("pw", "Password", () => ch.szPassword,
                    v => ch.szPassword = v, true),
                Text("oppw", "Operator password",
                    () => ch.szOpPassword,
                    v => ch.szOpPassword = v, true),
                Do("parent", "Inside", () =>
                {
                    var n = PickChannel(s, "Put it inside",
                        ch.nChannelID);
                    if (n == null) return;
                    ch.nParentID = n.Value;
                }),
                Number("max", "Maximum people", () => ch.nMaxUsers,
                    v => ch.nMaxUsers = v, 1, 100000, 1),
                Number("quota", "File space",
                    () => (int)(ch.nDiskQuota / (1024 * 1024)),
                    v => ch.nDiskQuota = (long)v * 1024 * 1024,
                    0, 1000000, 10, "",
                    v => v == 0 ? "none" : v + " MB"),
            };
            // Index 4 is the "parent" Do field above; adding or reordering fields before it would
            // attach this label to the wrong field. It is hidden when editing, so the parent can
            // only be chosen at creation.
            fields[4].Show = () => s.ChannelName(ch.nParentID);
            if (!isNew) fields[4].Visible = () => false;

            // One checkbox per TypeList flag; PERMANENT is left out for users without
            // MODIFY_CHANNELS, matching MakeChannel, which clears that flag for them.
            foreach (var (t, label) in TypeList)
            {
                if (t == ChannelType.CHANNEL_PERMANENT
                    && !Can(s, UserRight.USERRIGHT_MODIFY_CHANNELS))
                {
                    continue;
                }
                // Each closure keeps its own copy of the flag, so each checkbox sets or clears
                // only its own bit.
                var x = t;
                fields.Add(Bool("t" + (uint)t, label,
                    () => (ch.uChannelType & x) != 0,
                    v =>
                    {
                        if (v)
                        {
                            ch.uChannelType |= x;
                        }
                        else
                        {
                            ch.uChannelType &= ~x;
                        }
                    }));
            }
            fields.Add(Number("queue", "Talk queue delay",
                () => ch.nTransmitUsersQueueDelayMSec,
                v => ch.nTransmitUsersQueueDelayMSec = v,
                0, 60000, 100, " milliseconds"));
            // The queue delay only shows while the solo transmit box is ticked; the Visible check
            // runs against the live ch, so ticking the box reveals it.
            fields[fields.Count - 1].Visible =
                () => (ch.uChannelType
                    & ChannelType.CHANNEL_SOLO_TRANSMIT) != 0;
            if (!isNew)
            {
                // Only for existing channels; ClassroomMenu returns a channel that replaces ch, so
                // later saves send its talker lists.
                fields.Add(Do("talkers", "Who can talk", () => ch = ClassroomMenu(s, ch)));
                fields[fields.Count - 1].Visible = () =>
                    (ch.uChannelType
                        & ChannelType.CHANNEL_CLASSROOM) != 0;
            }
            fields.Add(Number("tov", "Voice time limit",
                () => ch.nTimeOutTimerVoiceMSec,
                v => ch.nTimeOutTimerVoiceMSec = v,
                0, 3600000, 1000, "",
                v => v == 0 ? "none" : v + " milliseconds"));
            fields.Add(Number("tom", "Media file time limit",
                () => ch.nTimeOutTimerMediaFileMSec,
                v => ch.nTimeOutTimerMediaFileMSec = v,
                0, 3600000, 1000, "",
                v => v == 0 ? "none" : v + " milliseconds"));
            // CodecMenu's result replaces the whole codec value, and the Show label reads it back
            // through CodecText.
            fields.Add(Do("codec", "Audio", () => ch.audiocodec = CodecMenu(ch.audiocodec)));
            fields[fields.Count - 1].Show = () => CodecText(ch.audiocodec);
            fields.Add(Bool("agc", "Channel audio processing", () => ch.audiocfg.bEnableAGC, v => ch.audiocfg.bEnableAGC = v));
            // Gain level is only shown while channel audio processing is on.
            fields.Add(Number("gain", "Gain level", () => ch.audiocfg.nGainLevel, v => ch.audiocfg.nGainLevel = v, 0, 32000, 500, ""));
            fields[fields.Count - 1].Visible = () => ch.audiocfg.bEnableAGC;
            if (isNew) fields.Add(Bool("join", "Join it after creating",
                () => join, v => join = v));

            var title = isNew ? "New channel"
                : "Edit " + s.ChannelName(ch.nChannelID);
            for (; ; )
            {
                var buttons = new List<(string, string)>
                {
                    ("save", isNew
                        ? "Create channel" : "Save changes"),
                    ("0", "Cancel"),
                };
                var pick = Form(title, fields, buttons);
                if (pick == null || pick == "0") return;

                // A blank or all-space name keeps the form open with the entered values, since
                // nothing is sent to the server.
                if (isNew && ch.szName.Trim() == "")
                {
                    Out.Print("Give it a name first.");
                    continue;
                }
                if (isNew)
                {
                    // A failed create or update loops back to the same form, so the user can
                    // correct values without entering them again. A successful create returns
                    // without printing "Saved".
                    if (!MakeChannel(s, ch, join)) continue;
                    return;
                }
                else
                {
                    if (!UpdateChannel(s, ch)) continue;
                }
                break;
            }
            Out.Print("Saved " + ch.szName + ".");
        }

        /// <summary>
        /// Prepares the channel again, so it can be called directly with an unprepared channel.
        /// </summary>
        static bool MakeChannel(Session s, Channel ch, bool join)
        {
            ch = Prepared(ch);
            // Without MODIFY_CHANNELS the channel is made by DoJoinChannel with the PERMANENT flag
            // cleared, and the function returns whatever s.Run returns; the join argument is not
            // used on this path.
            if (!Can(s, UserRight.USERRIGHT_MODIFY_CHANNELS))
            {
                if (!Allowed(s,
                    UserRight.USERRIGHT_CREATE_TEMPORARY_CHANNEL,
                    "create channels", 0)) return false;
                if ((ch.uChannelType & ChannelType.CHANNEL_PERMANENT)
                    != 0)
                {
                    Out.Print("You may not make permanent channels "
                        + "here; it will be temporary.");
                }
                ch.uChannelType &= ~ChannelType.CHANNEL_PERMANENT;
                return s.Run(() => s.Tt.DoJoinChannel(ch), 10000);
            }
            // A failed DoMakeChannel returns false, which ChannelForm takes as a reason to show
            // the form again.
            if (!s.Run(() => s.Tt.DoMakeChannel(ch), 10000))
                return false;
            Out.Print("Created " + ch.szName + ".");
            if (!join) return true;

            string parent = "";
            s.Tt.GetChannelPath(ch.nParentID, ref parent);
            // Builds the expected path from the parent path; for example parent "/Lobby/" and name
            // "Talk" give "/Lobby/Talk/", and a root parent "/" gives "/Talk/".
            string path = parent.TrimEnd('/') + "/" + ch.szName + "/";
            // Checks the path up to 30 times, 100 ms apart (about three seconds), for the new
            // channel to appear before joining it with its password.
            for (int i = 0; i < 30; i++)
            {
                int id = s.Tt.GetChannelIDFromPath(path);
                if (id > 0)
                {
                    s.Join(id, ch.szPassword);
                    return true;
                }
                Thread.Sleep(100);
            }
            // Still returns true after the wait runs out, so ChannelForm does not reopen the form.
            Out.Print("It was not created; the server may "
                + "have said why.");
            return true;
        }
    }
}
