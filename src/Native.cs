using System;
using System.Runtime.CompilerServices;
using BearWare;

namespace TtCmd
{
    // Whether the TeamTalk library can be used by this process.
    internal static class Native
    {
        public static readonly string Arch = Environment.Is64BitProcess ? "64-bit" : "32-bit";

        // Null when the library answers its version, else the message Main shows before it exits.
        public static string Load()
        {
            try
            {
                return string.IsNullOrEmpty(Version()) ? "The TeamTalk library did not answer." : null;
            }
            catch (Exception e) { return "The TeamTalk library could not be loaded (" + Arch + "): " + e.Message; }
        }

        // Kept apart so a missing library fails inside the try above, not when Load is compiled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Version() { return TeamTalkBase.GetVersion(); }
    }
}
