// Stand-in for a TeamTalk 5 server: serves the SDK stand-in's commands over the wire of
// stubs/TeamTalkSdk/Wire.cs on 127.0.0.1 only. Run: TeamTalkServer.exe PORT STATEFOLDER
// [ADMINUSER ADMINPASS]. Server properties, permanent channels, accounts and bans are kept in
// STATEFOLDER/state.xml, uploaded files in STATEFOLDER/files/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using BearWare;

namespace StandIn
{
    /// <summary>What the server keeps on disk.</summary>
    public class State
    {
        public ServerProperties Props;
        public List<Channel> Channels = new List<Channel>();
        public List<UserAccount> Accounts = new List<UserAccount>();
        public List<BannedUser> Bans = new List<BannedUser>();
        public List<RemoteFile> Files = new List<RemoteFile>();
    }

    /// <summary>A refused command: its number and text go back as the "error" answer.</summary>
    class Refusal : Exception
    {
        public readonly int No;
        public Refusal(int no, string text) : base(text) { No = no; }
    }

    class Upload
    {
        public int ChannelId;
        public string Name;
        public MemoryStream Data = new MemoryStream();
    }

    class Client
    {
        public TcpClient Tcp;
        public Stream Net;
        public volatile bool LoggedIn;
        public int Id, ChannelId;
        /// <summary>How many voice packets this client was sent, by the sender's user id.</summary>
        public Dictionary<int, int> Heard = new Dictionary<int, int>();
        public string Nick = "", Ip = "", ClientName = "";
        public UserAccount Acc;
        /// <summary>What this client subscribes to, by user id.</summary>
        public Dictionary<int, Subscription> Subs = new Dictionary<int, Subscription>();
        public Dictionary<int, Upload> Uploads = new Dictionary<int, Upload>();
    }

    static partial class Server
    {
        static readonly object Gate = new object();
        static string folder;
        static State st;
        static readonly Dictionary<int, Channel> chans = new Dictionary<int, Channel>();
        static readonly Dictionary<int, HashSet<int>> ops = new Dictionary<int, HashSet<int>>();
        static readonly List<Client> clients = new List<Client>();
        static int nextUser = 1, nextChannel, nextFile;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: TeamTalkServer.exe PORT STATEFOLDER [ADMINUSER ADMINPASS]");
                return 1;
            }
            int port = int.Parse(args[0]);
            folder = args[1];
            Directory.CreateDirectory(Path.Combine(folder, "files"));
            string file = Path.Combine(folder, "state.xml");
            if (File.Exists(file))
                using (var r = File.OpenRead(file))
                    st = (State)new XmlSerializer(typeof(State)).Deserialize(r);
            else
                st = new State
                {
                    Props = new ServerProperties
                    {
                        szServerName = "Stand-in server", szMOTDRaw = "", nMaxUsers = 1000, nUserTimeout = 60,
                        nTcpPort = port, nUdpPort = port, bAutoSave = true,
                    },
                };
            st.Props = Fixed(st.Props);
            st.Accounts = st.Accounts.Select(a => Fixed(a)).ToList();
            st.Bans = st.Bans.Select(b => Fixed(b)).ToList();
            if (!st.Channels.Any(c => c.nParentID == 0))
                st.Channels.Insert(0, new Channel { nChannelID = 1, nMaxUsers = 1000, uChannelType = ChannelType.CHANNEL_PERMANENT });
            foreach (var c in st.Channels)
                chans[c.nChannelID] = Fixed(c);
            nextChannel = chans.Keys.Max() + 1;
            st.Files.RemoveAll(f => !chans.ContainsKey(f.nChannelID));
            nextFile = st.Files.Select(f => f.nFileID).DefaultIfEmpty(0).Max() + 1;
            if (args.Length >= 4)
            {
                st.Accounts.RemoveAll(a => a.szUsername == args[2]);
                st.Accounts.Add(Fixed(new UserAccount
                {
                    szUsername = args[2], szPassword = args[3], uUserType = UserType.USERTYPE_ADMIN,
                    uUserRights = (UserRight)0xFFFFFF & ~(UserRight.USERRIGHT_LOCKED_NICKNAME | UserRight.USERRIGHT_LOCKED_STATUS),
                }));
            }
            Save();
            // Only a TCP listener is opened. nUdpPort is kept as a property, but no UDP socket
            // exists and voice travels on each client's TCP connection, whereas a TeamTalk server
            // also listens on its UDP port.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port);
            while (true)
            {
                var c = new Client { Tcp = listener.AcceptTcpClient() };
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        /// <summary>The reader thread of one client.</summary>
        static void Serve(Client c)
        {
            c.Net = c.Tcp.GetStream();
            c.Ip = ((IPEndPoint)c.Tcp.Client.RemoteEndPoint).Address.ToString();
            lock (Gate)
                clients.Add(c);
            try
            {
                for (Packet p; (p = Wire.Read(c.Net, out _)) != null;)
                    lock (Gate)
                        Handle(c, p);
            }
            catch { }
            lock (Gate)
            {
                Drop(c);
                clients.Remove(c);
            }
            c.Tcp.Close();
        }

        static void Handle(Client c, Packet p)
        {
            try
            {
                if (p.Cmd == "ping")
                {
                    Send(c, "pong", 0, p.Args[0]);
                    return;
                }
                if (p.Cmd != "login" && !c.LoggedIn)
                {
                    if (p.Id == 0)
                        return;
                    throw new Refusal(2001, "Not logged in");
                }
                switch (p.Cmd)
                {
                    case "login": Login(c, p); return;
                    case "join": Join(c, p.Arg<Channel>(0)); break;
                    case "nick":
                        c.Nick = p.Arg<string>(0) ?? "";
                        foreach (var o in Online())
                            Send(o, "user", 0, Info(c, o));
                        break;
                    case "text": Text(c, p.Arg<TextMessage>(0)); break;
                    case "subscribe":
                        var t = UserById(p.Arg<int>(0));
                        c.Subs.TryGetValue(t.Id, out var s);
                        c.Subs[t.Id] = p.Arg<bool>(2) ? s | p.Arg<Subscription>(1) : s & ~p.Arg<Subscription>(1);
                        Send(c, "user", 0, Info(t, c));
                        break;
                    case "op": Op(c, UserById(p.Arg<int>(0)), p.Arg<int>(1), p.Arg<string>(2), p.Arg<bool>(3)); break;
                    case "kick": Kick(c, UserById(p.Arg<int>(0)), p.Arg<int>(1)); break;
                    case "ban": Ban(c, UserById(p.Arg<int>(0)), p.Arg<int>(1)); break;
                    case "banex": BanEx(c, p.Arg<int>(0), p.Arg<BannedUser>(1)); break;
                    case "unban": Unban(c, p.Arg<BannedUser>(0)); break;
                    case "listbans": ListBans(c, p.Arg<int>(0)); break;
                    case "move":
                        Need(c, UserRight.USERRIGHT_MOVE_USERS);
                        var m = UserById(p.Arg<int>(0));
                        Chan(p.Arg<int>(1));
                        if (m.ChannelId != p.Arg<int>(1))
                            MoveTo(m, p.Arg<int>(1));
                        break;
                    case "makechannel":
                        Need(c, UserRight.USERRIGHT_MODIFY_CHANNELS);
                        NewChannel(p.Arg<Channel>(0));
                        Changed();
                        break;
                    case "updatechannel": UpdateChannel(c, p.Arg<Channel>(0)); break;
                    case "removechannel":
                        Need(c, UserRight.USERRIGHT_MODIFY_CHANNELS);
                        if (Chan(p.Arg<int>(0)).nParentID == 0)
                            throw new Refusal(2021, "The root channel cannot be removed");
                        RemoveTree(p.Arg<int>(0));
                        Changed();
                        break;
                    case "upload": StartUpload(c, p); break;
                    case "upchunk": UpChunk(c, p); return;
                    case "abort": c.Uploads.Remove(p.Id); return;
                    case "download": Download(c, p); return;
                    case "deletefile": DeleteFile(c, p.Arg<int>(0), p.Arg<int>(1)); break;
                    case "listaccounts":
                        NeedAdmin(c);
                        foreach (var a in st.Accounts)
                            Event(c, ClientEvent.CLIENTEVENT_CMD_USERACCOUNT, 0, a);
                        break;
                    case "newaccount":
                        NeedAdmin(c);
                        var acc = Fixed(p.Arg<UserAccount>(0));
                        acc.szLastModified = Now();
                        acc.szLastLoginTime = st.Accounts.Where(x => x.szUsername == acc.szUsername).Select(x => x.szLastLoginTime).FirstOrDefault() ?? "";
                        st.Accounts.RemoveAll(x => x.szUsername == acc.szUsername);
                        st.Accounts.Add(acc);
                        Changed();
                        break;
                    case "deleteaccount":
                        NeedAdmin(c);
                        if (st.Accounts.RemoveAll(x => x.szUsername == p.Arg<string>(0)) == 0)
                            throw new Refusal(2016, "No such account");
                        Changed();
                        break;
                    case "updateserver":
                        Need(c, UserRight.USERRIGHT_UPDATE_SERVERPROPERTIES);
                        st.Props = Fixed(p.Arg<ServerProperties>(0));
                        foreach (var o in Online())
                            Send(o, "props", 0, st.Props);
                        Changed();
                        break;
                    case "saveconfig":
                        Need(c, UserRight.USERRIGHT_UPDATE_SERVERPROPERTIES);
                        Save();
                        break;
                    case "voice": Voice(c, p.Arg<int>(0), p.Arg<short[]>(1)); return;
                    default: throw new Refusal(2020, "Unknown command");
                }
                Send(c, "ok", p.Id);
            }
            catch (Refusal r)
            {
                Send(c, "error", p.Id, r.No, r.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine(p.Cmd + ": " + e);
                Send(c, "error", p.Id, 2000, "The server could not do that");
            }
        }

        // --- login and leaving ---------------------------------------------------

        static void Login(Client c, Packet p)
        {
            if (c.LoggedIn)
                throw new Refusal(2002, "Already logged in");
            string user = p.Arg<string>(1) ?? "";
            int i = st.Accounts.FindIndex(a => a.szUsername == user);
            if (i < 0 || st.Accounts[i].szPassword != (p.Arg<string>(2) ?? ""))
                throw new Refusal(2003, "Incorrect username or password");
            var acc = st.Accounts[i];
            bool admin = (acc.uUserType & UserType.USERTYPE_ADMIN) != 0;
            if (!admin && st.Bans.Any(b => (b.uBanTypes & BanType.BANTYPE_CHANNEL) == 0 && Matches(b, user, c.Ip)))
                throw new Refusal(2004, "You are banned from this server");
            if (!admin && st.Props.nMaxUsers > 0 && Online().Count >= st.Props.nMaxUsers)
                throw new Refusal(2005, "The server is full");
            acc.szLastLoginTime = Now();
            st.Accounts[i] = acc;
            c.Acc = acc;
            c.Id = nextUser++;
            c.Nick = p.Arg<string>(0) ?? "";
            c.ClientName = p.Arg<string>(3) ?? "";
            c.LoggedIn = true;
            Send(c, "props", 0, st.Props);
            Send(c, "account", 0, acc);
            Event(c, ClientEvent.CLIENTEVENT_CMD_MYSELF_LOGGEDIN, c.Id, Info(c, c));
            foreach (var ch in chans.Values.OrderBy(x => x.nChannelID))
                Send(c, "channel", 0, View(ch, c));
            var all = Online();
            foreach (var o in all)
                Send(c, "user", 0, Info(o, c));
            foreach (var kv in ops)
                Send(c, "ops", 0, kv.Key, kv.Value.ToArray());
            foreach (var o in all)
                Event(c, ClientEvent.CLIENTEVENT_CMD_USER_LOGGEDIN, o.Id, Info(o, c));
            foreach (var o in all.Where(x => x.ChannelId > 0))
                Event(c, ClientEvent.CLIENTEVENT_CMD_USER_JOINED, o.ChannelId, Info(o, c));
            foreach (var f in st.Files)
                Event(c, ClientEvent.CLIENTEVENT_CMD_FILE_NEW, f.nChannelID, f);
            Send(c, "ok", p.Id);
            foreach (var o in all.Where(x => x != c))
                Event(o, ClientEvent.CLIENTEVENT_CMD_USER_LOGGEDIN, c.Id, Info(c, o));
            int init = acc.szInitChannel == "" ? 0 : FindPath(acc.szInitChannel);
            if (init > 0)
                MoveTo(c, init);
        }

        /// <summary>Logs a client out, once: its channel and the others learn it is gone.</summary>
        static void Drop(Client c)
        {
            if (!c.LoggedIn)
                return;
            c.LoggedIn = false;
            if (c.ChannelId > 0)
                LeaveChannel(c, true);
            foreach (var o in Online())
            {
                Event(o, ClientEvent.CLIENTEVENT_CMD_USER_LOGGEDOUT, c.Id, Info(c, o));
                o.Subs.Remove(c.Id);
            }
            foreach (var set in ops.Values)
                set.Remove(c.Id);
        }

        // --- channels ------------------------------------------------------------

        static void Join(Client c, Channel want)
        {
            int id = want.nChannelID;
            if (id == 0)
            {
                Need(c, UserRight.USERRIGHT_CREATE_TEMPORARY_CHANNEL);
                want.uChannelType &= ~ChannelType.CHANNEL_PERMANENT;
                id = NewChannel(want);
                SetOp(c.Id, id, true);
                MoveTo(c, id);
                return;
            }
            var ch = Chan(id);
            if (c.ChannelId == id)
                throw new Refusal(2010, "You are already in that channel");
            if (!IsAdmin(c))
            {
                if (ch.szPassword != "" && want.szPassword != ch.szPassword)
                    throw new Refusal(2008, "Incorrect channel password");
                if (ch.nMaxUsers > 0 && Online().Count(o => o.ChannelId == id) >= ch.nMaxUsers)
                    throw new Refusal(2009, "The channel is full");
                string path = PathOf(id);
                if (st.Bans.Any(b => (b.uBanTypes & BanType.BANTYPE_CHANNEL) != 0 && SamePath(b.szChannelPath, path) && Matches(b, c.Acc.szUsername, c.Ip)))
                    throw new Refusal(2004, "You are banned from this channel");
            }
            MoveTo(c, id);
        }

        static void MoveTo(Client c, int id)
        {
            if (c.ChannelId > 0)
                LeaveChannel(c, true, id);
            c.ChannelId = id;
            foreach (var o in Online())
                Event(o, ClientEvent.CLIENTEVENT_CMD_USER_JOINED, id, Info(c, o));
            if (c.Acc.autoOperatorChannels != null && c.Acc.autoOperatorChannels.Contains(id) && !IsOp(c.Id, id))
                SetOp(c.Id, id, true);
        }

        static void LeaveChannel(Client c, bool cleanup, int joining = 0)
        {
            int id = c.ChannelId;
            c.ChannelId = 0;
            foreach (var o in Online())
                Event(o, ClientEvent.CLIENTEVENT_CMD_USER_LEFT, id, Info(c, o));
            // A temporary channel goes with its last user, and so may its temporary parents, but not the one being joined.
            while (cleanup && id != joining && chans.TryGetValue(id, out var ch) && (ch.uChannelType & ChannelType.CHANNEL_PERMANENT) == 0
                && !clients.Any(o => o.LoggedIn && o.ChannelId == id) && !chans.Values.Any(x => x.nParentID == id))
            {
                Gone(id);
                id = ch.nParentID;
            }
        }

        static int NewChannel(Channel ch)
        {
            Chan(ch.nParentID);
            ch = Fixed(ch);
            CheckName(ch);
            ch.nChannelID = nextChannel++;
            chans[ch.nChannelID] = ch;
            foreach (var o in Online())
                Send(o, "channel", 0, View(ch, o));
            return ch.nChannelID;
        }

        static void UpdateChannel(Client c, Channel ch)
        {
            var old = Chan(ch.nChannelID);
            Need(c, UserRight.USERRIGHT_MODIFY_CHANNELS, old.nChannelID);
            ch = Fixed(ch);
            ch.nParentID = old.nParentID;
            // Who was not shown the passwords sends them back empty: those stay as they were.
            if (!SeesPasswords(c, old.nChannelID))
            {
                if (ch.szPassword == "") ch.szPassword = old.szPassword;
                if (ch.szOpPassword == "") ch.szOpPassword = old.szOpPassword;
            }
            ch.bPassword = ch.szPassword != "";
            if (old.nParentID == 0)
            {
                ch.szName = "";
                ch.uChannelType |= ChannelType.CHANNEL_PERMANENT;
            }
            else
                CheckName(ch);
            chans[ch.nChannelID] = ch;
            foreach (var o in Online())
                Send(o, "channel", 0, View(ch, o));
            Changed();
        }

        static void CheckName(Channel ch)
        {
            if (ch.szName == "" || ch.szName.Contains("/"))
                throw new Refusal(2013, "A channel needs a name without slashes");
            if (chans.Values.Any(x => x.nParentID == ch.nParentID && x.nChannelID != ch.nChannelID
                && string.Equals(x.szName, ch.szName, StringComparison.OrdinalIgnoreCase)))
                throw new Refusal(2013, "A channel of that name is already there");
        }

        /// <summary>Removes a channel, its subchannels and their files; people in them leave.</summary>
        static void RemoveTree(int id)
        {
            foreach (var sub in chans.Values.Where(x => x.nParentID == id).Select(x => x.nChannelID).ToList())
                RemoveTree(sub);
            foreach (var o in Online().Where(x => x.ChannelId == id))
                LeaveChannel(o, false);
            Gone(id);
        }

        static void Gone(int id)
        {
            chans.Remove(id);
            ops.Remove(id);
            foreach (var f in st.Files.Where(x => x.nChannelID == id).ToList())
            {
                st.Files.Remove(f);
                File.Delete(DataPath(f.nFileID));
            }
            foreach (var o in Online())
                Send(o, "channelgone", 0, id);
        }

        static void Op(Client c, Client t, int chId, string password, bool on)
        {
            var ch = Chan(chId);
            if (!Has(c, UserRight.USERRIGHT_OPERATOR_ENABLE) && !IsOp(c.Id, chId)
                && !(!string.IsNullOrEmpty(password) && password == ch.szOpPassword))
                throw string.IsNullOrEmpty(password) ? new Refusal(2006, "Not authorized") : new Refusal(2019, "Incorrect operator password");
            SetOp(t.Id, chId, on);
        }

        static void SetOp(int userId, int chId, bool on)
        {
            if (!ops.TryGetValue(chId, out var set))
                ops[chId] = set = new HashSet<int>();
            if (on) set.Add(userId); else set.Remove(userId);
            foreach (var o in Online())
            {
                Send(o, "ops", 0, chId, set.ToArray());
                if (o.Id == userId)
                    Send(o, "channel", 0, View(chans[chId], o));
            }
        }

        // --- people --------------------------------------------------------------

        static void Text(Client c, TextMessage m)
        {
            m.nFromUserID = c.Id;
            m.szFromUsername = c.Acc.szUsername;
            switch (m.nMsgType)
            {
                case TextMsgType.MSGTYPE_USER:
                    Need(c, UserRight.USERRIGHT_TEXTMESSAGE_USER);
                    Event(UserById(m.nToUserID), ClientEvent.CLIENTEVENT_CMD_USER_TEXTMSG, c.Id, m);
                    break;
                case TextMsgType.MSGTYPE_CHANNEL:
                    Need(c, UserRight.USERRIGHT_TEXTMESSAGE_CHANNEL);
                    var ch = Chan(m.nChannelID);
                    if (c.ChannelId != m.nChannelID && !IsAdmin(c))
                        throw new Refusal(2011, "You are not in that channel");
                    if (!MayTransmit(c, ch, StreamType.STREAMTYPE_CHANNELMSG))
                        throw new Refusal(2018, "You may not send text in this channel");
                    foreach (var o in Online().Where(x => x.ChannelId == m.nChannelID))
                        Event(o, ClientEvent.CLIENTEVENT_CMD_USER_TEXTMSG, c.Id, m);
                    break;
                case TextMsgType.MSGTYPE_BROADCAST:
                    Need(c, UserRight.USERRIGHT_TEXTMESSAGE_BROADCAST);
                    foreach (var o in Online())
                        Event(o, ClientEvent.CLIENTEVENT_CMD_USER_TEXTMSG, c.Id, m);
                    break;
                default: throw new Refusal(2020, "Unknown kind of message");
            }
        }

        /// <summary>
        /// The samples are passed on to each listener as received, with no encoding and no use of
        /// the channel's codec; a TeamTalk server forwards the audio packets its clients have
        /// already encoded.
        /// </summary>
        static void Voice(Client c, int streamId, short[] samples)
        {
            if (c.ChannelId == 0 || !Has(c, UserRight.USERRIGHT_TRANSMIT_VOICE)
                || !MayTransmit(c, chans[c.ChannelId], StreamType.STREAMTYPE_VOICE))
                return;
            // Numbered for each listener, so what was never sent to one does not count as lost.
            foreach (var o in Online())
                if (o.ChannelId == c.ChannelId && o.Subs.TryGetValue(c.Id, out var s) && (s & Subscription.SUBSCRIBE_VOICE) != 0)
                {
                    o.Heard.TryGetValue(c.Id, out int seq);
                    o.Heard[c.Id] = ++seq;
                    Send(o, "voice", 0, c.Id, streamId, seq, samples);
                }
        }

        /// <summary>In a classroom channel, only those listed for the kind, or all when the
        /// free-for-all ID is listed for it; an empty list lets nobody but admins.</summary>
        static bool MayTransmit(Client c, Channel ch, StreamType kind)
        {
            var list = ch.transmitUsers;
            if (IsAdmin(c) || (ch.uChannelType & ChannelType.CHANNEL_CLASSROOM) == 0 || list == null)
                return true;
            for (int i = 0; i + 1 < list.Length && list[i] != 0; i += 2)
                if ((list[i] == c.Id || list[i] == TeamTalkBase.TT_TRANSMITUSERS_FREEFORALL) && (list[i + 1] & (int)kind) != 0)
                    return true;
            return false;
        }

        static void Kick(Client c, Client t, int chId)
        {
            Need(c, UserRight.USERRIGHT_KICK_USERS, chId);
            if (chId == 0)
            {
                Event(t, ClientEvent.CLIENTEVENT_CMD_MYSELF_KICKED, 0, Info(c, t));
                Drop(t);
                try { t.Tcp.Client.Shutdown(SocketShutdown.Send); } catch { }
                return;
            }
            Chan(chId);
            if (t.ChannelId != chId)
                throw new Refusal(2012, "That user is not in the channel");
            Event(t, ClientEvent.CLIENTEVENT_CMD_MYSELF_KICKED, chId, Info(c, t));
            LeaveChannel(t, true);
        }

        // --- bans ----------------------------------------------------------------

        static void Ban(Client c, Client t, int chId)
        {
            Need(c, UserRight.USERRIGHT_BAN_USERS, chId);
            AddBan(c, new BannedUser
            {
                szUsername = t.Acc.szUsername, szIPAddress = t.Ip, szNickname = t.Nick, szChannelPath = chId > 0 ? PathOf(Chan(chId).nChannelID) : "",
                uBanTypes = BanType.BANTYPE_IPADDR | (t.Acc.szUsername != "" ? BanType.BANTYPE_USERNAME : 0) | (chId > 0 ? BanType.BANTYPE_CHANNEL : 0),
            });
        }

        static void BanEx(Client c, int userId, BannedUser b)
        {
            b = Fixed(b);
            int chId = BanChannel(b);
            if ((b.uBanTypes & BanType.BANTYPE_CHANNEL) != 0 && chId == 0)
                throw new Refusal(2007, "No such channel");
            Need(c, UserRight.USERRIGHT_BAN_USERS, chId);
            if (b.szUsername == "" && b.szIPAddress == "")
            {
                var t = UserById(userId);
                b.szUsername = t.Acc.szUsername;
                b.szIPAddress = t.Ip;
                b.szNickname = t.Nick;
            }
            AddBan(c, b);
        }

        static void AddBan(Client c, BannedUser b)
        {
            b = Fixed(b);
            if (b.szBanTime == "") b.szBanTime = Now();
            if (b.szOwner == "") b.szOwner = c.Acc.szUsername != "" ? c.Acc.szUsername : c.Nick;
            st.Bans.Add(b);
            Changed();
        }

        static void Unban(Client c, BannedUser b)
        {
            b = Fixed(b);
            Need(c, UserRight.USERRIGHT_BAN_USERS, BanChannel(b));
            if (st.Bans.RemoveAll(x => x.uBanTypes == b.uBanTypes && x.szUsername == b.szUsername
                && x.szIPAddress == b.szIPAddress && SamePath(x.szChannelPath, b.szChannelPath)) == 0)
                throw new Refusal(2017, "No such ban");
            Changed();
        }

        static void ListBans(Client c, int chId)
        {
            Need(c, UserRight.USERRIGHT_BAN_USERS, chId);
            string path = chId > 0 ? PathOf(Chan(chId).nChannelID) : null;
            foreach (var b in st.Bans)
                if (((b.uBanTypes & BanType.BANTYPE_CHANNEL) != 0) == (chId > 0) && (chId == 0 || SamePath(b.szChannelPath, path)))
                    Event(c, ClientEvent.CLIENTEVENT_CMD_BANNEDUSER, chId, b);
        }

        /// <summary>The channel a channel ban is on, 0 for a server ban or a path that is gone.</summary>
        static int BanChannel(BannedUser b)
        {
            return (b.uBanTypes & BanType.BANTYPE_CHANNEL) != 0 ? FindPath(b.szChannelPath) : 0;
        }

        /// <summary>A ban without the username bit is a ban by address.</summary>
        static bool Matches(BannedUser b, string username, string ip)
        {
            return ((b.uBanTypes & BanType.BANTYPE_USERNAME) != 0 && b.szUsername != "" && b.szUsername == username)
                || (((b.uBanTypes & BanType.BANTYPE_IPADDR) != 0 || (b.uBanTypes & BanType.BANTYPE_USERNAME) == 0)
                    && b.szIPAddress != "" && b.szIPAddress == ip);
        }
    }
}
