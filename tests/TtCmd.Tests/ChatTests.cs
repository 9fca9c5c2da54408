using System;
using System.Linq;
using System.Threading;
using BearWare;
using Xunit;

namespace TtCmd.Tests
{
    public class ChatTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture server;
        public ChatTests(ServerFixture server) { this.server = server; }

        [Fact]
        public void ChannelMessagesGoBothWays()
        {
            var t = App.Connect(server);
            App.Type("/addaccount bob bobpass");
            App.Wait("bob");
            var bob = App.Other(server, "bob", "bobpass", "/");
            try
            {
                App.Wait("bob joined the channel");
                App.Type("hello there");
                App.Wait("Channel message sent: hello there");
                bob.SendChannelMessage("hi admin");
                App.Wait("Channel message from bob: hi admin");
            }
            finally
            {
                bob.Dispose();
                App.Stop(t);
            }
        }
    }
}
