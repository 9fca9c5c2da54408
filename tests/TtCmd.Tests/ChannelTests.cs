/*
 * Drives the command-line program through its channel commands and menus against a test server
 * shared by the class. Some tests first use a separate admin session to add accounts and permanent
 * channels. Each test then connects the program, types commands or picks menu items, waits for its
 * printed replies and checks the server's state through the program's own session. Extra sessions
 * are disposed and the program is stopped in finally blocks.
 */
using System;
using System.Linq;
using System.Threading;
using BearWare;
using Xunit;

namespace TtCmd.Tests
{
    /// <summary>
    /// xUnit gives every test in this class the same ServerFixture instance, so all of them talk to
    /// one server.
    /// </summary>
    public class ChannelTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture server;
        public ChannelTests(ServerFixture server) { this.server = server; }

        // The admin as another person, to set the scene.
        Session Admin() { return App.Other(server, "admin", "adminpass"); }

        /// <summary>
        /// Makes an account whose password is the name plus "pass", so bob gets bobpass, with the
        /// rights read from the program's DefaultRights setting. The assertion fails when Run
        /// reports false.
        /// </summary>
        static void Account(Session admin, string user)
        {
            Assert.True(admin.Run(() => admin.Tt.DoNewUserAccount(new UserAccount
            {
                szUsername = user, szPassword = user + "pass", uUserType = UserType.USERTYPE_DEFAULT,
                uUserRights = (UserRight)App.Get("DefaultRights"),
            })));
        }

        // A permanent channel made by the admin; returns its id.
        static int Make(Session admin, string parentPath, string name, string pw = "", string opPw = "")
        {
            // The parent is looked up first because the new channel is addressed by its parent's
            // id.
            int parent = admin.Tt.GetChannelIDFromPath(parentPath);
            Assert.True(admin.Run(() => admin.Tt.DoMakeChannel(new Channel
            {
                nParentID = parent, szName = name, szPassword = pw, szOpPassword = opPw, nMaxUsers = 10,
                uChannelType = ChannelType.CHANNEL_PERMANENT,
            })));
            // The id is found again from the full path. TrimEnd avoids a doubled slash, so "/"
            // with Quiet gives "/Quiet/" and "/Quiet/" with Vault gives "/Quiet/Vault/".
            return admin.Tt.GetChannelIDFromPath(parentPath.TrimEnd('/') + "/" + name + "/");
        }

        static Channel Get(int id)
        {
            var ch = new Channel();
            // The channel is read through the program's session, not the admin's, so the check
            // sees what the program knows. A channel it cannot find fails the test.
            Assert.True(App.Session.Tt.GetChannel(id, ref ch));
            return ch;
        }

        [Fact]
        public void ChannelMenuDoesEachOfItsActions()
        {
            // Walks the actions of one channel's menu in turn. The second argument of Pick and
            // Type names the menu or prompt expected at that step.
            var t = App.Connect(server);
            try
            {
                App.Type("/channels");
                App.Pick("Create a channel", "Channels");
                App.Pick("Name", "New channel");
                App.Type("Hall", "Name");
                App.Pick("Create channel");
                App.Wait("Created Hall.");
                App.Wait("Joined Hall");
                // Creating Hall also joined it, so its entry counts 1 person and marks the
                // program's user as present.
                App.Pick("Hall, in root channel, 1 person, you are here", "Channels");
                App.Pick("Join: you are here", "Hall");
                App.Pick("Topic: none", "Hall");
                App.Type("Open day", "Topic");
                App.Wait("Topic Open day.");
                App.Pick("Details", "Hall");
                App.Wait("Path /Hall/, ID");
                App.Pick("People: 1", "Hall");
                Assert.Contains(App.Items(), i => i.Text.Contains(", you"));
                // Typing 0 leaves the people list; the next pick expects to be back in the Hall
                // menu.
                App.Type("0", "People in Hall");
                App.Pick("Files", "Hall");
                App.Wait("No files in Hall.");
                App.Pick("Become operator", "Hall");
                // A blank operator password is expected to succeed for this session, unlike for
                // bob in OperatorsByPasswordAndByOthers.
                App.Type("", "Operator password");
                App.Wait("You are now operator of Hall.");
                App.Pick("Stop being operator", "Hall");
                App.Wait("No longer operator.");
                App.Pick("Bans", "Hall");
                App.Type(null, "Bans in Hall");
                App.Pick("Edit channel", "Hall");
                App.Pick("Cancel", "Edit Hall");
                App.Pick("Create a subchannel here", "Hall");
                App.Pick("Name", "New channel");
                App.Type("Corner", "Name");
                App.Pick("Create channel");
                App.Wait("Created Corner.");
                App.Wait("Joined Corner");
                // Corner was made under Hall, the channel whose menu was in use.
                Assert.True(App.Session.Tt.GetChannelIDFromPath("/Hall/Corner/") > 0);
                App.Pick("Delete channel", "Hall");
                App.Type("yes", "Delete Hall?");
                App.Wait("Deleted Hall.");
                // Deleting Hall also takes its subchannel Corner, so the path no longer resolves
                // and the lookup returns 0.
                App.Type("0", "Channels");
                Assert.Equal(0, App.Session.Tt.GetChannelIDFromPath("/Hall/Corner/"));
            }
            finally
            {
                App.Stop(t);
            }
        }

        [Fact]
        public void JoinTakesANamePathOrIdAndAsksForThePassword()
        {
            // Vault sits under Quiet and has a password. bob has only the default rights.
            var admin = Admin();
            Account(admin, "bob");
            Make(admin, "/", "Quiet");
            Make(admin, "/Quiet/", "Vault", "open sesame");
            var t = App.Connect(server, "bob", "bobpass");
            try
            {
                // The lower-case name still finds Quiet.
                App.Type("/join quiet");
                App.Wait("Joined Quiet");
                App.Type("/join /Quiet/Vault/");
                // The same password prompt is expected again after the wrong answer, so a failed
                // try asks once more.
                App.Type("wrong", "Password for Vault:");
                App.Wait("Error: Incorrect channel password");
                App.Type("open sesame", "Password for Vault:");
                App.Wait("Joined Vault");
                // A changed password, typed on joining the same channel again, is the one kept.
                int vault = App.Session.Tt.GetMyChannelID();
                var ch = new Channel();
                // The admin reads the channel and changes only its password. It then kicks the
                // program out of Vault so the program must join again with the new password.
                admin.Tt.GetChannel(vault, ref ch);
                ch.szPassword = "new door";
                Assert.True(admin.Run(() => admin.Tt.DoUpdateChannel(ch)));
                Assert.True(admin.Run(() => admin.Tt.DoKickUser(App.Session.Tt.GetMyUserID(), vault)));
                App.Wait("You were kicked from Vault");
                App.Type("/join Vault");
                App.Type("new door", "Password for Vault:");
                App.Wait("Joined Vault");
                // The password last used is kept in the config entry of the first saved server.
                Assert.Equal("new door", ((JObj)((SecureConfig)App.Get("config")).Servers[0]).Str("last_channel_pass"));
                // A plain number is taken as a channel id.
                App.Type("/join " + App.Session.Tt.GetRootChannelID());
                App.Wait("Joined root channel");
                App.Type("/join Nowhere");
                App.Wait("Channel Nowhere not found.");
                // A blank password gives up without joining.
                App.Type("/join Vault");
                App.Type("", "Password for Vault:");
                // A blank answer returns to the Message prompt, and the next check shows the
                // program is still in the root channel.
                Assert.Equal("Message", App.Prompt());
                Assert.Equal(App.Session.Tt.GetRootChannelID(), App.Session.Tt.GetMyChannelID());
                // Joining a temporary channel from its own temporary subchannel keeps the one joined.
                App.Type("/create Harbor");
                App.Wait("Joined Harbor");
                // Dunes is created inside Harbor, the channel joined at that moment.
                App.Type("/create Dunes");
                App.Wait("Joined Dunes");
                App.Type("/join Harbor");
                App.Wait("Joined Harbor");
                Assert.Equal(App.Session.Tt.GetChannelIDFromPath("/Harbor/"), App.Session.Tt.GetMyChannelID());
            }
            finally
            {
                admin.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void CreateByNameOrByTheFormWithItsCodecEditor()
        {
            var t = App.Connect(server);
            try
            {
                // Given a name, /create makes the channel and joins it at once. Without a name it
                // opens a form.
                App.Type("/create Studio");
                App.Wait("Created Studio.");
                App.Wait("Joined Studio");
                App.Type("/create");
                App.Pick("Create channel", "New channel");
                // Creating without a name is refused and the form stays open.
                App.Wait("Give it a name first.");
                App.Pick("Name", "New channel");
                App.Type("Booth", "Name");
                App.Pick("Audio: Opus", "New channel");
                // Picking the codec line moves it off Opus; the check below expects Speex.
                App.Pick("Codec: Opus", "Audio");
                App.Pick("Done", "Audio");
                // Picking this line turns joining off, so the program stays in Studio, as the last
                // assertion checks.
                App.Pick("Join it after creating: yes", "New channel");
                App.Pick("Create channel", "New channel");
                App.Wait("Created Booth.");
                // Booth is found under Studio, the channel the program was in when it was created.
                int booth = App.Session.Tt.GetChannelIDFromPath("/Studio/Booth/");
                Assert.True(booth > 0);
                Assert.Equal(Codec.SPEEX_CODEC, Get(booth).audiocodec.nCodec);
                Assert.Equal("Studio", App.Session.ChannelName(App.Session.Tt.GetMyChannelID()));
            }
            finally
            {
                App.Stop(t);
            }
        }

        [Fact]
        public void WithoutTheRightToChangeChannelsCreateMakesATemporaryOneAndJoinsIt()
        {
            var admin = Admin();
            // erin has only the default rights, so her /create is expected to make a temporary
            // channel rather than a permanent one.
            Account(admin, "erin");
            var t = App.Connect(server, "erin", "erinpass");
            try
            {
                App.Type("/create Den");
                App.Wait("Joined Den");
                var s = App.Session;
                // The person who created the temporary channel becomes its operator.
                Assert.True(s.Tt.IsChannelOperator(s.Tt.GetMyUserID(), s.Tt.GetMyChannelID()));
                // Masking with CHANNEL_PERMANENT and comparing with CHANNEL_DEFAULT checks that
                // the permanent flag is clear.
                Assert.Equal(ChannelType.CHANNEL_DEFAULT, Get(s.Tt.GetMyChannelID()).uChannelType & ChannelType.CHANNEL_PERMANENT);
            }
            finally
            {
                admin.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void TopicInfoEditAndDelete()
        {
            var t = App.Connect(server);
            try
            {
                // Without a channel name, /delete only prints its usage.
                App.Type("/delete");
                App.Wait("Usage: /delete channel");
                App.Type("/create Forum");
                App.Wait("Joined Forum");
                App.Type("/topic Rules first");
                App.Wait("Topic Rules first.");
                App.Type("/info");
                // /info prints the path and then the topic set above.
                App.Wait("Path /Forum/, ID");
                App.Wait("Topic Rules first.");
                App.Type("/edit");
                App.Pick("Maximum people", "Edit Forum");
                App.Type("5", "Maximum people");
                App.Pick("Save changes", "Edit Forum");
                App.Wait("Saved Forum.");
                // The new limit is read back through the program's session.
                Assert.Equal(5, Get(App.Session.Tt.GetMyChannelID()).nMaxUsers);
                App.Type("/delete Forum");
                // Deleting asks for confirmation and needs the answer yes.
                App.Type("yes", "Delete Forum?");
                App.Wait("Deleted Forum.");
                // The program's own lookup by name no longer finds the channel.
                Assert.Null(App.Session.FindChannel("Forum"));
            }
            finally
            {
                App.Stop(t);
            }
        }

        [Fact]
        public void InAClassroomOnlyTickedPeopleMayTalk()
        {
            // The program's session adds bob and carol and creates Class. The two then join Class
            // as separate sessions.
            var t = App.Connect(server);
            App.Type("/addaccount bob bobpass");
            App.Type("/addaccount carol carolpass");
            App.Wait("account carol.");
            App.Type("/create Class");
            App.Wait("Joined Class");
            var bob = App.Other(server, "bob", "bobpass", "Class");
            App.Wait("bob joined the channel");
            var carol = App.Other(server, "carol", "carolpass", "Class");
            App.Wait("carol joined the channel");
            try
            {
                App.Type("/edit");
                // Picking the classroom line switches it on.
                App.Pick("Classroom: no", "Edit Class");
                App.Pick("Who can talk", "Edit Class");
                // Only bob is ticked, so carol stays unable to send text.
                App.Pick("bob: no", "Who can talk");
                App.Type("0", "Who can talk");
                App.Pick("Save changes", "Edit Class");
                App.Wait("Saved Class.");
                bob.SendChannelMessage("bob here");
                App.Wait("Channel message from bob: bob here");
                carol.SendChannelMessage("carol here");
                App.Wait("Error: You may not send text in this channel");
                // The refused message is not confirmed as sent a second later.
                Thread.Sleep(1500);
                Assert.DoesNotContain(App.Lines(), l => l.Contains("sent: carol here"));
                // The ticks are read back; Everyone lets all talk again.
                App.Type("/edit");
                App.Pick("Who can talk", "Edit Class");
                // Reopening the list shows the ticks that were saved.
                Assert.Contains("bob: yes", App.Items().Select(i => i.Text));
                Assert.Contains("carol: no", App.Items().Select(i => i.Text));
                // Everyone ticks all people, so carol may send again once the change is saved.
                App.Pick("Everyone", "Who can talk");
                App.Type("0", "Who can talk");
                App.Pick("Save changes", "Edit Class");
                App.Wait("Saved Class.");
                carol.SendChannelMessage("carol again");
                App.Wait("Channel message from carol: carol again");
            }
            finally
            {
                bob.Dispose();
                carol.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void OperatorsByPasswordAndByOthers()
        {
            var admin = Admin();
            Account(admin, "bob");
            Account(admin, "carol");
            // Lair has no join password but has the operator password oppw. carol is in it from
            // the start.
            int lair = Make(admin, "/", "Lair", "", "oppw");
            var t = App.Connect(server, "bob", "bobpass");
            var carol = App.Other(server, "carol", "carolpass", "Lair");
            try
            {
                App.Type("/join Lair");
                App.Wait("Joined Lair");
                // Not an operator: refused by the server.
                App.Type("/topic mine now");
                App.Wait("You do not have permission to change this channel on this server.");
                App.Type("/opme wrong");
                App.Wait("Error: Incorrect operator password");
                App.Type("/opme");
                // With no password given, /opme prompts for one. A blank answer is refused because
                // bob's account lacks that permission.
                App.Type("", "Operator password");
                App.Wait("Not allowed: your account does not have permission for that.");
                App.Type("/opme oppw");
                App.Wait("You are now operator of Lair.");
                // An operator may change the channel and make others operators.
                App.Type("/topic mine now");
                App.Wait("Topic mine now.");
                // As operator, bob can give operator status to carol and take it away again by
                // command.
                App.Type("/op carol");
                App.Wait("carol is now operator.");
                App.Type("/deop carol");
                App.Wait("carol is no longer operator.");
                App.Type("/user carol");
                // The person menu offers the same action, and the server state confirms it.
                App.Pick("Make operator", "carol");
                App.Wait("carol is now operator.");
                Assert.True(App.Session.Tt.IsChannelOperator(carol.Tt.GetMyUserID(), lair));
                // Typing 0 leaves carol's menu so the next command can be typed.
                App.Type("0", "carol");
                // /channel opens the menu of the current channel, Lair.
                App.Type("/channel");
                App.Pick("Stop being operator", "Lair");
                App.Wait("No longer operator.");
            }
            finally
            {
                carol.Dispose();
                admin.Dispose();
                App.Stop(t);
            }
        }
    }
}
