/*
 * Checks sound devices, muting, volumes, voice processing and event sounds by reading what each
 * output writes. Each test gets a new folder holding a device list, and TT_SOUND_DIR points there
 * until Dispose restores the old value. Outputs write growing WAV files, named after the output,
 * into that folder. Heard and NewSound read these files as 48 kHz interleaved stereo, and Level
 * measures how strong one tone is in one channel. Most tests connect the program as admin, add
 * bob's account and bring bob in on a second Session that hears on Other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TtCmd.Tests
{
    /// <summary>
    /// The audio features against the server stand-in, each test with a fresh folder of
    /// stand-in sound devices: Speakers, where the program plays, Microphone (440 Hz), Line in
    /// (660 Hz) and Other, where a second person hears.
    /// </summary>
    public class AudioJobTests : IClassFixture<ServerFixture>, IDisposable
    {
        /// <summary>
        /// Each line is one device: in or out, the id that settings refer to (other, line-in), the
        /// tone an input gives, and the name shown.
        /// </summary>
        const string Devices = "1;out;speakers;0;Speakers\n2;in;microphone;440;Microphone\n3;in;line-in;660;Line in\n4;out;other;0;Other\n";
        readonly ServerFixture server;
        /// <summary>
        /// Kept so Dispose can put back the folder App's static constructor set.
        /// </summary>
        readonly string oldFolder = Environment.GetEnvironmentVariable("TT_SOUND_DIR");
        readonly string folder = Path.Combine(App.Root, "sound-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A suffix from TickCount, because each test adds bob's account on the same server and a
        /// repeated name would clash.
        /// </summary>
        readonly string bob = "bob" + Environment.TickCount % 100000;
        /// <summary>
        /// Every Session made by Bob, disposed in Dispose.
        /// </summary>
        readonly List<Session> others = new List<Session>();
        Thread program;

        public AudioJobTests(ServerFixture server)
        {
            this.server = server;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "devices.txt"), Devices);
            // Set before the program starts, so it opens the devices in this folder.
            Environment.SetEnvironmentVariable("TT_SOUND_DIR", folder);
        }

        public void Dispose()
        {
            foreach (Session s in others)
                s.Dispose();
            if (program != null)
                App.Stop(program);
            Sounds.SetOutput(null);
            Environment.SetEnvironmentVariable("TT_SOUND_DIR", oldFolder);
        }

        /// <summary>The program connected as admin, which adds bob's account.</summary>
        void Connect()
        {
            program = App.Connect(server);
            App.Type("/addaccount " + bob + " pass");
            App.Wait("Added account " + bob);
        }

        /// <summary>bob joins the program's channel; he hears on Other and, if he talks, sends Line in.</summary>
        Session Bob(bool talks = false)
        {
            var c = new SecureConfig(Path.Combine(App.Root, Guid.NewGuid().ToString("N")), "x");
            c.Settings["output_device_id"] = "other";
            c.Settings["input_device_id"] = "line-in";
            c.Settings["mic_enabled"] = talks;
            c.Save();
            var s = new Session(c, App.Server(server, bob, "pass", "/"));
            others.Add(s);
            // Audio starts before Open, so bob hears and sends from the moment he joins.
            s.InitAudio();
            Assert.True(s.Open());
            // Waits for the program's own report, so bob is in the channel before any sound is
            // measured.
            App.Wait(bob + " joined the channel");
            return s;
        }

        static short[] Read(string file, long from)
        {
            // FileShare.ReadWrite, because playback is still writing the file.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(from, SeekOrigin.Begin);
                // Rounds the length down to whole stereo frames of 4 bytes, dropping a frame that
                // is only half written. From 44 with a length of 1046: 1002 / 4 * 4 = 1000 bytes,
                // giving 500 samples.
                byte[] bytes = new BinaryReader(fs).ReadBytes((int)(fs.Length - from) / 4 * 4);
                var s = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, s, 0, bytes.Length);
                return s;
            }
        }

        /// <summary>
        /// What the WAV file of the named output that grows most gets over 400 ms, once what
        /// was on its way has played: interleaved stereo, empty when nothing plays there.
        /// </summary>
        short[] Heard(string output)
        {
            // Lets sound that was already queued play out, so the window measures the new state.
            Thread.Sleep(300);
            var before = Directory.GetFiles(folder, output + "-*.wav").ToDictionary(f => f, f => new FileInfo(f).Length);
            Thread.Sleep(400);
            // A file that is new since the snapshot is counted from byte 44, past its WAV header.
            // At 48 kHz stereo, 400 ms is about 38400 samples.
            var grown = Directory.GetFiles(folder, output + "-*.wav").Select(f => (file: f, from: before.TryGetValue(f, out long b) ? b : 44))
                .OrderByDescending(x => new FileInfo(x.file).Length - x.from).FirstOrDefault();
            // Returns empty when no file grew; Level gives 0 for empty input, which the tests
            // treat as silence.
            return grown.file == null ? new short[0] : Read(grown.file, grown.from);
        }

        /// <summary>Waits for a new sound on Speakers, not among before, whose first note is f; returns it.</summary>
        short[] NewSound(string[] before, double f)
        {
            // Polls up to 100 times at 50 ms, about 5 seconds, and only looks at files that were
            // not there before.
            for (int i = 0; i < 100; i++, Thread.Sleep(50))
                foreach (string file in Directory.GetFiles(folder, "speakers-*.wav").Except(before))
                {
                    short[] s = Read(file, 44);
                    // 7680 samples are 3840 frames, the first 80 ms at 48 kHz; f must be clearly
                    // present in the left channel there.
                    if (s.Length >= 7680 && Level(s.Take(7680).ToArray(), 0, f) > 2000)
                        return s;
                }
            throw new Xunit.Sdk.XunitException("No sound starting at " + f + " Hz.");
        }

        /// <summary>How strongly frequency f is in one channel (0 left, 1 right): its amplitude.</summary>
        static double Level(short[] s, int ch, double f)
        {
            double re = 0, im = 0;
            int n = s.Length / 2;
            for (int i = 0; i < n; i++)
            {
                // Correlates one channel with a cosine and a sine at f, treating the samples as 48
                // kHz frames.
                re += s[2 * i + ch] * Math.Cos(2 * Math.PI * f * i / 48000);
                im += s[2 * i + ch] * Math.Sin(2 * Math.PI * f * i / 48000);
            }
            // For a sine of amplitude A, the sums come to about A·n/2, so 2·|sum|/n gives back A.
            // A tone at 8000 measures about 8000.
            return n == 0 ? 0 : 2 * Math.Sqrt(re * re + im * im) / n;
        }

        /// <summary>
        /// Odd indexes of the interleaved stereo are the right channel.
        /// </summary>
        static IEnumerable<short> Right(short[] s) { return s.Where((v, i) => i % 2 == 1); }

        [Fact]
        public void DevicesFollowTheCommandsTheMenuAndPlugging()
        {
            // Starts the device watcher before connecting; it reads devices.txt every 250 ms and
            // reports each change.
            App.Call("WatchDevices");
            Connect();
            Bob();
            App.Type("/input1 line");
            App.Wait("Input 1: Line in");
            short[] s = Heard("other");
            // Only Line in is sent; the microphone tone must be almost absent.
            Assert.True(Level(s, 0, 660) > 7000 && Level(s, 0, 440) < 100);
            App.Type("/audio");
            App.Pick("Input 2");
            App.Pick("Microphone", "Input 2");
            App.Wait("Input 2: Microphone");
            s = Heard("other");
            // Both inputs are now mixed into what bob hears.
            Assert.True(Level(s, 0, 660) > 7000 && Level(s, 0, 440) > 7000);
            // Rewriting the list without the microphone is how an unplug happens here.
            File.WriteAllText(Path.Combine(folder, "devices.txt"), Devices.Replace("2;in;microphone;440;Microphone\n", ""));
            App.Wait("Input 2 is unplugged.");
            App.Wait("Sound devices changed.");
            s = Heard("other");
            Assert.True(Level(s, 0, 660) > 7000 && Level(s, 0, 440) < 100);
            // Answers the open prompt with null before the next command is typed.
            App.Type(null);
            App.Type("/audio");
            Assert.Equal("Audio Settings", App.Prompt());
            Assert.Contains(App.Items(), i => i.Text == "Input 2: unplugged");
            // Restoring the list plugs the microphone back, and Input 2 is heard again.
            File.WriteAllText(Path.Combine(folder, "devices.txt"), Devices);
            App.Wait("Sound devices changed.");
            Assert.True(Level(Heard("other"), 0, 440) > 7000);
        }

        [Fact]
        public void MutingSilencesWhatTheOtherSideHearsAndMasterMuteWhatIHear()
        {
            Connect();
            Bob(talks: true);
            App.Type("/input2 line");
            App.Wait("Input 2: Line in");
            // Input 1 is the microphone at 440 Hz, and Input 2 is now Line in at 660 Hz.
            App.Type("/mute 1");
            App.Wait("Input 1 muted.");
            short[] s = Heard("other");
            Assert.True(Level(s, 0, 440) < 100 && Level(s, 0, 660) > 7000);
            App.Type("/mute");
            App.Wait("Muted.");
            // With everything muted nothing is sent, so no file grows.
            Assert.Empty(Heard("other"));
            App.Type("/unmute");
            App.Wait("Unmuted.");
            s = Heard("other");
            Assert.True(Level(s, 0, 440) > 7000 && Level(s, 0, 660) > 7000);
            Assert.True(Level(Heard("speakers"), 0, 660) > 7000);
            App.Type("/mm");
            App.Wait("Master volume muted.");
            // Master mute still plays to Speakers, but only zeros.
            s = Heard("speakers");
            Assert.True(s.Length > 0 && s.All(v => v == 0));
        }

        [Fact]
        public void VolumesScaleWhatIsSentAndWhatIsHeard()
        {
            Connect();
            Bob(talks: true);
            App.Type("/mc 25");
            App.Wait("Both inputs volume 25");
            // At volume 25 the microphone arrives near 4000; the range allows about 5% either way.
            Assert.InRange(Level(Heard("other"), 0, 440), 3800, 4200);
            App.Type("/audio");
            App.Pick("Output volume");
            App.Type("50", "Output volume");
            App.Wait("Output volume 50%");
            // Output volume 50 brings bob's Line in down to the same range on Speakers.
            Assert.InRange(Level(Heard("speakers"), 0, 660), 3800, 4200);
        }

        [Fact]
        public void HearingMyselfThreeWays()
        {
            program = App.Connect(server);
            // What is sent is at half; what each input gives is not.
            App.Type("/mc 25");
            App.Wait("Both inputs volume 25");
            App.Type("/hearmyself");
            App.Pick("Input 1");
            App.Wait("Hear input 1 on.");
            // Input 1 is heard locally at about 8000, twice what is sent.
            Assert.InRange(Level(Heard("speakers"), 0, 440), 7800, 8200);
            App.Pick("Hear through");
            // Each pick of Hear through switches to the next mode, and the second pass below uses
            // the server mode.
            App.Wait("Hear through this PC, as sent");
            App.Pick("Hear myself");
            App.Wait("Hear myself on.");
            Assert.InRange(Level(Heard("speakers"), 0, 440), 3800, 4200);
            App.Pick("Hear through");
            App.Wait("Hear through the server.");
            App.Pick("Hear myself");
            App.Wait("Hear myself on.");
            Assert.InRange(Level(Heard("speakers"), 0, 440), 3800, 4200);
        }

        [Fact]
        public void GainPanningTheEqualizerAndReverbShapeWhatIsSent()
        {
            Connect();
            Bob();
            App.Type("/mc 10");
            App.Wait("Both inputs volume 10");
            App.Type("/audio");
            App.Pick("Voice processing");
            App.Pick("Automatic gain");
            App.Wait("Automatic gain on.");
            // The quiet mic (1600) is brought up toward the engine's level.
            Assert.True(Level(Heard("other"), 0, 440) > 4000);
            App.Pick("Automatic gain");
            App.Type("/mc 50");
            App.Wait("Both inputs volume 50");
            App.Pick("Panning");
            App.Pick("Input 1");
            App.Type("-100", "Input 1 position");
            App.Wait("Input 1 100 left.");
            short[] s = Heard("other");
            // Fully left: the right channel is all zeros.
            Assert.True(Level(s, 0, 440) > 7000 && Right(s).All(v => v == 0));
            App.Type(null);
            App.Pick("Equalizer");
            App.Pick("Equalizer: off");
            App.Wait("Equalizer on.");
            App.Pick("500 Hz");
            App.Type("-12", "500 Hz");
            App.Wait("500 Hz -12 dB.");
            // A cut of -12 dB at 500 Hz takes the 440 Hz tone from above 7000 down into this
            // range.
            Assert.InRange(Level(Heard("other"), 0, 440), 1000, 3000);
            App.Type(null);
            App.Pick("Reverb");
            App.Pick("Reverb: off");
            App.Wait("Reverb on.");
            // The room's sound reaches the right, where the panned voice does not.
            Assert.Contains(Right(Heard("other")), v => Math.Abs(v) > 100);
        }

        [Fact]
        public void EventsPlayTheirSoundsAndAPlacedPersonIsHeardOnTheirSide()
        {
            Connect();
            string[] before = Directory.GetFiles(folder, "speakers-*.wav");
            Bob(talks: true);
            // The join sound: 587 Hz, then 740 Hz.
            short[] join = NewSound(before, 587.33);
            // The second 80 ms slice, samples 7680 to 15360, must carry the join sound's second
            // note.
            Assert.True(Level(join.Skip(7680).Take(7680).ToArray(), 0, 739.99) > 2000);
            before = Directory.GetFiles(folder, "speakers-*.wav");
            App.Type("/userpan " + bob + " -100");
            App.Wait(bob + " 100 left.");
            // Changing bob's position plays a sound at 880 Hz, and it is placed fully left too.
            short[] pan = NewSound(before, 880);
            Assert.True(Right(pan).All(v => v == 0));
            short[] s = Heard("speakers");
            // bob's Line in voice is now heard only in the left channel.
            Assert.True(Level(s, 0, 660) > 7000 && Right(s).All(v => v == 0));
        }
    }
}
