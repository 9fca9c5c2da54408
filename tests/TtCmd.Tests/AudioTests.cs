using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TtCmd.Tests
{
    /// <summary>The rules the audio rests on, each in a fresh folder of stand-in sound devices.</summary>
    public class AudioTests : IDisposable
    {
        readonly string oldFolder = Environment.GetEnvironmentVariable("TT_SOUND_DIR");
        readonly string folder = Path.Combine(Path.GetTempPath(), "ttcmd-audio-" + Guid.NewGuid().ToString("N"));

        public AudioTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("TT_SOUND_DIR", folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TT_SOUND_DIR", oldFolder);
            Directory.Delete(folder, true);
        }

        // How strongly frequency f is in one channel of interleaved stereo (its amplitude).
        static double Level(short[] s, int ch, double f)
        {
            double re = 0, im = 0;
            int n = s.Length / 2;
            for (int i = 0; i < n; i++)
            {
                re += s[2 * i + ch] * Math.Cos(2 * Math.PI * f * i / 48000);
                im += s[2 * i + ch] * Math.Sin(2 * Math.PI * f * i / 48000);
            }
            return 2 * Math.Sqrt(re * re + im * im) / n;
        }

        static short[] Tone(double f, int frames)
        {
            var s = new short[frames * 2];
            for (int i = 0; i < frames; i++)
                s[2 * i] = s[2 * i + 1] = (short)(4000 * Math.Sin(2 * Math.PI * f * i / 48000));
            return s;
        }

        // Microphone at 440 Hz, Line in at 660 Hz: the blocks a mixer delivers in 400 ms, after the first few.
        static short[] Mix(Action<Mixer> setup, params string[] inputs)
        {
            var blocks = new List<short[]>();
            using (var m = new Mixer(inputs.Select(i => (i, false)).ToList(), b => { lock (blocks) blocks.Add(b); }))
            {
                setup(m);
                m.Start();
                Thread.Sleep(400);
            }
            Assert.All(blocks, b => Assert.Equal(960, b.Length));
            return blocks.Skip(3).SelectMany(b => b).ToArray();
        }

        [Fact]
        public void MutedInputIsSilentWhileTheOtherGoesOn()
        {
            short[] mix = Mix(m => m.Gains[0] = 0, "microphone", "line-in");
            Assert.True(Level(mix, 0, 440) < 50);
            Assert.True(Level(mix, 0, 660) > 4000);
        }

        [Fact]
        public void PanToOneSideLeavesTheOtherSilent()
        {
            short[] mix = Mix(m => m.Pan[0] = -1, "microphone");
            Assert.True(Level(mix, 0, 440) > 4000);
            Assert.True(Enumerable.Range(0, mix.Length / 2).All(i => mix[2 * i + 1] == 0));
        }

        [Fact]
        public void EqualizerBandBoostRaisesItsBandOnly()
        {
            var gains = new double[Equalizer.Bands.Length];
            gains[Array.IndexOf(Equalizer.Bands, 1000.0)] = 12;
            foreach (var (f, low, high) in new[] { (1000.0, 3.5, 4.5), (4000.0, 0.9, 1.2), (250.0, 0.9, 1.2) })
            {
                var eq = new Equalizer();
                eq.Set(gains);
                short[] s = Tone(f, 9600);
                eq.Process(s);
                double ratio = Level(s.Skip(9600).ToArray(), 0, f) / 4000;
                Assert.InRange(ratio, low, high);
            }
        }

        [Fact]
        public void ReverbLeavesATailAfterAClick()
        {
            var s = new short[48000];
            s[0] = s[1] = 20000;
            new Reverb(0).Process(s);
            Assert.Contains(s.Skip(9600), v => Math.Abs(v) > 20);
        }

        [Fact]
        public void PannedPersonIsHeardOnTheirSide()
        {
            using (var p = new Panner(null))
            {
                p.Set(5, 1f, 1f);
                for (int i = 0; i < 10; i++)
                {
                    p.Write(5, Tone(300, 960), 1920);
                    Thread.Sleep(20);
                }
                Thread.Sleep(100);
            }
            byte[] wav = File.ReadAllBytes(Directory.GetFiles(folder, "*.wav").Single());
            var s = new short[(wav.Length - 44) / 2];
            Buffer.BlockCopy(wav, 44, s, 0, s.Length * 2);
            Assert.Equal(s.Length * 2, BitConverter.ToInt32(wav, 40));
            Assert.True(Level(s, 1, 300) > 2000);
            Assert.True(Enumerable.Range(0, s.Length / 2).All(i => s[2 * i] == 0));
        }

        [Fact]
        public void SoundsOffPlaysNothing()
        {
            Func<bool> old = Sounds.Enabled;
            try
            {
                Sounds.Enabled = () => false;
                Sounds.Play(Sounds.Kind.Join);
                Sounds.PlayPan(1);
                Assert.Empty(Directory.GetFiles(folder, "*.wav"));
                Sounds.Enabled = () => true;
                Sounds.Play(Sounds.Kind.Join);
                Assert.Single(Directory.GetFiles(folder, "*.wav"));
            }
            finally
            {
                Sounds.Enabled = old;
            }
        }
    }
}
