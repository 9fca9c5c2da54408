/*
 * Drives the people commands and the person menu against a shared test server. Each test connects
 * as the admin with App.Connect, adds a second person through Person, and closes both sessions in
 * a finally block. Person types /addaccount into the admin's session and then opens a separate
 * Session for the new account. Seen finds a nickname in a session's user list. The tests type
 * commands or pick menu items and wait for the exact lines the app writes. Some also check client
 * state through the other person's session.
 */
using System;
using System.Linq;
using BearWare;
using Xunit;

namespace TtCmd.Tests
{
    /// <summary>People: the person menu, who and hearing, nicknames, moderation, volume and position.</summary>
    public class PeopleTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Shared fixture, one per test class through IClassFixture, so every test here uses the
        /// same server; each test therefore uses an account name of its own (carol, dan, erin, fay,
        /// gus, hal, ivy, jon).
        /// </summary>
        readonly ServerFixture server;
        public PeopleTests(ServerFixture server) { this.server = server; }

        // An account made as the admin makes one, then that person in the given channel.
        Session Person(string name, string channel = "/")
        {
            // The password is "pw" plus the name, so carol gets pwcarol, and the login on the next
            // line reuses it.
            App.Type("/addaccount " + name + " pw" + name);
            App.Wait("Added account " + name + ".");
            // App.Other opens an independent session for the new account; the caller owns it and
            // disposes it in its finally block.
            var p = App.Other(server, name, "pw" + name, channel);
            // The admin is in the root channel after connecting, so a join notice is awaited only
            // when the person joins there.
            if (channel == "/")
                App.Wait(name + " joined the channel");
            return p;
        }

        /// <summary>
        /// First throws InvalidOperationException when no user has that nickname, so a missing
        /// person fails the test instead of yielding null.
        /// </summary>
        static User Seen(Session s, string nick) { return s.Users().First(u => Session.Nick(u) == nick); }

        [Fact]
        public void PeopleListOpensThePersonMenu()
        {
            var t = App.Connect(server);
            var carol = Person("carol");
            try
            {
                // /people lists the root channel's people as a menu; picking carol opens a menu
                // titled with her name.
                App.Type("/people");
                App.Pick("carol", "People in root channel");
                App.Pick("Details", "carol");
                App.Wait("carol, username carol, in root channel, address 127.0.0.1");
                App.Pick("Make operator", "carol");
                App.Wait("carol is now operator.");
                // Items show the current state, so picking "yes" turns hearing off, and the item
                // then reads "no".
                App.Pick("Hear their voice: yes", "carol");
                App.Wait("Not hearing carol.");
                App.Pick("Hear their voice: no", "carol");
                App.Wait("Hearing carol.");
                // The item shows 100% before the change; 250 is typed at the follow-up prompt and
                // echoed back as a percent.
                App.Pick("Volume: 100%", "carol");
                App.Type("250", "Volume for carol");
                App.Wait("carol volume 250%");
                App.Pick("Position: center", "carol");
                // Negative positions are to the left, so -30 is reported as "30 left.".
                App.Type("-30", "Position for carol");
                App.Wait("carol 30 left.");
                // Waits for the menu to come back so Items reflects carol's menu after the
                // changes; she is now operator, so the menu offers removal.
                App.Prompt();
                Assert.Contains(App.Items(), i => i.Text == "Remove operator");
                // Each 0 backs out of one menu, first the person menu and then the people list,
                // which ends at the message prompt.
                App.Type("0", "carol");
                App.Type("0", "People in root channel");
                Assert.Equal("Message", App.Prompt());
            }
            finally
            {
                carol.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void WhoisAndHearing()
        {
            var t = App.Connect(server);
            var dan = Person("dan");
            try
            {
                // The admin's own session, kept so the local subscription flags can be read
                // directly.
                var s = App.Session;
                App.Type("/whois dan");
                App.Wait("dan, username dan, in root channel, address 127.0.0.1, client ttcmd");
                App.Type("/unhear dan");
                App.Wait("Not hearing dan");
                // Waits until the voice bit is cleared in the admin's local subscriptions to dan,
                // which shows the command changed client state and did not only print a message.
                App.Until(() => (Seen(s, "dan").uLocalSubscriptions & Subscription.SUBSCRIBE_VOICE) == 0);
                // Asking for the same thing through /unsubscribe v only reports that voice is
                // already off.
                App.Type("/unsubscribe v dan");
                App.Wait("Already not hearing dan.");
                App.Type("/hear dan");
                App.Wait("Hearing dan");
                App.Until(() => (Seen(s, "dan").uLocalSubscriptions & Subscription.SUBSCRIBE_VOICE) != 0);
                // /subscribe without the "v" kind is rejected with its usage line.
                App.Type("/subscribe dan");
                App.Wait("Usage: /subscribe v name");
            }
            finally
            {
                dan.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void NicknameChangesForOthersAndIsKept()
        {
            var t = App.Connect(server);
            var erin = Person("erin");
            try
            {
                // /nc sets the admin's nickname; erin's session must see the new name, which shows
                // that it reached the server.
                App.Type("/nc The Boss");
                App.Wait("Nickname changed to The Boss");
                App.Until(() => erin.Users().Any(u => u.szNickname == "The Boss"));
                App.Type("/nickname");
                App.Wait("Your nickname is The Boss.");
                // The app's in-memory config keeps the nickname twice: in the first saved server
                // entry and in the general settings.
                var saved = (SecureConfig)App.Get("config");
                Assert.Equal("The Boss", ((JObj)saved.Servers[0]).Str("nickname"));
                Assert.Equal("The Boss", saved.Settings.Str("nickname"));
            }
            finally
            {
                erin.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void MoveKickAndBanByCommand()
        {
            var t = App.Connect(server);
            var fay = Person("fay");
            try
            {
                // /create also moves the admin into Hall, so the moves and kicks below happen
                // there.
                App.Type("/create Hall");
                App.Wait("Joined Hall");
                App.Type("/move fay Hall");
                App.Wait("Moved fay to Hall.");
                App.Type("/kick fay");
                App.Wait("Kicked fay from the channel.");
                // A channel kick leaves fay connected but in no channel, which her client reports
                // as channel id 0.
                App.Until(() => fay.Tt.GetMyChannelID() == 0);
                // fay is moved back so there is someone in Hall to ban.
                App.Type("/move fay Hall");
                App.Wait("Moved fay to Hall.");
                App.Type("/ban fay");
                // Ban asks for a yes before it acts.
                App.Type("yes", "Ban fay from the channel?");
                App.Wait("Banned fay from the channel.");
                int hall = App.Session.FindChannel("Hall").Value;
                // fay's own attempt to join Hall fails, and the ban error then appears in the
                // app's output.
                Assert.False(fay.Join(hall, ""));
                App.Wait("Error: You are banned from this channel");
            }
            finally
            {
                fay.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void BanFromTheServerInThePersonMenuKeepsThemOut()
        {
            var t = App.Connect(server);
            var hal = Person("hal");
            try
            {
                // /user opens hal's person menu directly, without the people list.
                App.Type("/user hal");
                App.Pick("Ban from server", "hal");
                App.Type("yes", "Ban hal from the server?");
                App.Wait("Banned hal from the server.");
                // "They left." follows as hal is disconnected; a user id of 0 confirms that hal's
                // client is logged out.
                App.Wait("They left.");
                App.Until(() => hal.Tt.GetMyUserID() == 0);
                // A new config in a random folder under App.Root, with its own password, so the
                // second login shares no settings with the app.
                var c = new SecureConfig(System.IO.Path.Combine(App.Root, Guid.NewGuid().ToString("N")), "x");
                c.Save();
                // Logging in again as hal with the right password must still be refused.
                using (var again = new Session(c, App.Server(server, "hal", "pwhal")))
                    Assert.False(again.Open());
                App.Wait("Error: You are banned from this server");
            }
            finally
            {
                // The unban runs in finally so a failed assertion still lifts the server-wide ban
                // before other tests use the shared server.
                App.Type("/unban hal");
                App.Type("yes", "Unban hal?");
                App.Wait("Unbanned hal.");
                hal.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void AChannelOperatorKicksFromTheirChannelOnly()
        {
            var t = App.Connect(server);
            // The admin makes both accounts and then disconnects, and ivy logs in instead, so
            // everything below runs with ivy's rights.
            App.Type("/addaccount ivy pwivy");
            App.Wait("Added account ivy.");
            App.Type("/addaccount jon pwjon");
            App.Wait("Added account jon.");
            App.Stop(t);
            t = App.Connect(server, "ivy", "pwivy");
            Session jon = null;
            try
            {
                // ivy makes Den and is in it; jon then logs in straight into Den.
                App.Type("/create Den");
                App.Wait("Joined Den");
                jon = App.Other(server, "jon", "pwjon", "Den");
                App.Wait("jon joined the channel");
                // A server kick needs rights that ivy lacks, and the app answers with a message
                // instead of acting.
                App.Type("/kick jon server");
                App.Wait("You do not have permission to kick people from the server on this server.");
                App.Type("/user jon");
                App.Prompt();
                // The menu offers only what ivy may do: kick from the channel yes, kick from the
                // server and move no.
                var items = App.Items().Select(i => i.Text).ToList();
                Assert.Contains("Kick from channel", items);
                Assert.DoesNotContain("Kick from server", items);
                Assert.DoesNotContain("Move to another channel", items);
                App.Pick("Kick from channel", "jon");
                App.Wait("Kicked jon from the channel.");
                App.Until(() => jon.Tt.GetMyChannelID() == 0);
            }
            finally
            {
                // jon is still null if the test failed before App.Other returned, hence the null
                // check.
                jon?.Dispose();
                App.Stop(t);
            }
        }

        [Fact]
        public void VolumeAndPositionByCommand()
        {
            var t = App.Connect(server);
            var gus = Person("gus");
            try
            {
                // Volume is a percent, and the one-argument form reports the current value.
                App.Type("/uservolume gus 300");
                App.Wait("gus volume 300%");
                App.Type("/uservolume gus");
                App.Wait("gus volume 300%");
                // The range is 0 to 1000, so 1001 is refused with a message.
                App.Type("/uservolume gus 1001");
                App.Wait("Volume must be from 0 to 1000.");
                App.Type("/userpan gus 40");
                App.Wait("gus 40 right.");
                // 101 lies outside -100 to 100; the next read still shows 40, so a refused value
                // changes nothing.
                App.Type("/userpan gus 101");
                App.Wait("Position must be from -100 (left) to 100 (right).");
                App.Type("/userpan gus");
                App.Wait("gus 40 right.");
                // Where recording is not allowed, nobody is placed.
                var s = App.Session;
                // Quiet is made directly through the admin session's TeamTalk instance with the
                // no-recording flag set, and the call must succeed.
                var quiet = new Channel { nParentID = s.Tt.GetRootChannelID(), szName = "Quiet", nMaxUsers = 10, uChannelType = ChannelType.CHANNEL_PERMANENT | ChannelType.CHANNEL_NO_RECORDING };
                Assert.True(s.Run(() => s.Tt.DoMakeChannel(quiet)));
                App.Type("/move gus Quiet");
                App.Wait("Moved gus to Quiet.");
                // Once gus is in that channel, setting his position is refused with the channel's
                // reason.
                App.Type("/userpan gus -20");
                App.Wait("This channel does not allow recording");
            }
            finally
            {
                gus.Dispose();
                App.Stop(t);
            }
        }
    }
}
