using System;

namespace TtCmd
{
    /// <summary>
    /// Ten peaking filters, one an octave, on 48 kHz stereo blocks. The filter state is kept
    /// between blocks.
    /// </summary>
    internal sealed class Equalizer
    {
        public static readonly double[] Bands = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

        // Per band: b0, b1, b2, a1, a2 (normalized), null for a flat band; null before Set.
        private double[][] coefs;
        // Per band and channel: the two input and two output samples before this one.
        private readonly double[,,] state = new double[10, 2, 4];

        public static string Name(int i)
        {
            return Bands[i] >= 1000 ? $"{Bands[i] / 1000} kHz" : $"{Bands[i]} Hz";
        }

        public void Set(double[] gains)
        {
            var c = new double[Bands.Length][];
            for (int i = 0; i < Bands.Length; i++)
            {
                if (i >= gains.Length || gains[i] == 0)
                    continue;
                // A peaking biquad, one octave wide (Q 1.41).
                double a = Math.Pow(10, gains[i] / 40), w = 2 * Math.PI * Bands[i] / Mixer.Rate;
                double alpha = Math.Sin(w) / (2 * 1.41), cos = Math.Cos(w), a0 = 1 + alpha / a;
                c[i] = new[] { (1 + alpha * a) / a0, -2 * cos / a0, (1 - alpha * a) / a0, -2 * cos / a0, (1 - alpha / a) / a0 };
            }
            coefs = c;
        }

        public void Process(short[] block)
        {
            double[][] c = coefs;
            if (c == null)
                return;
            for (int k = 0; k < block.Length; k++)
            {
                int ch = k & 1;
                double x = block[k];
                for (int b = 0; b < c.Length; b++)
                {
                    if (c[b] == null)
                        continue;
                    double[] f = c[b];
                    double y = f[0] * x + f[1] * state[b, ch, 0] + f[2] * state[b, ch, 1] - f[3] * state[b, ch, 2] - f[4] * state[b, ch, 3];
                    state[b, ch, 1] = state[b, ch, 0];
                    state[b, ch, 0] = x;
                    state[b, ch, 3] = state[b, ch, 2];
                    state[b, ch, 2] = y;
                    x = y;
                }
                block[k] = Mixer.Clip((float)x);
            }
        }
    }

    /// <summary>
    /// A room reverb of eight damped comb filters and four allpass filters per channel. The
    /// character (0 for the plain room) varies the delay lengths.
    /// </summary>
    internal sealed class Reverb
    {
        private static readonly int[] CombLengths = { 1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617 };
        private static readonly int[] AllpassLengths = { 556, 441, 341, 225 };
        private readonly float[][][] combs = new float[2][][], allpasses = new float[2][][];
        private readonly int[][] combPos = new int[2][], allpassPos = new int[2][];
        private readonly float[][] combLow = new float[2][];
        private volatile float feedback, damp, wet1, wet2, dry;

        public Reverb(int character)
        {
            var rng = new Random(character);
            for (int ch = 0; ch < 2; ch++)
            {
                // The right channel's delays are a little longer, which spreads the sound.
                int spread = ch * 23;
                combs[ch] = Array.ConvertAll(CombLengths, n => new float[Length(n + spread, character, rng)]);
                allpasses[ch] = Array.ConvertAll(AllpassLengths, n => new float[Length(n + spread, character, rng)]);
                combPos[ch] = new int[combs[ch].Length];
                allpassPos[ch] = new int[allpasses[ch].Length];
                combLow[ch] = new float[combs[ch].Length];
            }
            Set(50, 50, 30, 100, 100);
        }

        // Lengths are tuned at 44.1 kHz; a character moves each by up to 15 percent.
        private static int Length(int n, int character, Random rng)
        {
            double vary = character == 0 ? 1 : 0.85 + 0.3 * rng.NextDouble();
            return (int)(n * vary * Mixer.Rate / 44100);
        }

        /// <summary>Room size, damping, reverb level, dry level and stereo width, each 0 to 100.</summary>
        public void Set(double room, double damping, double wet, double dryLevel, double width)
        {
            feedback = (float)(0.7 + 0.28 * room / 100);
            damp = (float)(0.4 * damping / 100);
            float w = (float)(3 * wet / 100), wd = (float)(width / 100);
            wet1 = w * (wd / 2 + 0.5f);
            wet2 = w * (1 - wd) / 2;
            dry = (float)(dryLevel / 100);
        }

        public void Process(short[] block)
        {
            float fb = feedback, d = damp, w1 = wet1, w2 = wet2, dr = dry;
            var outs = new float[2];
            for (int k = 0; k + 1 < block.Length; k += 2)
            {
                float input = (block[k] + block[k + 1]) * 0.015f;
                for (int ch = 0; ch < 2; ch++)
                {
                    float sum = 0;
                    for (int i = 0; i < combs[ch].Length; i++)
                    {
                        float[] buf = combs[ch][i];
                        int p = combPos[ch][i];
                        float y = buf[p];
                        combLow[ch][i] = y * (1 - d) + combLow[ch][i] * d;
                        buf[p] = input + combLow[ch][i] * fb;
                        combPos[ch][i] = (p + 1) % buf.Length;
                        sum += y;
                    }
                    for (int i = 0; i < allpasses[ch].Length; i++)
                    {
                        float[] buf = allpasses[ch][i];
                        int p = allpassPos[ch][i];
                        float b = buf[p];
                        buf[p] = sum + b * 0.5f;
                        allpassPos[ch][i] = (p + 1) % buf.Length;
                        sum = b - sum;
                    }
                    outs[ch] = sum;
                }
                float left = block[k], right = block[k + 1];
                block[k] = Mixer.Clip(outs[0] * w1 + outs[1] * w2 + left * dr);
                block[k + 1] = Mixer.Clip(outs[1] * w1 + outs[0] * w2 + right * dr);
            }
        }
    }
}
