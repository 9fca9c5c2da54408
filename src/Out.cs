using System;

namespace TtCmd
{
    // Every line the program shows goes through here; Main points the sinks at the window.
    internal static class Out
    {
        public static Action<string> Sink, QuietSink;
        private static readonly object gate = new object();

        // Called from every thread; the lock keeps lines whole and in order.
        public static void Print(string line)
        {
            lock (gate) Sink?.Invoke(line);
        }
    }
}
