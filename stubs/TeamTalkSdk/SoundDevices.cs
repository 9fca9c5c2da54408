// Stand-in for the machine's sound devices, which this machine does not have. Both the SDK
// stand-in (by nDeviceID) and WasapiCapture/WasapiRender (by szDeviceID) open these.
// The devices are listed in devices.txt in Devices.Folder (env TT_SOUND_DIR, else a folder
// under the temp folder), one a line: id;in or out;key;pitch in Hz;name. Editing the file
// plugs and unplugs devices. An input gives a steady tone of its own pitch; an output writes
// what it plays to a WAV file in the same folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace StandIn
{
    public sealed class Device { public int Id; public string Key; public string Name; public bool IsInput; public double Pitch; }

    public static class Devices
    {
        public static string Folder
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("TT_SOUND_DIR");
                string dir = string.IsNullOrEmpty(env) ? Path.Combine(Path.GetTempPath(), "ttcmd-sound") : env;
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string FilePath
        {
            get
            {
                string path = Path.Combine(Folder, "devices.txt");
                if (!File.Exists(path))
                    File.WriteAllText(path, "# id;in or out;key;pitch in Hz;name\n1;out;speakers;0;Speakers\n2;in;microphone;440;Microphone\n3;in;line-in;660;Line in\n");
                return path;
            }
        }

        public static List<Device> List()
        {
            string path = FilePath;
            string[] lines = null;
            // The file may be in the middle of being rewritten by whoever edits it.
            for (int i = 0; lines == null; i++)
            {
                try { lines = File.ReadAllLines(path); }
                catch (IOException) when (i < 5) { Thread.Sleep(50); }
            }
            var list = new List<Device>();
            foreach (string line in lines)
            {
                string[] f = line.Split(new[] { ';' }, 5);
                if (line.TrimStart().StartsWith("#") || f.Length < 5 || !int.TryParse(f[0].Trim(), out int id))
                    continue;
                double.TryParse(f[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double pitch);
                list.Add(new Device { Id = id, IsInput = f[1].Trim() == "in", Key = f[2].Trim(), Pitch = pitch, Name = f[4].Trim() });
            }
            return list;
        }

        public static Device Find(int id) { return List().FirstOrDefault(d => d.Id == id); }
        public static Device Find(string key) { return List().FirstOrDefault(d => d.Key == key); }
        public static int DefaultInput { get { return List().FirstOrDefault(d => d.IsInput)?.Id ?? -1; } }
        public static int DefaultOutput { get { return List().FirstOrDefault(d => !d.IsInput)?.Id ?? -1; } }
    }

    /// <summary>Delivers real-time blocks of the device's steady tone from a background thread.</summary>
    public sealed class Capture : IDisposable
    {
        private readonly Thread thread;
        private volatile bool running = true;

        public Capture(Device d, int sampleRate, int channels, int frames, Action<short[]> onBlock)
        {
            thread = new Thread(() =>
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                long n = 0, blocks = 0;
                while (running)
                {
                    var block = new short[frames * channels];
                    for (int f = 0; f < frames; f++, n++)
                    {
                        short v = (short)(8000 * Math.Sin(2 * Math.PI * d.Pitch * n / sampleRate));
                        for (int c = 0; c < channels; c++)
                            block[f * channels + c] = v;
                    }
                    onBlock(block);
                    blocks++;
                    int wait = (int)(blocks * 1000L * frames / sampleRate - clock.ElapsedMilliseconds);
                    if (wait > 0)
                        Thread.Sleep(wait);
                }
            }) { IsBackground = true, Name = "Capture " + d.Name };
            thread.Start();
        }

        public void Dispose()
        {
            running = false;
            if (Thread.CurrentThread != thread)
                thread.Join(1000);
        }
    }

    /// <summary>Writes what it plays to a new WAV file in Devices.Folder.</summary>
    public sealed class Playback : IDisposable
    {
        private static int counter;
        private readonly FileStream file;
        private readonly int channels;
        private long bytes;

        public Playback(Device d, int sampleRate, int channels)
        {
            this.channels = channels;
            string name = new string(d.Key.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
            Path = System.IO.Path.Combine(Devices.Folder,
                string.Format("{0}-{1:yyyyMMdd-HHmmss}-{2}.wav", name, DateTime.Now, Interlocked.Increment(ref counter)));
            file = new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.Read);
            var w = new BinaryWriter(file, Encoding.ASCII, true);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(sampleRate);
            w.Write(sampleRate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(0);
            w.Flush();
            file.Flush();
        }

        public string Path { get; }

        public void Write(short[] samples, int count)
        {
            lock (file)
            {
                if (!file.CanWrite)
                    return;
                // Whole frames only, so the data stays aligned.
                count -= count % channels;
                var buf = new byte[count * 2];
                Buffer.BlockCopy(samples, 0, buf, 0, buf.Length);
                file.Seek(0, SeekOrigin.End);
                file.Write(buf, 0, buf.Length);
                bytes += buf.Length;
                // The header sizes are kept current, so the file is valid whenever it is read.
                file.Seek(4, SeekOrigin.Begin);
                file.Write(BitConverter.GetBytes((int)(36 + bytes)), 0, 4);
                file.Seek(40, SeekOrigin.Begin);
                file.Write(BitConverter.GetBytes((int)bytes), 0, 4);
                file.Flush();
            }
        }

        public void Dispose()
        {
            lock (file)
                file.Dispose();
        }
    }
}
