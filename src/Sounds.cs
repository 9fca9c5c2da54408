using System;

namespace TtCmd
{
    /// <summary>
    /// The sound effects: a short cue of notes for each kind of event, made in code and played
    /// at Volume on the output set by SetOutput, and nothing while Enabled() is false.
    /// </summary>
    internal static class Sounds
    {
        public enum Kind
        {
            Broadcast, ChannelMessage, Connected, DirectMessage, DirectMessageSent, Disconnected,
            DownloadFinished, Error, FileRemoved, Join, JoinedChannel, Kicked, Leave, MessageSent,
            Muted, NewFile, TransferFailed, TransferStarted, Unmuted, UploadFinished, UserLoggedIn,
            UserLoggedOut,
        }

        // Each kind's notes, in semitones from A4 (440 Hz), in the order of Kind.
        private static readonly int[][] Cues =
        {
            new[] { 0, 7, 12 }, new[] { 7 }, new[] { 0, 4, 7 }, new[] { 12, 7 }, new[] { 7, 12 }, new[] { 7, 4, 0 },
            new[] { 4, 11 }, new[] { -6, -7 }, new[] { 9, 2 }, new[] { 5, 9 }, new[] { 0, 5, 9 }, new[] { 0, -12 },
            new[] { 9, 5 }, new[] { 14 }, new[] { 4, 0 }, new[] { 2, 9 }, new[] { -2, -5 }, new[] { 2, 4 },
            new[] { 0, 4 }, new[] { 11, 4 }, new[] { 3, 10 }, new[] { 10, 3 },
        };

        public static Func<bool> Enabled = () => true;
        public static Func<int> Volume = () => 50;
        private static volatile string output;
        private static readonly object playing = new object();

        /// <summary>The output device's szDeviceID; null for the default output.</summary>
        public static void SetOutput(string deviceId) { output = deviceId; }

        public static void Play(Kind kind) { Render(Cues[(int)kind], 0); }

        /// <summary>A cue placed from -1 left to 1 right.</summary>
        public static void PlayPan(double position) { Render(new[] { 12 }, (float)position); }

        private static void Render(int[] notes, float pan)
        {
            if (!Enabled())
                return;
            const int noteFrames = Mixer.Rate * 8 / 100;
            var samples = new short[notes.Length * noteFrames * 2];
            // 50 is the normal level, about a quarter of full scale; 100 doubles it.
            float level = 8000f * Math.Max(0, Math.Min(100, Volume())) / 50;
            Mixer.Balance(pan, out float left, out float right);
            for (int n = 0; n < notes.Length; n++)
            {
                double freq = 440 * Math.Pow(2, notes[n] / 12.0);
                for (int f = 0; f < noteFrames; f++)
                {
                    // A quick rise and a fall over the note, so it does not click.
                    double env = Math.Min(1, f / 200.0) * (1 - (double)f / noteFrames);
                    float v = (float)(level * env * Math.Sin(2 * Math.PI * freq * f / Mixer.Rate));
                    int k = (n * noteFrames + f) * 2;
                    samples[k] = Mixer.Clip(v * left);
                    samples[k + 1] = Mixer.Clip(v * right);
                }
            }
            try
            {
                lock (playing)
                    using (var render = new WasapiRender(output, null))
                    {
                        render.Start();
                        render.Write(samples);
                    }
            }
            catch (Exception ex)
            {
                Out.Print("Could not play a sound: " + ex.Message);
            }
        }
    }
}
