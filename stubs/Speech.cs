// Stands in for the screen reader, which cannot run here: each spoken line is written to standard
// output, marked as speech, so a run shows what a screen reader user would hear.
using System;
using System.Threading;

namespace TtCmd
{
    internal static class Speech
    {
        public static void Say(string text)
        {
            // A closed standard output must not stop the program, as a silent screen reader would not.
            try { Console.WriteLine("[speech] " + (text ?? "").Replace("\r", " ").Replace("\n", " ")); }
            catch (System.IO.IOException) { }
        }

        // The short moment a screen reader takes to announce the newly focused control.
        public static void DelayAfterFocus()
        {
            Thread.Sleep(50);
        }
    }
}
