// Stand-in for the TeamTalk 5 .NET SDK's client (TeamTalkBase, TeamTalk5Pro) and its native
// engine: the members the program calls, in polling mode. It talks to the stand-in server
// (stubs/TeamTalkServer) over the packets of Wire.cs, keeps what the server tells it, and
// plays and captures sound on the stand-in devices of SoundDevices.cs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using StandIn;

namespace BearWare
{
    public class TeamTalkBase : IDisposable
    {
        public const int TT_STRLEN = 512;
        // In a classroom channel's transmit list, this ID stands for everyone in the channel.
        public const int TT_TRANSMITUSERS_FREEFORALL = 0xFFF;
        private const int LocalStream = 4098;

        // There is no native instance; the program reads this field by reflection.
        private IntPtr m_ttInst = IntPtr.Zero;

        private readonly BlockingCollection<TTMessage> events = new BlockingCollection<TTMessage>();
        private readonly object sync = new object();
        private TcpClient client;
        private NetworkStream stream;
        private int nextCmd;
        // What the server has told this client.
        private readonly Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
        private readonly Dictionary<int, User> users = new Dictionary<int, User>();
        private readonly Dictionary<int, List<RemoteFile>> files = new Dictionary<int, List<RemoteFile>>();
        private readonly Dictionary<int, int[]> operators = new Dictionary<int, int[]>();
        private readonly Dictionary<int, FileTransfer> transfers = new Dictionary<int, FileTransfer>();
        private readonly Dictionary<int, FileStream> downloads = new Dictionary<int, FileStream>();
        private readonly Dictionary<int, UserStatistics> userStats = new Dictionary<int, UserStatistics>();
        private readonly Dictionary<int, int> lastSeq = new Dictionary<int, int>();
        private UserAccount myAccount;
        private ServerProperties props;
        private int myUserId;
        private ClientStatistics stats;
        private Timer pinger;
        // Sound.
        private Device inputDevice, outputDevice;
        private Playback playback;
        private Capture capture;
        private int inputGain = 1000, outputVolume = 1000, txStream;
        private readonly Dictionary<int, int> userVolume = new Dictionary<int, int>();
        private readonly HashSet<int> mutedUsers = new HashSet<int>();
        private readonly HashSet<int> blockEvents = new HashSet<int>();
        private readonly Dictionary<int, Queue<short[]>> blocks = new Dictionary<int, Queue<short[]>>();
        // Received voice waiting to be played, per user; a user is played once two blocks are
        // queued, so people talking at once are mixed and a late packet leaves no gap.
        private readonly Dictionary<int, List<short>> playing = new Dictionary<int, List<short>>();
        private readonly HashSet<int> primed = new HashSet<int>();
        private int playGeneration;
        private AudioPreprocessor preprocess;
        private double agcGain = 1;

        /// <summary>
        /// The poll argument is ignored and no native client is created, while the SDK's
        /// constructor creates a client instance whose events are either polled or dispatched to
        /// its event handlers.
        /// </summary>
        public TeamTalkBase(bool poll) { }

        /// <summary>
        /// Returns a fixed text, where the SDK reports the version of its native library.
        /// </summary>
        public static string GetVersion() { return "5 (stand-in)"; }

        public bool GetMessage(ref TTMessage msg, int waitMs)
        {
            return events.TryTake(out msg, waitMs);
        }

        /// <summary>Event mode's dispatch; the program polls and registers no handlers.</summary>
        public bool ProcessMsg(TTMessage msg) { return msg.nClientEvent != ClientEvent.CLIENTEVENT_NONE; }

        private void Post(ClientEvent e, int source, object data = null)
        {
            TTType type = data is User ? TTType.__USER : data is TextMessage ? TTType.__TEXTMESSAGE
                : data is RemoteFile ? TTType.__REMOTEFILE : data is UserAccount ? TTType.__USERACCOUNT
                : data is BannedUser ? TTType.__BANNEDUSER : data is ClientErrorMsg ? TTType.__CLIENTERRORMSG
                : data is FileTransfer ? TTType.__FILETRANSFER : TTType.__NONE;
            events.Add(new TTMessage { nClientEvent = e, nSource = source, ttType = type, data = data });
        }

        // --- connection ---------------------------------------------------------

        public bool Connect(string host, int tcpPort, int udpPort, int localTcpPort, int localUdpPort, bool encrypted)
        {
            Disconnect();
            var c = new TcpClient();
            lock (sync)
                client = c;
            new Thread(() =>
            {
                try
                {
                    c.Connect(host, tcpPort);
                    lock (sync)
                    {
                        if (client != c) { c.Close(); return; }
                        stream = c.GetStream();
                        stats = new ClientStatistics();
                    }
                    Post(ClientEvent.CLIENTEVENT_CON_SUCCESS, 0);
                    pinger = new Timer(_ => Send("ping", 0, DateTime.UtcNow.Ticks), null, 0, 1000);
                    Receive(c, stream);
                }
                catch
                {
                    bool mine;
                    lock (sync) mine = client == c && stream == null;
                    if (mine)
                        Post(ClientEvent.CLIENTEVENT_CON_FAILED, 0);
                }
            }) { IsBackground = true, Name = "Stand-in connection" }.Start();
            return true;
        }

        public bool Disconnect()
        {
            TcpClient c;
            lock (sync)
            {
                c = client;
                client = null;
                stream = null;
                pinger?.Dispose();
                pinger = null;
                channels.Clear(); users.Clear(); files.Clear(); operators.Clear();
                myUserId = 0;
                myAccount = new UserAccount();
            }
            c?.Close();
            return c != null;
        }

        private void Receive(TcpClient c, NetworkStream s)
        {
            try
            {
                Packet p;
                while ((p = Wire.Read(s, out int size)) != null)
                {
                    lock (sync)
                        stats.nUdpBytesRecv += size;
                    Apply(p);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            bool lost;
            lock (sync)
            {
                lost = client == c;
                if (lost) { client = null; stream = null; pinger?.Dispose(); pinger = null; myUserId = 0; }
            }
            if (lost)
                Post(ClientEvent.CLIENTEVENT_CON_LOST, 0);
        }

        private int Send(string cmd, int id, params object[] args)
        {
            NetworkStream s;
            lock (sync)
                s = stream;
            if (s == null)
                return -1;
            try
            {
                int n = Wire.Send(s, new Packet(cmd, id, args));
                lock (sync)
                    stats.nUdpBytesSent += n;
                return id;
            }
            catch { return -1; }
        }

        private int Command(string cmd, params object[] args)
        {
            return Send(cmd, Interlocked.Increment(ref nextCmd), args);
        }

        static short Clip(double v)
        {
            return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, v));
        }

        /// <summary>Keeps what a packet tells, then hands events on.</summary>
        private void Apply(Packet p)
        {
            lock (sync)
            {
                switch (p.Cmd)
                {
                    case "ok": Post(ClientEvent.CLIENTEVENT_CMD_SUCCESS, p.Id); return;
                    case "error":
                        Post(ClientEvent.CLIENTEVENT_CMD_ERROR, p.Id, new ClientErrorMsg { nErrorNo = p.Arg<int>(0), szErrorMsg = p.Arg<string>(1) });
                        // A transfer the server refused ends there.
                        if (transfers.ContainsKey(p.Id))
                            End(p.Id, FileTransferStatus.FILETRANSFER_ERROR);
                        return;
                    case "channel": var ch = p.Arg<Channel>(0); channels[ch.nChannelID] = ch; return;
                    case "channelgone": channels.Remove(p.Arg<int>(0)); files.Remove(p.Arg<int>(0)); return;
                    case "user": var u = p.Arg<User>(0); users[u.nUserID] = u; return;
                    case "account": myAccount = p.Arg<UserAccount>(0); return;
                    case "props": props = p.Arg<ServerProperties>(0); return;
                    case "ops": operators[p.Arg<int>(0)] = p.Arg<int[]>(1); return;
                    case "pong": stats.nTcpPingTimeMs = stats.nUdpPingTimeMs = (int)((DateTime.UtcNow.Ticks - p.Arg<long>(0)) / 10000); return;
                    case "chunk": Chunk(p.Id, p.Arg<byte[]>(0), p.Arg<bool>(1)); return;
                    case "voice": Voice(p.Arg<int>(0), p.Arg<int>(2), p.Arg<short[]>(3)); return;
                    case "event": break;
                    default: return;
                }
                var e = p.Arg<ClientEvent>(0);
                int source = p.Arg<int>(1);
                object data = p.Args[2];
                switch (e)
                {
                    case ClientEvent.CLIENTEVENT_CMD_MYSELF_LOGGEDIN:
                    case ClientEvent.CLIENTEVENT_CMD_USER_LOGGEDIN:
                    case ClientEvent.CLIENTEVENT_CMD_USER_JOINED:
                    case ClientEvent.CLIENTEVENT_CMD_USER_LEFT:
                        var u = (User)data;
                        users[u.nUserID] = u;
                        if (e == ClientEvent.CLIENTEVENT_CMD_MYSELF_LOGGEDIN)
                            myUserId = u.nUserID;
                        break;
                    case ClientEvent.CLIENTEVENT_CMD_USER_LOGGEDOUT:
                        users.Remove(((User)data).nUserID);
                        break;
                    case ClientEvent.CLIENTEVENT_CMD_FILE_NEW:
                    case ClientEvent.CLIENTEVENT_CMD_FILE_REMOVE:
                        var f = (RemoteFile)data;
                        if (!files.TryGetValue(f.nChannelID, out var list))
                            files[f.nChannelID] = list = new List<RemoteFile>();
                        list.RemoveAll(x => x.nFileID == f.nFileID);
                        if (e == ClientEvent.CLIENTEVENT_CMD_FILE_NEW)
                            list.Add(f);
                        break;
                }
                Post(e, source, data);
            }
        }

        public void Dispose()
        {
            Disconnect();
            CloseSoundDuplexDevices();
        }

        // --- commands -----------------------------------------------------------

        public int DoLoginEx(string nickname, string username, string password, string clientName)
        {
            return Command("login", nickname, username, password, clientName);
        }

        public int DoJoinChannelByID(int channelId, string password)
        {
            return Command("join", new Channel { nChannelID = channelId, szPassword = password ?? "" });
        }

        public int DoJoinChannel(Channel channel) { return Command("join", channel); }
        public int DoChangeNickname(string nickname) { return Command("nick", nickname); }
        public int DoTextMessage(TextMessage msg) { return Command("text", msg); }
        public int DoSubscribe(int userId, Subscription subs) { return Command("subscribe", userId, subs, true); }
        public int DoUnsubscribe(int userId, Subscription subs) { return Command("subscribe", userId, subs, false); }
        public int DoChannelOp(int userId, int channelId, bool op) { return Command("op", userId, channelId, null, op); }
        public int DoChannelOpEx(int userId, int channelId, string opPassword, bool op) { return Command("op", userId, channelId, opPassword, op); }
        public int DoKickUser(int userId, int channelId) { return Command("kick", userId, channelId); }
        public int DoBanUser(int userId, int channelId) { return Command("ban", userId, channelId); }
        public int DoBanUserEx(int userId, BannedUser ban) { return Command("banex", userId, ban); }
        public int DoUnBanUserEx(BannedUser ban) { return Command("unban", ban); }
        /// <summary>
        /// Index and count are not sent, so the server is asked for every ban at once, while the
        /// SDK passes them to page through the list.
        /// </summary>
        public int DoListBans(int channelId, int index, int count) { return Command("listbans", channelId); }
        public int DoMoveUser(int userId, int channelId) { return Command("move", userId, channelId); }
        public int DoMakeChannel(Channel channel) { return Command("makechannel", channel); }
        public int DoUpdateChannel(Channel channel) { return Command("updatechannel", channel); }
        public int DoRemoveChannel(int channelId) { return Command("removechannel", channelId); }
        public int DoDeleteFile(int channelId, int fileId) { return Command("deletefile", channelId, fileId); }
        /// <summary>
        /// As with bans, index and count are ignored and all accounts are asked for, unlike the
        /// SDK, which pages by them.
        /// </summary>
        public int DoListUserAccounts(int index, int count) { return Command("listaccounts"); }
        public int DoNewUserAccount(UserAccount account) { return Command("newaccount", account); }
        public int DoDeleteUserAccount(string username) { return Command("deleteaccount", username); }
        public int DoUpdateServer(ServerProperties properties) { return Command("updateserver", properties); }
        public int DoSaveConfig() { return Command("saveconfig"); }

        // --- files --------------------------------------------------------------

        public int DoSendFile(int channelId, string localPath)
        {
            long size;
            try { size = new FileInfo(localPath).Length; }
            catch { return -1; }
            string name = Path.GetFileName(localPath);
            int id;
            // Kept before the server's answer can come, so a refusal finds the transfer.
            lock (sync)
            {
                id = Command("upload", channelId, name, size);
                if (id < 0)
                    return id;
                transfers[id] = new FileTransfer
                {
                    nTransferID = id, nChannelID = channelId, szLocalFilePath = localPath,
                    szRemoteFileName = name, nFileSize = size, nStatus = FileTransferStatus.FILETRANSFER_ACTIVE
                };
            }
            // The chunks follow the command once the server has taken it.
            new Thread(() =>
            {
                Thread.Sleep(200);
                try
                {
                    using (var fs = File.OpenRead(localPath))
                    {
                        var buf = new byte[16384];
                        for (int n; ;)
                        {
                            n = fs.Read(buf, 0, buf.Length);
                            bool last = fs.Position >= fs.Length;
                            if (!Progress(id, n, false))
                            {
                                Send("abort", id);
                                return;
                            }
                            if (Send("upchunk", id, buf.Take(n).ToArray(), last) < 0)
                                throw new IOException();
                            if (last)
                            {
                                // Finished once the server lists the file in the channel.
                                for (int i = 0; i < 1000 && !Listed(channelId, name); i++)
                                    Thread.Sleep(10);
                                End(id, Listed(channelId, name) ? FileTransferStatus.FILETRANSFER_FINISHED : FileTransferStatus.FILETRANSFER_ERROR);
                                return;
                            }
                            Thread.Sleep(20);
                        }
                    }
                }
                catch { End(id, FileTransferStatus.FILETRANSFER_ERROR); }
            }) { IsBackground = true }.Start();
            return id;
        }

        private bool Listed(int channelId, string name)
        {
            lock (sync)
                return files.TryGetValue(channelId, out var list) && list.Any(f => f.szFileName == name);
        }

        public int DoRecvFile(int channelId, int fileId, string localPath)
        {
            RemoteFile f;
            lock (sync)
                f = files.TryGetValue(channelId, out var list) ? list.FirstOrDefault(x => x.nFileID == fileId) : default(RemoteFile);
            if (f.szFileName == null)
                return -1;
            FileStream fs;
            try { fs = File.Create(localPath); }
            catch { return -1; }
            lock (sync)
            {
                int id = Command("download", channelId, fileId);
                if (id < 0) { fs.Dispose(); return id; }
                downloads[id] = fs;
                transfers[id] = new FileTransfer
                {
                    nTransferID = id, nChannelID = channelId, szLocalFilePath = localPath, szRemoteFileName = f.szFileName,
                    nFileSize = f.nFileSize, bInbound = true, nStatus = FileTransferStatus.FILETRANSFER_ACTIVE
                };
                return id;
            }
        }

        private void Chunk(int id, byte[] data, bool last)
        {
            if (!downloads.TryGetValue(id, out var fs))
                return;
            fs.Write(data, 0, data.Length);
            if (last)
                fs.Flush();
            Progress(id, data.Length, last);
        }

        /// <summary>Counts a chunk; false when the transfer was cancelled.</summary>
        private bool Progress(int id, int bytes, bool last)
        {
            FileTransfer t;
            lock (sync)
            {
                if (!transfers.TryGetValue(id, out t))
                    return false;
                t.nTransferred += bytes;
                transfers[id] = t;
                // Posted under the lock, so no progress comes after the transfer's end.
                if (!last)
                    Post(ClientEvent.CLIENTEVENT_FILETRANSFER, id, t);
            }
            if (last)
                End(id, FileTransferStatus.FILETRANSFER_FINISHED);
            return true;
        }

        private void End(int id, FileTransferStatus status)
        {
            FileTransfer t;
            lock (sync)
            {
                if (!transfers.TryGetValue(id, out t))
                    return;
                transfers.Remove(id);
                if (downloads.TryGetValue(id, out var fs)) { fs.Dispose(); downloads.Remove(id); }
                t.nStatus = status;
                Post(ClientEvent.CLIENTEVENT_FILETRANSFER, id, t);
            }
        }

        public bool CancelFileTranfer(int transferId)
        {
            lock (sync)
                if (!transfers.ContainsKey(transferId))
                    return false;
            End(transferId, FileTransferStatus.FILETRANSFER_CLOSED);
            return true;
        }

        public bool GetFileTransferInfo(int transferId, ref FileTransfer transfer)
        {
            lock (sync)
                return transfers.TryGetValue(transferId, out transfer);
        }

        // --- what the server told ----------------------------------------------

        public int GetMyUserID() { lock (sync) return myUserId; }

        public int GetMyChannelID()
        {
            lock (sync)
                return users.TryGetValue(myUserId, out var me) ? me.nChannelID : 0;
        }

        public UserType GetMyUserType() { lock (sync) return myUserId > 0 ? myAccount.uUserType : UserType.USERTYPE_NONE; }

        public bool GetMyUserAccount(ref UserAccount account)
        {
            lock (sync)
            {
                account = myAccount;
                return myUserId > 0;
            }
        }

        public int GetRootChannelID()
        {
            lock (sync)
                return channels.Values.Where(c => c.nParentID == 0).Select(c => c.nChannelID).FirstOrDefault();
        }

        public bool GetChannel(int channelId, ref Channel channel)
        {
            lock (sync)
                return channels.TryGetValue(channelId, out channel);
        }

        public bool GetChannelPath(int channelId, ref string path)
        {
            lock (sync)
            {
                if (!channels.ContainsKey(channelId))
                    return false;
                string p = "/";
                for (Channel c; channels.TryGetValue(channelId, out c) && c.nParentID != 0; channelId = c.nParentID)
                    p = "/" + c.szName + p;
                path = p;
                return true;
            }
        }

        public int GetChannelIDFromPath(string path)
        {
            string trimmed = (path ?? "").Trim('/');
            string want = trimmed == "" ? "/" : "/" + trimmed + "/";
            lock (sync)
                foreach (int id in channels.Keys.ToList())
                {
                    string p = null;
                    if (GetChannelPath(id, ref p) && string.Equals(p, want, StringComparison.OrdinalIgnoreCase))
                        return id;
                }
            return 0;
        }

        public bool GetServerChannels(out Channel[] list)
        {
            lock (sync)
                list = channels.Values.ToArray();
            return true;
        }

        public bool GetUser(int userId, ref User user)
        {
            lock (sync)
                return users.TryGetValue(userId, out user);
        }

        public bool GetServerUsers(out User[] list)
        {
            lock (sync)
                list = users.Values.ToArray();
            return myUserId > 0;
        }

        public bool GetChannelUsers(int channelId, out User[] list)
        {
            lock (sync)
                list = users.Values.Where(u => u.nChannelID == channelId).ToArray();
            return channels.ContainsKey(channelId);
        }

        public bool GetChannelFiles(int channelId, out RemoteFile[] list)
        {
            lock (sync)
                list = files.TryGetValue(channelId, out var l) ? l.ToArray() : new RemoteFile[0];
            return channels.ContainsKey(channelId);
        }

        public bool IsChannelOperator(int userId, int channelId)
        {
            lock (sync)
                return operators.TryGetValue(channelId, out var ops) && ops.Contains(userId);
        }

        public bool GetServerProperties(ref ServerProperties properties)
        {
            lock (sync)
                properties = props;
            return myUserId > 0;
        }

        public bool GetClientStatistics(ref ClientStatistics statistics)
        {
            lock (sync)
                statistics = stats;
            return stream != null;
        }

        public bool GetUserStatistics(int userId, ref UserStatistics statistics)
        {
            lock (sync)
                return userStats.TryGetValue(userId, out statistics);
        }

        // --- sound --------------------------------------------------------------

        public static bool RestartSoundSystem() { return Devices.List().Count > 0; }

        public static bool GetSoundDevices(out SoundDevice[] devices)
        {
            // Each device reports two channels in one direction only and no sample rates, where
            // the SDK reports what the hardware supports.
            devices = Devices.List().Select(d => new SoundDevice
            {
                nDeviceID = d.Id, szDeviceID = d.Key, szDeviceName = d.Name,
                nMaxInputChannels = d.IsInput ? 2 : 0, nMaxOutputChannels = d.IsInput ? 0 : 2
            }).ToArray();
            return true;
        }

        public static bool GetDefaultSoundDevices(ref int inputDeviceId, ref int outputDeviceId)
        {
            inputDeviceId = Devices.DefaultInput;
            outputDeviceId = Devices.DefaultOutput;
            return true;
        }

        public bool InitSoundInputDevice(int deviceId)
        {
            Device d = Devices.Find(deviceId);
            lock (sync)
                inputDevice = d != null && d.IsInput ? d : null;
            return inputDevice != null;
        }

        public bool InitSoundOutputDevice(int deviceId)
        {
            Device d = Devices.Find(deviceId);
            lock (sync)
            {
                playback?.Dispose();
                playback = null;
                outputDevice = d != null && !d.IsInput ? d : null;
                if (outputDevice == null)
                    return false;
                int generation = ++playGeneration;
                new Thread(() => Player(generation)) { IsBackground = true, Name = "Stand-in playback" }.Start();
                return true;
            }
        }

        /// <summary>
        /// Every 10 ms, mixes a block from each user with voice queued, at the user's volume and
        /// the output volume, and plays it; a muted user's block is left out.
        /// </summary>
        private void Player(int generation)
        {
            const int Block = 960;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (long tick = 1; ; tick++)
            {
                lock (sync)
                {
                    if (generation != playGeneration || outputDevice == null)
                        return;
                    foreach (var p in playing)
                        if (p.Value.Count >= 2 * Block)
                            primed.Add(p.Key);
                    if (primed.Any(u => playing[u].Count >= Block))
                    {
                        var sum = new int[Block];
                        foreach (int u in primed.ToList())
                        {
                            List<short> q = playing[u];
                            if (q.Count < Block)
                            {
                                primed.Remove(u);
                                continue;
                            }
                            long gain = mutedUsers.Contains(u) ? 0 : (long)(userVolume.TryGetValue(u, out int v) ? v : 1000) * outputVolume;
                            for (int i = 0; i < Block; i++)
                                sum[i] += (int)(q[i] * gain / 1000000);
                            q.RemoveRange(0, Block);
                        }
                        if (playback == null)
                            playback = new Playback(outputDevice, 48000, 2);
                        playback.Write(sum.Select(v => Clip(v)).ToArray(), Block);
                    }
                }
                int wait = (int)(tick * 10 - clock.ElapsedMilliseconds);
                if (wait > 0)
                    Thread.Sleep(wait);
            }
        }

        public bool InitSoundDuplexDevices(int inputDeviceId, int outputDeviceId)
        {
            return InitSoundInputDevice(inputDeviceId) & InitSoundOutputDevice(outputDeviceId);
        }

        public bool CloseSoundInputDevice()
        {
            EnableVoiceTransmission(false);
            lock (sync)
                inputDevice = null;
            return true;
        }

        public bool CloseSoundOutputDevice()
        {
            lock (sync)
            {
                playback?.Dispose();
                playback = null;
                outputDevice = null;
                playing.Clear();
                primed.Clear();
            }
            return true;
        }

        public bool CloseSoundDuplexDevices()
        {
            return CloseSoundInputDevice() & CloseSoundOutputDevice();
        }

        public bool SetSoundInputPreprocess(AudioPreprocessor preprocessor) { preprocess = preprocessor; return true; }
        public bool SetSoundInputGainLevel(int level) { inputGain = level; return true; }
        public bool SetSoundOutputVolume(int volume) { outputVolume = volume; return true; }

        /// <summary>
        /// The stream type is ignored, so one volume covers all of a user's sound, while the SDK
        /// keeps separate volumes for voice and media file streams.
        /// </summary>
        public bool SetUserVolume(int userId, StreamType stream, int volume)
        {
            lock (sync)
                userVolume[userId] = volume;
            return true;
        }

        /// <summary>
        /// As with volume, the stream type is ignored here, so muting a user silences all their
        /// sound, while the SDK mutes the given stream only.
        /// </summary>
        public bool SetUserMute(int userId, StreamType stream, bool mute)
        {
            lock (sync)
                if (mute) mutedUsers.Add(userId); else mutedUsers.Remove(userId);
            return true;
        }

        /// <summary>Captures the input device and sends it as voice, 10 ms at a time.</summary>
        public bool EnableVoiceTransmission(bool enable)
        {
            lock (sync)
            {
                capture?.Dispose();
                capture = null;
                if (!enable)
                    return true;
                if (inputDevice == null)
                    return false;
                int stream = ++txStream;
                capture = new Capture(inputDevice, 48000, 2, 480, block =>
                {
                    int gain = inputGain;
                    for (int i = 0; i < block.Length; i++)
                        block[i] = Clip(block[i] * gain / 1000);
                    SendVoice(stream, block);
                });
                return true;
            }
        }

        public bool InsertAudioBlock(AudioBlock block)
        {
            var samples = new short[block.nSamples * block.nChannels];
            if (samples.Length > 0)
                Marshal.Copy(block.lpRawAudio, samples, 0, samples.Length);
            if (block.nChannels == 1)
                samples = samples.SelectMany(s => new[] { s, s }).ToArray();
            SendVoice(block.nStreamID, samples);
            return stream != null;
        }

        private void SendVoice(int streamId, short[] samples)
        {
            Preprocess(samples);
            int sent = Send("voice", 0, streamId, samples);
            lock (sync)
            {
                if (sent >= 0)
                    stats.nVoiceBytesSent += samples.Length * 2;
                if (samples.Length > 0 && blockEvents.Contains(LocalStream))
                    Queue(LocalStream, samples);
            }
        }

        /// <summary>
        /// The preprocessor's automatic gain on stereo voice about to be sent: the level is moved
        /// toward 8000 RMS, rising at most nMaxIncDBSec a second. The stand-in devices give clean
        /// tones, so denoising and echo cancellation have nothing to take out.
        /// </summary>
        private void Preprocess(short[] samples)
        {
            AudioPreprocessor p = preprocess;
            if (p.nPreprocessor != AudioPreprocessorType.SPEEXDSP_AUDIOPREPROCESSOR || !p.speexdsp.bEnableAGC)
            {
                agcGain = 1;
                return;
            }
            double rms = samples.Length == 0 ? 0 : Math.Sqrt(samples.Average(v => (double)v * v));
            if (rms < 1)
                return;
            double rise = Math.Pow(10, p.speexdsp.nMaxIncDBSec * (samples.Length / 2 / 48000.0) / 20);
            agcGain = Math.Min(8000 / rms, agcGain * rise);
            for (int i = 0; i < samples.Length; i++)
                samples[i] = Clip(samples[i] * agcGain);
        }

        /// <summary>Voice from the server: to the audio block event, or played.</summary>
        private void Voice(int userId, int seq, short[] samples)
        {
            stats.nVoiceBytesRecv += samples.Length * 2;
            userStats.TryGetValue(userId, out var us);
            us.nVoicePacketsRecv++;
            if (lastSeq.TryGetValue(userId, out int last) && seq > last + 1)
                us.nVoicePacketsLost += seq - last - 1;
            lastSeq[userId] = seq;
            userStats[userId] = us;
            if (samples.Length == 0)
                return;
            if (blockEvents.Contains(userId))
            {
                Queue(userId, samples);
                return;
            }
            if (outputDevice == null)
                return;
            if (!playing.TryGetValue(userId, out var queued))
                playing[userId] = queued = new List<short>();
            queued.AddRange(samples);
            // At most a fifth of a second is held, so a stall cannot build up delay.
            if (queued.Count > 19200)
                queued.RemoveRange(0, queued.Count - 19200);
        }

        private void Queue(int userId, short[] samples)
        {
            if (!blocks.TryGetValue(userId, out var q))
                blocks[userId] = q = new Queue<short[]>();
            q.Enqueue(samples);
            Post(ClientEvent.CLIENTEVENT_USER_AUDIOBLOCK, userId);
        }

        public bool EnableAudioBlockEvent(int userId, StreamType stream, AudioFormat format, bool enable)
        {
            // The requested format is dropped, so blocks always come as 48000 Hz stereo, while the
            // SDK converts them to the format asked for.
            return EnableAudioBlockEvent(userId, stream, enable);
        }

        public bool EnableAudioBlockEvent(int userId, StreamType stream, bool enable)
        {
            lock (sync)
            {
                if (enable)
                    blockEvents.Add(userId);
                else
                {
                    blockEvents.Remove(userId);
                    blocks.Remove(userId);
                }
            }
            return true;
        }

        public AudioBlock AcquireUserAudioBlock(StreamType stream, int userId)
        {
            short[] s;
            lock (sync)
                if (!blocks.TryGetValue(userId, out var q) || q.Count == 0)
                    return new AudioBlock();
                else
                    s = q.Dequeue();
            IntPtr p = Marshal.AllocHGlobal(s.Length * 2);
            Marshal.Copy(s, 0, p, s.Length);
            // The stream ID is fixed at 1 and the stream type argument is ignored, where the SDK
            // gives the ID of the stream the block came from.
            return new AudioBlock { nStreamID = 1, nSampleRate = 48000, nChannels = 2, nSamples = s.Length / 2, lpRawAudio = p };
        }

        public bool ReleaseUserAudioBlock(AudioBlock block)
        {
            if (block.lpRawAudio != IntPtr.Zero)
                Marshal.FreeHGlobal(block.lpRawAudio);
            return true;
        }
    }

    public class TeamTalk5Pro : TeamTalkBase
    {
        public TeamTalk5Pro(bool poll) : base(poll) { }
    }
}
