/*
 * Mixes the speech of registered people into 960-short stereo blocks on a background thread and
 * hands them to a render device started in the constructor. Set registers or updates a person,
 * Write queues their samples, and Run drains the queues every 10 ms, all under one lock on people,
 * so calls from any thread see one consistent set. Samples for an id that was never Set, or was
 * Removed, are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace TtCmd
{
    /// <summary>
    /// Plays panned people apart from the engine: each person's 48 kHz stereo speech is placed
    /// by their side, scaled by their volume and the master volume, mixed every 10 ms and
    /// played on the output device.
    /// </summary>
    internal sealed class Panner : IDisposable
    {
        private sealed class Person
        {
            public float Side, Volume;
            public readonly List<short> Queued = new List<short>();
        }

        /// <summary>
        /// One 10 ms block: 480 frames times two channels, so 960 shorts.
        /// </summary>
        private const int Block = 2 * Mixer.Frames;
        private readonly Dictionary<int, Person> people = new Dictionary<int, Person>();
        private readonly WasapiRender render;
        private readonly Thread thread;
        private volatile bool running = true;
        private volatile float master = 1f;

        public Panner(string deviceId)
        {
            render = new WasapiRender(deviceId, null);
            render.Start();
            thread = new Thread(Run) { IsBackground = true, Name = "Panner" };
            thread.Start();
        }

        public void Set(int userId, float side, float volume)
        {
            lock (people)
            {
                // A new id is added on its first Set; later calls only change its side and volume.
                if (!people.TryGetValue(userId, out Person p))
                    people[userId] = p = new Person();
                p.Side = side;
                p.Volume = volume;
            }
        }

        public bool Has(int userId) { lock (people) return people.ContainsKey(userId); }
        public void Remove(int userId) { lock (people) people.Remove(userId); }
        public void SetMaster(float factor) { master = factor; }

        public void Write(int userId, short[] samples, int count)
        {
            lock (people)
            {
                if (!people.TryGetValue(userId, out Person p))
                    return;
                // An odd count loses its last sample, so the queue stays aligned on left-right
                // pairs.
                p.Queued.AddRange(samples.Take(count - count % 2));
                // At most half a second is held, so a stall cannot build up delay.
                if (p.Queued.Count > 50 * Block)
                    p.Queued.RemoveRange(0, p.Queued.Count - 50 * Block);
            }
        }

        private void Run()
        {
            var clock = Stopwatch.StartNew();
            // Each tick is due at tick times 10 ms from the start, so a late pass is followed by
            // shorter waits and the pace does not drift.
            for (long tick = 1; running; tick++)
            {
                short[] block = null;
                lock (people)
                    if (people.Values.Any(p => p.Queued.Count >= Block))
                    {
                        var sum = new float[Block];
                        foreach (Person p in people.Values)
                        {
                            int n = Math.Min(Block, p.Queued.Count);
                            // For example, a side of 0.5 gives left 0.5 and right 1.
                            Mixer.Balance(p.Side, out float left, out float right);
                            float gain = p.Volume * master;
                            for (int k = 0; k + 1 < n; k += 2)
                            {
                                // Both channels of the speech are heard from the person's side.
                                float v = (p.Queued[k] + p.Queued[k + 1]) * 0.5f * gain;
                                sum[k] += v * left;
                                sum[k + 1] += v * right;
                            }
                            p.Queued.RemoveRange(0, n);
                        }
                        block = sum.Select(Mixer.Clip).ToArray();
                    }
                // The device write happens outside the lock, so Set and Write never wait on it.
                if (block != null)
                    render.Write(block);
                int wait = (int)(tick * 10 - clock.ElapsedMilliseconds);
                if (wait > 0)
                    Thread.Sleep(wait);
            }
        }

        public void Dispose()
        {
            // Run sees running false at its next tick; after at most a second of waiting, the
            // render is disposed anyway.
            running = false;
            thread.Join(1000);
            render.Dispose();
        }
    }
}
