using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TtCmd.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartWritesTheSettingsAndOpensTheMainMenu()
        {
            string dir = Path.Combine(App.Root, "start");
            App.Set("settingsDir", dir);
            var t = App.Run(() => App.Call("Run", new object[] { new string[0] }));
            Assert.Equal("Main Menu", App.Prompt());
            Assert.True(File.Exists(Path.Combine(dir, "tt_salt.bin")));
            Assert.True(File.Exists(Path.Combine(dir, "tt_secure.enc")));
            App.Stop(t);
        }
    }
}
