// Stand-in for a TeamTalk 5 server (see Server.cs): its files, rights, records as each
// client sees them, and the saved state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using BearWare;

namespace StandIn
{
    static partial class Server
    {
        // --- files ---------------------------------------------------------------

        static void StartUpload(Client c, Packet p)
        {
            var ch = Chan(p.Arg<int>(0));
            Need(c, UserRight.USERRIGHT_UPLOAD_FILES);
            string name = Path.GetFileName(p.Arg<string>(1) ?? "");
            if (name == "")
                throw new Refusal(2022, "The file needs a name");
            var here = st.Files.Where(f => f.nChannelID == ch.nChannelID).ToList();
            if (here.Any(f => f.szFileName == name))
                throw new Refusal(2022, "A file of that name is already in the channel");
            if (ch.nDiskQuota > 0 && here.Sum(f => f.nFileSize) + p.Arg<long>(2) > ch.nDiskQuota)
                throw new Refusal(2014, "The channel's disk quota has no room for the file");
            c.Uploads[p.Id] = new Upload { ChannelId = ch.nChannelID, Name = name };
        }

        static void UpChunk(Client c, Packet p)
        {
            if (!c.Uploads.TryGetValue(p.Id, out var u))
                return;
            var data = p.Arg<byte[]>(0);
            u.Data.Write(data, 0, data.Length);
            if (!p.Arg<bool>(1))
                return;
            c.Uploads.Remove(p.Id);
            if (!chans.ContainsKey(u.ChannelId))
                return;
            var f = new RemoteFile
            {
                nChannelID = u.ChannelId, nFileID = nextFile++, szFileName = u.Name,
                szUsername = c.Acc.szUsername, nFileSize = u.Data.Length,
            };
            File.WriteAllBytes(DataPath(f.nFileID), u.Data.ToArray());
            st.Files.Add(f);
            foreach (var o in Online())
                Event(o, ClientEvent.CLIENTEVENT_CMD_FILE_NEW, f.nChannelID, f);
            Changed();
        }

        static void Download(Client c, Packet p)
        {
            Need(c, UserRight.USERRIGHT_DOWNLOAD_FILES);
            var f = FileById(p.Arg<int>(0), p.Arg<int>(1));
            byte[] data = File.ReadAllBytes(DataPath(f.nFileID));
            Send(c, "ok", p.Id);
            // 16 KiB at a time with short pauses, so the client's progress can be seen.
            new Thread(() =>
            {
                for (int pos = 0; c.LoggedIn; pos += 16384)
                {
                    int n = Math.Min(16384, data.Length - pos);
                    bool last = pos + n >= data.Length;
                    Send(c, "chunk", p.Id, data.Skip(pos).Take(n).ToArray(), last);
                    if (last)
                        return;
                    Thread.Sleep(20);
                }
            }) { IsBackground = true }.Start();
        }

        static void DeleteFile(Client c, int chId, int fileId)
        {
            var f = FileById(chId, fileId);
            if (!IsAdmin(c) && !IsOp(c.Id, chId) && !(f.szUsername != "" && f.szUsername == c.Acc.szUsername))
                throw new Refusal(2006, "Not authorized");
            st.Files.RemoveAll(x => x.nFileID == fileId);
            File.Delete(DataPath(fileId));
            foreach (var o in Online())
                Event(o, ClientEvent.CLIENTEVENT_CMD_FILE_REMOVE, chId, f);
            Changed();
        }

        static RemoteFile FileById(int chId, int fileId)
        {
            var f = st.Files.FirstOrDefault(x => x.nChannelID == chId && x.nFileID == fileId);
            if (f.szFileName == null)
                throw new Refusal(2015, "No such file");
            return f;
        }

        static string DataPath(int fileId) { return Path.Combine(folder, "files", fileId.ToString()); }

        // --- rights and lookups --------------------------------------------------

        static bool IsAdmin(Client c) { return (c.Acc.uUserType & UserType.USERTYPE_ADMIN) != 0; }

        static bool Has(Client c, UserRight right) { return IsAdmin(c) || (c.Acc.uUserRights & right) != 0; }

        static bool IsOp(int userId, int chId) { return ops.TryGetValue(chId, out var set) && set.Contains(userId); }

        static bool SeesPasswords(Client c, int chId) { return IsAdmin(c) || IsOp(c.Id, chId); }

        /// <summary>Refuses with 2006 unless the right is held or, given a channel, its operator asks.</summary>
        static void Need(Client c, UserRight right, int opChannel = 0)
        {
            if (!Has(c, right) && !(opChannel > 0 && IsOp(c.Id, opChannel)))
                throw new Refusal(2006, "Not authorized");
        }

        static void NeedAdmin(Client c)
        {
            if (!IsAdmin(c))
                throw new Refusal(2006, "Not authorized");
        }

        static List<Client> Online() { return clients.Where(c => c.LoggedIn).ToList(); }

        static Client UserById(int id)
        {
            var c = clients.FirstOrDefault(x => x.LoggedIn && x.Id == id);
            if (c == null)
                throw new Refusal(2012, "No such user");
            return c;
        }

        static Channel Chan(int id)
        {
            if (!chans.TryGetValue(id, out var ch))
                throw new Refusal(2007, "No such channel");
            return ch;
        }

        static string PathOf(int id)
        {
            var ch = chans[id];
            return ch.nParentID == 0 ? "/" : PathOf(ch.nParentID) + ch.szName + "/";
        }

        static bool SamePath(string a, string b) { return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase); }

        static string Norm(string path)
        {
            string p = (path ?? "").Trim('/');
            return p == "" ? "/" : "/" + p + "/";
        }

        static int FindPath(string path)
        {
            return chans.Keys.FirstOrDefault(id => SamePath(PathOf(id), path));
        }

        // --- records as a client sees them ---------------------------------------

        static User Info(Client c, Client viewer)
        {
            viewer.Subs.TryGetValue(c.Id, out var subs);
            // In this stub a user's status message is always empty, whereas a TeamTalk server
            // passes on the status message each user has set.
            return new User
            {
                nUserID = c.Id, nChannelID = c.ChannelId, szUsername = c.Acc.szUsername, szNickname = c.Nick,
                szIPAddress = c.Ip, szClientName = c.ClientName, szStatusMsg = "", uUserType = c.Acc.uUserType,
                uLocalSubscriptions = subs,
            };
        }

        /// <summary>Passwords only for admins and the channel's operators; bPassword for all.</summary>
        static Channel View(Channel ch, Client viewer)
        {
            ch.bPassword = ch.szPassword != "";
            if (!SeesPasswords(viewer, ch.nChannelID))
                ch.szPassword = ch.szOpPassword = "";
            return ch;
        }

        static void Send(Client c, string cmd, int id, params object[] args)
        {
            try { Wire.Send(c.Net, new Packet(cmd, id, args)); }
            catch { }
        }

        static void Event(Client c, ClientEvent e, int source, object data)
        {
            Send(c, "event", 0, e, source, data);
        }

        // --- records made whole ----------------------------------------------------

        static Channel Fixed(Channel ch)
        {
            ch.szName = ch.szName ?? "";
            ch.szTopic = ch.szTopic ?? "";
            ch.szPassword = ch.szPassword ?? "";
            ch.szOpPassword = ch.szOpPassword ?? "";
            ch.bPassword = ch.szPassword != "";
            if (ch.transmitUsers == null || ch.transmitUsers.Length != 256)
                ch.transmitUsers = new int[256];
            if (ch.transmitUsersQueue == null || ch.transmitUsersQueue.Length != 16)
                ch.transmitUsersQueue = new int[16];
            return ch;
        }

        static UserAccount Fixed(UserAccount a)
        {
            a.szUsername = a.szUsername ?? "";
            a.szPassword = a.szPassword ?? "";
            a.szNote = a.szNote ?? "";
            a.szInitChannel = a.szInitChannel ?? "";
            a.szLastModified = a.szLastModified ?? "";
            a.szLastLoginTime = a.szLastLoginTime ?? "";
            if (a.autoOperatorChannels == null || a.autoOperatorChannels.Length != 16)
                a.autoOperatorChannels = new int[16];
            return a;
        }

        static BannedUser Fixed(BannedUser b)
        {
            b.szIPAddress = b.szIPAddress ?? "";
            b.szChannelPath = b.szChannelPath ?? "";
            b.szBanTime = b.szBanTime ?? "";
            b.szNickname = b.szNickname ?? "";
            b.szUsername = b.szUsername ?? "";
            b.szOwner = b.szOwner ?? "";
            return b;
        }

        static ServerProperties Fixed(ServerProperties s)
        {
            s.szServerName = s.szServerName ?? "";
            s.szMOTDRaw = s.szMOTDRaw ?? "";
            // The message of the day is copied unchanged here, whereas a TeamTalk server fills
            // variables such as the user count into szMOTD and keeps the unchanged text in
            // szMOTDRaw.
            s.szMOTD = s.szMOTDRaw;
            s.szAccessToken = s.szAccessToken ?? "";
            // These version strings are fixed values in this stub, whereas a TeamTalk server
            // reports its own server and protocol versions.
            s.szServerVersion = "1.0.0";
            s.szServerProtocolVersion = "1.0";
            return s;
        }

        // --- saved state ---------------------------------------------------------

        static void Changed()
        {
            if (st.Props.bAutoSave)
                Save();
        }

        static void Save()
        {
            st.Channels = chans.Values.Where(c => (c.uChannelType & ChannelType.CHANNEL_PERMANENT) != 0)
                .OrderBy(c => c.nChannelID).ToList();
            using (var w = File.Create(Path.Combine(folder, "state.xml")))
                new XmlSerializer(typeof(State)).Serialize(w, st);
        }

        static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm"); }
    }
}
