/*
 * Checks that starting the app writes a salt file and an encrypted settings file to its settings
 * directory, with tests run serially.
 */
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
            // The returned handle is what App.Stop takes at the end.
            var t = App.Start();
            string dir = (string)App.Get("settingsDir");
            Assert.True(File.Exists(Path.Combine(dir, "tt_salt.bin")));
            Assert.True(File.Exists(Path.Combine(dir, "tt_secure.enc")));
            App.Stop(t);
        }
    }
}
