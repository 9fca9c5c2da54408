/*
 * Exercises the program's text features against a shared test server: channel messages, long
 * texts, direct messages and replies, broadcasts, announcements and kicks. The program is driven
 * by typed lines while a second session sends or receives through the library directly. Inbox
 * gathers what that session hears, and Next waits on it for up to ten seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BearWare;
using Xunit;

namespace TtCmd.Tests
{
    public class ChatTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture server;
        public ChatTests(ServerFixture server) { this.server = server; }

        // An account with the default rights, made by the program at the Message prompt.
        static void AddAccount(string user)
        {
            // The account's password is its name plus "pass". The wait holds the test until the
            // program reports the account.
            App.Type("/addaccount " + user + " " + user + "pass");
            App.Wait("account " + user + ".");
        }

        // Texts of one kind that reach a person.
        static BlockingCollection<string> Inbox(Session s, TextMsgType kind)
        {
            var box = new BlockingCollection<string>();
            // The handler is attached at once, so texts sent after Inbox returns are kept. Texts
            // of other kinds, and those the session itself sent, are left out.
            s.TextReceived += (type, from, text) => { if (type == kind && from != s.Tt.GetMyUserID()) box.Add(text); };
            return box;
        }

        static string Next(BlockingCollection<string> box)
        {
            // TryTake waits at most 10000 ms; if nothing arrives by then the test fails with
            // "Nothing arrived."
            Assert.True(box.TryTake(out string text, 10000), "Nothing arrived.");
            return text;
        }

        [Fact]
        public void ChannelMessagesGoBothWays()
        {
            var t = App.Connect(server);
            AddAccount("bob");
            // bob joins the root channel, where the program already is, so channel text reaches
            // both.
            var bob = App.Other(server, "bob", "bobpass", "/");
            var heard = Inbox(bob, TextMsgType.MSGTYPE_CHANNEL);
            try
            {
                App.Wait("bob joined the channel");
                App.Type("hello there");
                App.Wait("Channel message sent: hello there");
                Assert.Equal("hello there", Next(heard));
                bob.SendChannelMessage("hi admin");
                App.Wait("Channel message from bob: hi admin");
                // A doubled slash sends the text with one slash instead of running the command.
                App.Type("//help");
                // bob hears the text with a single slash, and no help listing appears on screen.
                Assert.Equal("/help", Next(heard));
                Assert.DoesNotContain(App.Lines(), l => l.StartsWith("Commands:"));
            }
            finally
            {
                bob.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void LongTextGoesInPiecesWithinTheLimitAndArrivesWhole()
        {
            var t = App.Connect(server);
            AddAccount("bob");
            var bob = App.Other(server, "bob", "bobpass");
            var pieces = new ConcurrentQueue<string>();
            // Each raw text event is one piece as delivered, while Inbox sees the whole text, so
            // the pieces can be checked one by one.
            bob.RawEvent += m =>
            {
                if (m.nClientEvent == ClientEvent.CLIENTEVENT_CMD_USER_TEXTMSG)
                    pieces.Enqueue(((TextMessage)m.DataToObject()).szMessage);
            };
            var heard = Inbox(bob, TextMsgType.MSGTYPE_CHANNEL);
            try
            {
                // 12 bytes a round, with two- to four-byte characters to fall on the piece edges.
                string text = string.Concat(Enumerable.Range(0, 150).Select(i => "aé€😀" + (i % 10) + " ")).Trim();
                // The 150 rounds make 1800 bytes, or 1799 once Trim drops the last space.
                App.Type(text);
                Assert.Equal(text, Next(heard));
                // A text of this length is expected to take at least four pieces.
                Assert.True(pieces.Count >= 4, "Pieces: " + pieces.Count);
                foreach (string p in pieces)
                {
                    Assert.True(Encoding.UTF8.GetByteCount(p) < TeamTalkBase.TT_STRLEN, "A piece of " + Encoding.UTF8.GetByteCount(p) + " bytes");
                    // 😀 is two UTF-16 chars, so a piece ending in the high half would split the
                    // character.
                    Assert.False(char.IsHighSurrogate(p[p.Length - 1]), "A piece ends inside a character");
                }
                // And the pieces of another's long text are put together for the screen.
                bob.SendChannelMessage(text);
                // The screen line holds the whole text, even though bob sent it in pieces.
                App.Wait("Channel message from bob: " + text);
            }
            finally
            {
                bob.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void DirectMessagesGoByCommandAndPersonMenuAndRepliesFindTheSender()
        {
            var t = App.Connect(server);
            AddAccount("bob");
            var bob = App.Other(server, "bob", "bobpass");
            var heard = Inbox(bob, TextMsgType.MSGTYPE_USER);
            try
            {
                // Before any direct message has arrived, /r has no one to answer.
                App.Type("/r");
                App.Wait("No direct messages yet.");
                App.Type("/dm bob hi there bob");
                App.Wait("DM to bob: hi there bob");
                Assert.Equal("hi there bob", Next(heard));
                // Without a message, /pm prints the usage of /dm, so it is taken as the same
                // command.
                App.Type("/pm bob");
                App.Wait("Usage: /dm name message");
                App.Type("/user bob");
                App.Pick("Send a message", "bob");
                App.Type("from the menu", "Message to bob:");
                App.Wait("DM to bob: from the menu");
                Assert.Equal("from the menu", Next(heard));
                App.Type("0", "bob");
                // bob sends straight to the program's user id, which makes bob the one that /r
                // answers.
                bob.SendText(TextMsgType.MSGTYPE_USER, App.Session.Tt.GetMyUserID(), 0, "ping");
                App.Wait("DM from bob: ping");
                App.Type("/r");
                // Without text, /r prompts for the reply and names bob.
                App.Type("pong", "Reply to bob:");
                Assert.Equal("pong", Next(heard));
                // Gone, the sender cannot be answered; back with a new id, the reply finds them by name.
                bob.Dispose();
                App.Wait("bob left the channel");
                App.Type("/r anyone?");
                App.Wait("They are not on the server any more.");
                // bob comes back with a new user id. A new Inbox is needed because the old one
                // listens to the closed session.
                bob = App.Other(server, "bob", "bobpass");
                heard = Inbox(bob, TextMsgType.MSGTYPE_USER);
                App.Type("/r welcome back");
                Assert.Equal("welcome back", Next(heard));
            }
            finally
            {
                bob.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void BroadcastReachesEveryone()
        {
            var t = App.Connect(server);
            AddAccount("bob");
            var bob = App.Other(server, "bob", "bobpass");
            var heard = Inbox(bob, TextMsgType.MSGTYPE_BROADCAST);
            try
            {
                App.Type("/broadcast hear ye");
                App.Wait("Broadcast sent: hear ye");
                Assert.Equal("hear ye", Next(heard));
                // Without text, /broadcast prompts for it.
                App.Type("/broadcast");
                App.Type("second call", "Broadcast to everyone on the server:");
                Assert.Equal("second call", Next(heard));
            }
            finally
            {
                bob.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void LoginsJoinsAndFilesAreAnnounced()
        {
            var t = App.Connect(server);
            AddAccount("carol");
            // This turns on the login and logout lines waited for below.
            App.Type("/logins on");
            App.Wait("Login and logout announcements on.");
            var carol = App.Other(server, "carol", "carolpass");
            try
            {
                App.Wait("carol logged in");
                App.Wait("carol joined the channel");
                // The file is written under App.Root and uploaded by carol to the root channel.
                string file = Path.Combine(App.Root, "notes.txt");
                File.WriteAllText(file, "some notes");
                int root = carol.Tt.GetRootChannelID();
                carol.Tt.DoSendFile(root, file);
                App.Wait("carol added the file notes.txt");
                RemoteFile[] files = null;
                // Until polls until the upload is listed, so that files holds the id needed for
                // the delete.
                App.Until(() => carol.Tt.GetChannelFiles(root, out files) && files.Length > 0);
                carol.Run(() => carol.Tt.DoDeleteFile(root, files[0].nFileID));
                App.Wait("File notes.txt removed");
                // Leaving is expected to be announced first as leaving the channel and then as
                // logging out.
                carol.Dispose();
                App.Wait("carol left the channel");
                App.Wait("carol logged out");
            }
            finally
            {
                carol.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void BeingKickedIsToldAndLeavesNoChannelToTalkIn()
        {
            // The admin makes dave, a default account, for the program to log in with and be
            // kicked.
            var admin = App.Other(server, "admin", "adminpass");
            Assert.True(admin.Run(() => admin.Tt.DoNewUserAccount(new UserAccount
            {
                szUsername = "dave", szPassword = "davepass", uUserType = UserType.USERTYPE_DEFAULT,
                uUserRights = (UserRight)App.Get("DefaultRights"),
            })));
            var t = App.Connect(server, "dave", "davepass");
            try
            {
                int me = App.Session.Tt.GetMyUserID();
                // A kick from the root channel keeps dave connected but in no channel, so plain
                // text has nowhere to go.
                admin.Run(() => admin.Tt.DoKickUser(me, admin.Tt.GetRootChannelID()));
                App.Wait("You were kicked from root channel by admin.");
                App.Type("anyone here?");
                App.Wait("Join a channel first, with /join.");
                // Channel 0 kicks dave from the server, and the program then reports the
                // disconnection.
                admin.Run(() => admin.Tt.DoKickUser(me, 0));
                App.Wait("You were kicked from Test by admin.");
                App.Wait("Disconnected.");
            }
            finally
            {
                admin.Dispose();
                App.Stop(t);
            }
        }
    }
}
