// Stand-in for capture and playback through the Windows audio session API (WASAPI) and its
// device change notifications. It opens the stand-in sound devices (StandIn.Devices) by their
// szDeviceID key; see stubs/TeamTalkSdk/SoundDevices.cs.
using System;
using System.IO;

namespace TtCmd
{
    /// <summary>Captures from an input in the device's own format: 44.1 kHz mono, 10 ms blocks.</summary>
    internal sealed class WasapiCapture : IDisposable
    {
        public readonly int SampleRate = 44100, Channels = 1;
        private readonly StandIn.Device device;
        private readonly Action<short[]> onBlock;
        private StandIn.Capture capture;

        public WasapiCapture(string deviceId, bool loopback, Action<short[]> onBlock)
        {
            device = StandIn.Devices.Find(deviceId);
            if (device == null)
                throw new InvalidOperationException("The device " + deviceId + " is not plugged in.");
            this.onBlock = onBlock;
        }

        public void Start()
        {
            capture = new StandIn.Capture(device, SampleRate, Channels, SampleRate / 100, onBlock);
        }

        public void Dispose()
        {
            capture?.Dispose();
        }

        /// <summary>
        /// Calls back when sound devices are plugged in or unplugged: the devices file is read
        /// four times a second and each change in it is told.
        /// </summary>
        public sealed class DeviceWatcher
        {
            private readonly System.Threading.Timer timer;
            private string last;

            public DeviceWatcher(Action changed)
            {
                string path = StandIn.Devices.FilePath;
                last = Read(path);
                timer = new System.Threading.Timer(_ =>
                {
                    string now = Read(path);
                    if (now == null || now == last)
                        return;
                    last = now;
                    changed();
                }, null, 250, 250);
            }

            private static string Read(string path)
            {
                try { return File.ReadAllText(path); }
                catch (IOException) { return null; }
            }
        }
    }

    /// <summary>Plays 48 kHz stereo on an output; null is the default output.</summary>
    internal sealed class WasapiRender : IDisposable
    {
        private readonly StandIn.Device device;
        private StandIn.Playback playback;

        public WasapiRender(string deviceId, object second)
        {
            device = deviceId == null ? StandIn.Devices.Find(StandIn.Devices.DefaultOutput) : StandIn.Devices.Find(deviceId);
            if (device == null || device.IsInput)
                throw new InvalidOperationException("The output device is not plugged in.");
        }

        public void Start()
        {
            playback = new StandIn.Playback(device, Mixer.Rate, 2);
        }

        public void Write(short[] samples, int count)
        {
            playback?.Write(samples, count);
        }

        public void Write(short[] samples)
        {
            Write(samples, samples.Length);
        }

        public void Dispose()
        {
            playback?.Dispose();
        }
    }
}
