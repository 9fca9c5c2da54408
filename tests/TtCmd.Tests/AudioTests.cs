/*
 * Checks the equalizer and reverb on synthetic stereo buffers. A sine tone or a single click is
 * built, run through the processor in place and then measured, with Level reading back how strong
 * one frequency is in one channel.
 */
using System;
using System.Linq;
using Xunit;

namespace TtCmd.Tests
{
    /// <summary>The rules the audio rests on: the equalizer and the reverb.</summary>
    public class AudioTests
    {
        // How strongly frequency f is in one channel of interleaved stereo (its amplitude).
        static double Level(short[] s, int ch, double f)
        {
            // A single-bin Fourier sum: for a sine of amplitude 4000 over whole periods, the
            // magnitude of re and im comes to 4000·n/2, so the factor 2/n gives back 4000.
            double re = 0, im = 0;
            int n = s.Length / 2;
            for (int i = 0; i < n; i++)
            {
                re += s[2 * i + ch] * Math.Cos(2 * Math.PI * f * i / Mixer.Rate);
                im += s[2 * i + ch] * Math.Sin(2 * Math.PI * f * i / Mixer.Rate);
            }
            return 2 * Math.Sqrt(re * re + im * im) / n;
        }

        static short[] Tone(double f, int frames)
        {
            var s = new short[frames * 2];
            for (int i = 0; i < frames; i++)
                s[2 * i] = s[2 * i + 1] = (short)(4000 * Math.Sin(2 * Math.PI * f * i / Mixer.Rate));
            return s;
        }

        [Fact]
        public void EqualizerBandBoostRaisesItsBandOnly()
        {
            var gains = new double[Equalizer.Bands.Length];
            // Only the 1000 Hz band is raised. The bounds expect that tone to come out near four
            // times louder and the 4000 and 250 Hz tones to stay near unchanged.
            gains[Array.IndexOf(Equalizer.Bands, 1000.0)] = 12;
            foreach (var (f, low, high) in new[] { (1000.0, 3.5, 4.5), (4000.0, 0.9, 1.2), (250.0, 0.9, 1.2) })
            {
                var eq = new Equalizer();
                eq.Set(gains);
                short[] s = Tone(f, 9600);
                eq.Process(s);
                // Skipping 9600 shorts drops the first 4800 of the 9600 frames, so the filter has
                // settled before the level is measured.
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
    }
}
