// Stand-in: the wire between the SDK stand-in (TeamTalkBase) and the stand-in server
// (stubs/TeamTalkServer). Not part of the SDK's surface: a length-prefixed BinaryFormatter
// packet over TCP on loopback.
//
// Client to server: Packet { Cmd, Id > 0 (the command id), Args }. The server answers each
// command with one "ok" (Id) or "error" (Id, Args: int number, string text; 2006: not
// authorized); listings push their rows as events before the "ok". "voice" and "ping" carry
// Id 0 and get no answer (ping is answered even before login; other Id 0 packets are then
// dropped); "upchunk" and "abort" carry the upload's command id.
//   login [nick, username, password, client]   join [Channel: id > 0 with szPassword, 0 to make a temporary one]
//   nick [string]  text [TextMessage]  subscribe [userId, Subscription, bool on]
//   op [userId, channelId, opPassword or null, bool on]  kick [userId, channelId or 0]
//   ban [userId, channelId or 0]  banex [userId, BannedUser]  unban [BannedUser]  listbans [channelId or 0]
//   move [userId, channelId]  makechannel [Channel]  updatechannel [Channel]  removechannel [id]
//   upload [channelId, fileName, long size], then upchunk [byte[], bool last] or abort []
//   download [channelId, fileId]: after the "ok", chunk packets with the command's Id
//   deletefile [channelId, fileId]  listaccounts []  newaccount [UserAccount]  deleteaccount [username]
//   updateserver [ServerProperties]  saveconfig []  voice [streamId, short[] 48 kHz stereo; empty ends]
//   ping [long ticks]
// Server to client (Id 0 unless said): event [ClientEvent, int source, object data or null]
//   (USER_LOGGEDIN/LOGGEDOUT/JOINED/LEFT carry the User, LEFT's source is the channel left;
//   FILE_NEW/REMOVE the RemoteFile; MYSELF_LOGGEDIN my User; MYSELF_KICKED the kicker or null;
//   USER_TEXTMSG the TextMessage; USERACCOUNT, BANNEDUSER rows), channel [Channel],
//   channelgone [id], user [User, with uLocalSubscriptions as seen by the receiver],
//   account [UserAccount: my own], props [ServerProperties], ops [channelId, int[] userIds],
//   voice [fromUserId, streamId, int seq, short[]], pong [ticks], chunk (Id: the download) [byte[], bool last].
// At login the server sends props, account, MYSELF_LOGGEDIN, then every channel, user and ops,
// the USER_LOGGEDIN, USER_JOINED and FILE_NEW events of what exists, then the "ok".
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace StandIn
{
    [Serializable]
    public sealed class Packet
    {
        public string Cmd;
        public int Id;
        public object[] Args;

        public Packet(string cmd, int id, params object[] args)
        {
            Cmd = cmd;
            Id = id;
            Args = args;
        }

        public T Arg<T>(int i) { return (T)Args[i]; }
    }

    public static class Wire
    {
        /// <summary>Writes one packet; returns the bytes written.</summary>
        public static int Send(Stream s, Packet p)
        {
            var ms = new MemoryStream();
            ms.Write(new byte[4], 0, 4);
            new BinaryFormatter().Serialize(ms, p);
            byte[] b = ms.ToArray();
            BitConverter.GetBytes(b.Length - 4).CopyTo(b, 0);
            lock (s)
                s.Write(b, 0, b.Length);
            return b.Length;
        }

        /// <summary>Reads one packet, or null when the connection has ended.</summary>
        public static Packet Read(Stream s, out int size)
        {
            byte[] head = Fill(s, 4);
            size = 0;
            if (head == null)
                return null;
            byte[] body = Fill(s, BitConverter.ToInt32(head, 0));
            if (body == null)
                return null;
            size = body.Length + 4;
            return (Packet)new BinaryFormatter().Deserialize(new MemoryStream(body));
        }

        static byte[] Fill(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, r; got < n; got += r)
                if ((r = s.Read(b, got, n - got)) <= 0)
                    return null;
            return b;
        }
    }
}
