using System;
using System.Collections.Generic;
using System.Linq;

namespace TtCmd
{
    /// <summary>
    /// Captures several inputs and mixes them into 48 kHz stereo blocks of 480 frames (960
    /// shorts). Input i's block runs through PreProcess[i], is scaled by Gains[i] (0 mutes it
    /// while keeping it in the mix) and placed by Pan[i] (-1 left to 1 right). The first input
    /// paces the mix; the block goes to the output while Active says so (null: always).
    /// </summary>
    internal sealed class Mixer : IDisposable
    {
        public const int Frames = 480, Rate = 48000;
        public readonly float[] Gains, Pan;
        public readonly Action<short[]>[] PreProcess;
        public Func<bool> Active;

        private readonly IList<(string id, bool loopback)> inputs;
        private readonly Action<short[]> output;
        private readonly List<WasapiCapture> captures = new List<WasapiCapture>();
        private readonly List<float>[] pending, mixed;
        private readonly double[] position;
        private readonly object sync = new object();

        public Mixer(IList<(string, bool)> inputs, Action<short[]> output)
        {
            this.inputs = inputs;
            this.output = output;
            int n = inputs.Count;
            Gains = Enumerable.Repeat(1f, n).ToArray();
            Pan = new float[n];
            PreProcess = new Action<short[]>[n];
            pending = Enumerable.Range(0, n).Select(_ => new List<float>()).ToArray();
            mixed = Enumerable.Range(0, n).Select(_ => new List<float>()).ToArray();
            position = new double[n];
        }

        /// <summary>Left and right factors for a side from -1 left to 1 right; the far side fades to silence.</summary>
        public static void Balance(float pan, out float left, out float right)
        {
            pan = Math.Max(-1f, Math.Min(1f, pan));
            left = pan > 0 ? 1 - pan : 1;
            right = pan < 0 ? 1 + pan : 1;
        }

        public void Start()
        {
            for (int i = 0; i < inputs.Count; i++)
            {
                int slot = i;
                WasapiCapture c = null;
                c = new WasapiCapture(inputs[i].id, inputs[i].loopback, data => Receive(slot, c, data));
                captures.Add(c);
            }
            foreach (WasapiCapture c in captures)
                c.Start();
        }

        private void Receive(int slot, WasapiCapture from, short[] data)
        {
            lock (sync)
            {
                // The device's frames become stereo, then are resampled to 48 kHz by linear
                // interpolation, keeping the position between blocks.
                List<float> src = pending[slot], dst = mixed[slot];
                int ch = from.Channels;
                for (int i = 0; i + ch <= data.Length; i += ch)
                {
                    src.Add(data[i]);
                    src.Add(data[ch > 1 ? i + 1 : i]);
                }
                double step = (double)from.SampleRate / Rate, pos = position[slot];
                for (; (int)pos + 1 < src.Count / 2; pos += step)
                {
                    int k = (int)pos * 2;
                    float f = (float)(pos - (int)pos);
                    dst.Add(src[k] + (src[k + 2] - src[k]) * f);
                    dst.Add(src[k + 1] + (src[k + 3] - src[k + 1]) * f);
                }
                src.RemoveRange(0, (int)pos * 2);
                position[slot] = pos - (int)pos;
                // Other inputs may not run ahead by more than a few blocks. A block is mixed
                // once every input has one, or without the late ones when the first is four
                // blocks ahead, so a late capture leaves no gap.
                if (slot != 0 && dst.Count > 16 * Frames)
                    dst.RemoveRange(0, dst.Count - 8 * Frames);
                while (mixed[0].Count >= 8 * Frames || mixed[0].Count >= 2 * Frames && mixed.All(m => m.Count >= 2 * Frames))
                    Mix();
            }
        }

        private void Mix()
        {
            bool active = Active == null || Active();
            var sum = new float[2 * Frames];
            var block = new short[2 * Frames];
            for (int i = 0; i < mixed.Length; i++)
            {
                int n = Math.Min(block.Length, mixed[i].Count);
                if (active)
                {
                    Array.Clear(block, 0, block.Length);
                    for (int k = 0; k < n; k++)
                        block[k] = Clip(mixed[i][k]);
                    PreProcess[i]?.Invoke(block);
                    Balance(Pan[i], out float left, out float right);
                    for (int k = 0; k < block.Length; k += 2)
                    {
                        sum[k] += block[k] * Gains[i] * left;
                        sum[k + 1] += block[k + 1] * Gains[i] * right;
                    }
                }
                mixed[i].RemoveRange(0, n);
            }
            if (!active)
                return;
            var result = new short[sum.Length];
            for (int k = 0; k < sum.Length; k++)
                result[k] = Clip(sum[k]);
            output(result);
        }

        public static short Clip(float v)
        {
            return (short)(v > short.MaxValue ? short.MaxValue : v < short.MinValue ? short.MinValue : v);
        }

        public void Dispose()
        {
            foreach (WasapiCapture c in captures)
                c.Dispose();
            captures.Clear();
        }
    }
}
