using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BearWare;

namespace TtCmd
{
    /// <summary>
    /// A TeamTalk client connection, and the state that belongs with it.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// Either the instance passed to the constructor or one created there; Dispose disposes it
        /// either way, so a passed-in instance belongs to this session afterwards.
        /// </summary>
        public readonly TeamTalk5Pro Tt;

        private readonly SecureConfig config;
        private readonly string serverName, host, username, password;
        private readonly int tcpPort, udpPort;
        private readonly bool encrypted;
        private readonly string autoJoin, autoJoinPw;
        private readonly JObj server;
        private readonly Thread eventThread;
        /// <summary>
        /// Connect waits on this for up to ten seconds; the event thread sets it on a connect
        /// success or failure, and Dispose sets it so a pending wait ends at once.
        /// </summary>
        private readonly ManualResetEventSlim connectDone = new ManualResetEventSlim();
        /// <summary>
        /// Login waits on this; it is set by the success of the login command, by any command error
        /// while not yet logged in, and by Dispose.
        /// </summary>
        private readonly ManualResetEventSlim loginDone = new ManualResetEventSlim();
        /// <summary>
        /// Cleared only by Dispose; the event loop, the reconnect and retry threads, the mixer's
        /// Active check and the delayed send confirmation all stop on it.
        /// </summary>
        private volatile bool running = true;
        /// <summary>
        /// Outcomes written by the event thread and read only after the matching reset event is
        /// set.
        /// </summary>
        private volatile bool connectOk, loginOk;
        private string pendingJoinPw = "";
        private string lastChannelPw = "";
        /// <summary>
        /// Set by Join before the join is sent, then completed by the event thread: true when this
        /// client lands in pendingJoinId, false on an error for joinCmd.
        /// </summary>
        private TaskCompletionSource<bool> joinResult;
        /// <summary>
        /// The channel and password of the latest join request; the join event compares against
        /// them to decide which password to remember.
        /// </summary>
        private int pendingJoinId;
        private int lastChannelId;
        /// <summary>
        /// Set when the connection is given up: auto-reconnect is off, or was turned off while
        /// retrying; Open clears it.
        /// </summary>
        public volatile bool Lost;
        /// <summary>
        /// Keeps a second connection-lost event from starting another reconnect thread while one
        /// runs; the thread clears it when it ends.
        /// </summary>
        private volatile bool reconnecting;
        public bool Muted;
        private Mixer mixer;
        /// <summary>
        /// True while mixed audio should reach the engine; SendMixed drops blocks and the mixer's
        /// Active callback reports false while it is off.
        /// </summary>
        private volatile bool mixerSending;
        /// <summary>
        /// Incremented each time mixed transmission is switched on, so inserted blocks start a
        /// fresh stream and SendMixed prebuffers again.
        /// </summary>
        private volatile int mixerStreamId;
        /// <summary>
        /// Blocks held back at the start of a stream; only touched from SendMixed.
        /// </summary>
        private readonly List<short[]> prebuffer = new List<short[]>();
        /// <summary>
        /// The stream id whose prebuffer has already been flushed; -1 matches no stream, so the
        /// first block of any stream is buffered.
        /// </summary>
        private int prebufferStream = -1;
        /// <summary>
        /// The stream id the held blocks belong to; when the id changes before the flush, the held
        /// blocks are dropped.
        /// </summary>
        private int prebufferFor = -1;
        private const int PrebufferBlocks = 2;
        /// <summary>
        /// The engine's native instance handle, read by reflection in StartMixer; zero until then,
        /// and EndInsertedAudio does nothing while it is zero.
        /// </summary>
        private IntPtr ttInst;
        /// <summary>
        /// "all" or an input position; read on the mixer threads for every block, so a change takes
        /// effect without rebuilding the hooks.
        /// </summary>
        private volatile string eqTarget = "all";
        private volatile string reverbTarget = "all";
        private Equalizer equalizer;
        private Reverb reverb;
        private int reverbCharacter;
        /// <summary>
        /// The devices chosen by InitAudio; the monitor and the panner open their renderer on
        /// openOutput's device id, null when no output was found.
        /// </summary>
        private SoundDevice? openOutput, openIn1, openIn2;
        /// <summary>
        /// For each monitor mixer slot, the input position it plays, in the order its devices were
        /// added.
        /// </summary>
        private int[] monitorInputs = new int[0];
        private Mixer monitor;
        private WasapiRender monitorOut;
        /// <summary>
        /// True while the engine delivers this client's transmitted voice blocks for local
        /// playback; the event thread checks it before writing them.
        /// </summary>
        private volatile bool sentMonitor;
        /// <summary>
        /// Whether this client is currently subscribed to its own voice, so ApplyServerEcho
        /// subscribes or unsubscribes only on a change.
        /// </summary>
        private bool serverEcho;
        /// <summary>
        /// Indexed by input position, 1 or 2; a muted position gets zero gain in the mixer and does
        /// not count toward transmitting.
        /// </summary>
        public readonly bool[] InputMuted = new bool[3];
        /// <summary>
        /// Normalized channel messages sent but not yet confirmed; a list, so an identical message
        /// sent twice needs two confirmations.
        /// </summary>
        private readonly List<string> awaitingEcho = new List<string>();
        /// <summary>
        /// Id of the login command, compared with the source of each CMD_SUCCESS under the waits
        /// lock.
        /// </summary>
        private int loginCmd;
        /// <summary>
        /// False from each login until its command succeeds; join, leave, login and file
        /// announcements are suppressed while false.
        /// </summary>
        private volatile bool synced;
        /// <summary>
        /// Id of the latest join command, -1 before any; an error carrying this id fails Join.
        /// </summary>
        private volatile int joinCmd = -1;
        /// <summary>
        /// For each mixer slot, the input position (1 or 2) it captures; slots follow StartMixer's
        /// order, not the positions.
        /// </summary>
        private int[] mixerInputs = new int[0];
        private Thread reconnectThread;
        /// <summary>
        /// Playback gain and reusable buffer for the sent-audio monitor, both used on the event
        /// thread.
        /// </summary>
        private float sentGain = 1f;
        private short[] sentBuf = new short[0];
        /// <summary>
        /// Non-null only while ListAccounts waits; the event thread appends to it under the waits
        /// lock.
        /// </summary>
        private List<UserAccount> collectingAccounts;
        /// <summary>
        /// Sender of the latest direct message, set on the event thread.
        /// </summary>
        public volatile int LastDmFrom;
        public string LastDmUsername = "";
        private List<BannedUser> collectingBans;
        private Panner panner;
        /// <summary>
        /// Guards panner and every write to it, so the event thread never writes into a panner
        /// being disposed or replaced.
        /// </summary>
        private readonly object panLock = new object();
        private volatile bool outputMuted;
        /// <summary>
        /// Reusable buffer for one panned user's block, grown to the largest block seen; only used
        /// on the event thread.
        /// </summary>
        private short[] panBuf = new short[0];

        /// <summary>
        /// Raised from the event thread or the reconnect thread when the connection is given up.
        /// </summary>
        public event Action ConnectionLost;
        public event Action<TextMsgType, int, string> TextReceived;
        public event Action<FileTransfer> FileTransferChanged;
        /// <summary>Every raw event, before it is interpreted. Used by the macros.</summary>
        public event Action<TTMessage> RawEvent;

        /// <summary>
        /// Unfinished multi-piece text messages, keyed by sender, message type and channel; only
        /// used on the event thread.
        /// </summary>
        private readonly Dictionary<string, System.Text.StringBuilder> partial = new Dictionary<string, System.Text.StringBuilder>();
        /// <summary>
        /// Pending command waits keyed by command id; the lock on this dictionary also guards
        /// loginCmd and the collecting lists.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<bool>> waits = new Dictionary<int, TaskCompletionSource<bool>>();

        /// <summary>
        /// Reads the connection settings once from the server entry; udp defaults to the tcp port,
        /// so a server with only tcp 10333 uses 10333 for both. The event thread starts here,
        /// before any connect, so connect and login events are not missed.
        /// </summary>
        public Session(SecureConfig config, JObj server, TeamTalk5Pro tt = null)
        {
            Tt = tt ?? new TeamTalk5Pro(true);
            this.config = config;
            serverName = server.Str("name");
            host = server.Str("host");
            tcpPort = server.Int("tcp", 10333);
            udpPort = server.Int("udp", tcpPort);
            username = server.Str("user");
            password = server.Str("pass");
            encrypted = server.Bool("enc");
            this.server = server;
            autoJoin = server.Str("channel");
            autoJoinPw = server.Str("channel_pass");
            Muted = config.GetBool("muted");
            InputMuted[1] = config.GetBool("muted_input1");
            InputMuted[2] = config.GetBool("muted_input2");
            eventThread = new Thread(EventLoop) { IsBackground = true, Name = "TeamTalk events" };
            eventThread.Start();
        }

        /// <summary>
        /// Clamps a percentage to 0..1000 and scales it by ten: 50 gives 500, 1200 gives 10000, -5
        /// gives 0.
        /// </summary>
        public static int ToSdk(int percent)
        {
            return Math.Max(0, Math.Min(1000, percent)) * 10;
        }

        /// <summary>
        /// True only after StartMixer has started a mixer; a failed start leaves it false.
        /// </summary>
        public bool MixerActive { get { return mixer != null; } }
        public Mixer ActiveMixer { get { return mixer; } }

        /// <summary>
        /// Finds the configured devices and reports chosen ones that are missing, then opens either
        /// the output alone plus a mixer for the inputs, or the engine's duplex or separate
        /// devices. Volume, voice processing, monitoring and pans come afterwards because they
        /// depend on which path was taken.
        /// </summary>
        public void InitAudio()
        {
            SoundDevice[] all = AudioDevices.List();
            SoundDevice? output = AudioDevices.Find(config, "output_device_id", all);
            SoundDevice? in1 = AudioDevices.Find(config, "input_device_id", all);
            SoundDevice? in2 = AudioDevices.Find(config, "input_device_id_2", all);
            if (!output.HasValue && AudioDevices.IsChosen(config, "output_device_id"))
                Out.Print("The output device is unplugged; using the default.");
            if (!in1.HasValue && AudioDevices.IsChosen(config, "input_device_id"))
                Out.Print("Input 1 is unplugged; using the default.");
            if (!in2.HasValue && AudioDevices.IsChosen(config, "input_device_id_2"))
                Out.Print("Input 2 is unplugged.");

            // Missing choices fall back to the system default devices.
            int outId = output.HasValue ? output.Value.nDeviceID : AudioDevices.Default(true);
            int inId = in1.HasValue ? in1.Value.nDeviceID : AudioDevices.Default(false);
            openOutput = output;
            // Input 1 is recorded even when it is the default, by looking up the device whose id
            // matches, so the monitor can open it too.
            openIn1 = in1 ?? all.Cast<SoundDevice?>().FirstOrDefault(d => d.Value.nDeviceID == inId);
            openIn2 = in2;
            // A second input or an effect goes through the mixer: the output is opened
            // alone and the mixed inputs are inserted into the engine.
            if (in2 != null || AnyEffectOn(config))
            {
                // On this path the engine gets no input device; its voice comes only from inserted
                // blocks.
                if (!Tt.InitSoundOutputDevice(outId))
                    Out.Print("Could not open the output device.");
                SoundDevice? p1 = in1 ?? all.Cast<SoundDevice?>().FirstOrDefault(d => d.Value.nDeviceID == inId);
                var inputs = new List<SoundDevice>();
                var positions = new List<int>();
                // Position 1 is added only if a device was found; with only input 2, the mixer has
                // one slot mapped to position 2.
                if (p1.HasValue)
                {
                    inputs.Add(p1.Value);
                    positions.Add(1);
                }
                if (in2.HasValue)
                {
                    inputs.Add(in2.Value);
                    positions.Add(2);
                }
                // The effects exist before the mixer starts, so its first blocks already pass
                // through them.
                UpdateReverb();
                UpdateEqualizer();
                StartMixer(inputs.ToArray(), positions.ToArray());
            }
            else if (!Tt.InitSoundDuplexDevices(inId, outId))
            {
                // When duplex fails, output and input are tried one by one, each reporting its own
                // failure.
                if (!Tt.InitSoundOutputDevice(outId))
                    Out.Print("Could not open the output device.");
                if (!Tt.InitSoundInputDevice(inId))
                    Out.Print("Could not open the input device.");
            }
            SetOutputVolume(config.GetInt("output_volume"), outputMuted);
            ApplyVoiceProcessing();
            StartMonitor();
            // The panner is rebuilt on the reopened devices.
            StopPanner();
            ApplyAllPans();
        }

        /// <summary>
        /// Noise suppression, automatic gain control and echo cancellation, done by the
        /// TeamTalk engine's SpeexDSP preprocessor.
        /// </summary>
        public void ApplyVoiceProcessing()
        {
            bool denoise = config.GetBool("noise_suppression");
            bool gain = config.GetBool("auto_gain");
            bool echo = config.GetBool("echo_cancellation");
            AudioPreprocessor p =
                new AudioPreprocessor { nPreprocessor = AudioPreprocessorType.NO_AUDIOPREPROCESSOR };
            // Any one of the three options switches the preprocessor to SpeexDSP; with none,
            // preprocessing is turned off.
            if (denoise || gain || echo)
            {
                p = new AudioPreprocessor
                {
                    nPreprocessor = AudioPreprocessorType.SPEEXDSP_AUDIOPREPROCESSOR,
                    speexdsp = new SpeexDSP(true)
                    {
                        bEnableDenoise = denoise,
                        bEnableAGC = gain,
                        bEnableEchoCancellation = echo,
                        nMaxIncDBSec = 30
                    }
                };
            }
            Tt.SetSoundInputPreprocess(p);
            // Called here because ApplyInputGain picks the engine gain according to the current
            // audio path.
            ApplyInputGain();
        }

        /// <summary>
        /// Starts or stops hearing one's own microphone, locally or through the server.
        /// </summary>
        public void RestartMonitor()
        {
            // Stopping first closes any renderer, mixer or block event left from the previous mode
            // before the new mode opens its own.
            StopMonitor();
            StartMonitor();
        }

        /// <summary>
        /// Chooses by hear_mode: "server" relies on ApplyServerEcho alone, "sent" plays the
        /// engine's transmitted blocks, and any other value captures the inputs again through a
        /// separate monitor mixer into its own renderer.
        /// </summary>
        private void StartMonitor()
        {
            ApplyServerEcho();
            string hear = config.Settings.Str("hear_mode");
            if (hear == "server")
                return;
            if (hear == "sent")
            {
                if (!config.GetBool("hear_sent"))
                    return;
                // The audio as it was sent: the engine's own transmitted blocks, played
                // back locally.
                try
                {
                    monitorOut = new WasapiRender(openOutput?.szDeviceID, null);
                    monitorOut.Start();
                    // Example: hear_sent_volume 75 gives MicGain 1778, a playback gain of about
                    // 1.78.
                    sentGain = MicGain(config.GetInt("hear_sent_volume")) / 1000.0f;
                    AudioFormat fmt = new AudioFormat
                    {
                        nAudioFmt = AudioFileFormat.AFF_WAVE_FORMAT,
                        nSampleRate = 48000,
                        nChannels = 2
                    };
                    // The same source id is matched in the audio block handler, which plays only
                    // stereo blocks.
                    Tt.EnableAudioBlockEvent(4098, StreamType.STREAMTYPE_VOICE, fmt, true);
                    sentMonitor = true;
                }
                catch (Exception ex)
                {
                    // StopMonitor tears down whatever had started before the failure.
                    StopMonitor();
                    Out.Print("Could not start hearing yourself: " + ex.Message);
                }
                return;
            }
            var ids = new List<(string, bool)>();
            var gains = new List<float>();
            var which = new List<int>();
            // One device is opened only once.
            Action<int, string, string, SoundDevice?> add = (input, onKey, volumeKey, dev) =>
            {
                // An input is skipped when its hearing option is off, no device is open at that
                // position, it is a loopback capture, or its id is empty or already added, so
                // input 2 on the same device as input 1 is heard once.
                if (!config.GetBool(onKey) || dev == null)
                    return;
                var d = dev.Value;
                if (IsLoopback(d))
                    return;
                if (string.IsNullOrEmpty(d.szDeviceID) || ids.Any(i => i.Item1 == d.szDeviceID))
                    return;
                // The second item is the loopback flag the Mixer takes; it is always false here
                // since loopback captures were skipped.
                ids.Add((d.szDeviceID, false));
                gains.Add(MicGain(config.GetInt(volumeKey)) / 1000.0f);
                which.Add(input);
            };
            add(1, "hear_input1", "hear_volume1", openIn1);
            add(2, "hear_input2", "hear_volume2", openIn2);
            monitorInputs = which.ToArray();
            // With nothing to hear, no renderer is opened.
            if (ids.Count == 0)
                return;
            try
            {
                monitorOut = new WasapiRender(openOutput?.szDeviceID, null);
                monitorOut.Start();
                // Gains are set by slot index, which matches the order ids and gains were added.
                monitor = new Mixer(ids, monitorOut.Write);
                for (int i = 0; i < gains.Count; i++)
                    monitor.Gains[i] = gains[i];
                // ApplyPans reads monitor and monitorInputs, so it runs after both are set and
                // before the mixer starts producing.
                ApplyPans();
                monitor.Start();
            }
            catch (Exception ex)
            {
                StopMonitor();
                Out.Print("Could not start hearing yourself: " + ex.Message);
            }
        }

        /// <summary>
        /// Hearing one's own voice through the server: subscribing to it sends it back,
        /// with the network's delay.
        /// </summary>
        private void ApplyServerEcho()
        {
            // Without a valid own user id nothing changes; Open calls this again after login.
            int me = Tt.GetMyUserID();
            if (me <= 0)
                return;
            bool on = config.Settings.Str("hear_mode") == "server" && config.GetBool("hear_server");
            if (on)
            {
                // The echo level follows hear_server_volume through MicGain on every call, even
                // when already subscribed.
                Tt.SetUserVolume(me, StreamType.STREAMTYPE_VOICE,
                    MicGain(config.GetInt("hear_server_volume")));
                if (!serverEcho)
                    Tt.DoSubscribe(me, Subscription.SUBSCRIBE_VOICE);
            }
            else if (serverEcho)
                Tt.DoUnsubscribe(me, Subscription.SUBSCRIBE_VOICE);
            serverEcho = on;
        }

        private void StopMonitor()
        {
            // The block event is turned off only if StartMonitor turned it on.
            if (sentMonitor)
            {
                sentMonitor = false;
                Tt.EnableAudioBlockEvent(4098, StreamType.STREAMTYPE_VOICE, false);
            }
            monitor?.Dispose();
            monitor = null;
            monitorOut?.Dispose();
            monitorOut = null;
        }

        /// <summary>Loopback capture devices carry a [Loopback] suffix in their name.</summary>
        public static bool IsLoopback(SoundDevice d)
        {
            return (d.szDeviceName ?? "").EndsWith("[Loopback]");
        }

        /// <summary>
        /// Opens the chosen inputs as one Mixer whose output goes to SendMixed. Example: input 1 is
        /// a loopback capture and input 2 an ordinary device; the slots become [input 2, input 1]
        /// and mixerInputs becomes [2, 1]. Devices without an id are dropped first.
        /// </summary>
        private void StartMixer(SoundDevice[] inputs, int[] positions)
        {
            // Ordinary devices first, loopback captures after them.
            var ordered = inputs.Select((dev, i) => new { dev, position = positions[i] })
                .Where(i => !string.IsNullOrEmpty(i.dev.szDeviceID))
                .OrderBy(i => IsLoopback(i.dev))
                .ToList();
            mixerInputs = ordered.Select(i => i.position).ToArray();
            var ids = ordered.Select(i => (i.dev.szDeviceID, IsLoopback(i.dev))).ToList();
            // Without any usable input no mixer is made and MixerActive stays false.
            if (ids.Count == 0)
            {
                Out.Print("Input devices not found.");
                return;
            }
            // The native handle is needed for EndInsertedAudio's direct call; it is read from the
            // wrapper's non-public m_ttInst field.
            ttInst = (IntPtr)typeof(TeamTalkBase)
                .GetField("m_ttInst", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(Tt);
            // The Active callback lets the mixer see when transmission is off or the session is
            // closing.
            Mixer m = new Mixer(ids, SendMixed) { Active = () => mixerSending && running };
            try
            {
                // Hooks are installed before Start so no block is processed without them; the
                // field is set only after Start succeeds.
                HookInputEffects(m);
                m.Start();
                mixer = m;
                ApplyPans();
                ApplyInputGain();
            }
            catch (Exception ex)
            {
                // On failure the mixer is disposed and the field stays null.
                m.Dispose();
                Out.Print("Could not open the input devices: " + ex.Message);
            }
        }

        private void StopMixer()
        {
            // Cleared before disposing so SendMixed drops anything still arriving; the final null
            // insert then marks the end of inserted audio.
            mixerSending = false;
            mixer?.Dispose();
            mixer = null;
            EndInsertedAudio();
        }

        private void EndInsertedAudio()
        {
            // A null block pointer goes straight to the native function, which the typed wrapper
            // method, taking an AudioBlock, cannot pass.
            if (ttInst != IntPtr.Zero)
                TT_InsertAudioBlock(ttInst, IntPtr.Zero);
        }

        /// <summary>
        /// True when InitAudio should use the mixer: reverb or equalizer on, or either input
        /// panned; pan_input2 at 10 alone is enough.
        /// </summary>
        public static bool AnyEffectOn(SecureConfig c)
        {
            return c.GetBool("reverb") || c.GetBool("eq")
                || c.Settings.Num("pan_input1") != 0 || c.Settings.Num("pan_input2") != 0;
        }

        /// <summary>"all", or the input position an effect is confined to.</summary>
        public static string Target(SecureConfig c, string effect)
        {
            // Any value other than "1" or "2" counts as "all".
            string t = c.Settings.Str(effect + "_target", "all");
            return t == "1" || t == "2" ? t : "all";
        }

        /// <summary>Pushes each input's current side position to the mixers.</summary>
        public void ApplyPans()
        {
            // Each mixer field is read once into a local, so a concurrent stop leaves this copy
            // usable; slots beyond either array are left alone.
            Mixer m = mixer;
            if (m != null)
                for (int i = 0; i < mixerInputs.Length && i < m.Pan.Length; i++)
                    m.Pan[i] = Pan(mixerInputs[i]);
            Mixer mon = monitor;
            if (mon != null)
                for (int i = 0; i < monitorInputs.Length && i < mon.Pan.Length; i++)
                    mon.Pan[i] = Pan(monitorInputs[i]);
        }

        /// <summary>Runs the active effects on one input's block in its mixer thread.</summary>
        private void HookInputEffects(Mixer m)
        {
            // Each slot captures its own position string; an effect runs here only when its target
            // is that position, while an "all" target is applied to the mixed block in SendMixed
            // instead.
            for (int i = 0; i < mixerInputs.Length && i < m.PreProcess.Length; i++)
            {
                string input = mixerInputs[i].ToString();
                m.PreProcess[i] = block =>
                {
                    if (eqTarget == input)
                        equalizer?.Process(block);
                    if (reverbTarget == input)
                        reverb?.Process(block);
                };
            }
        }

        /// <summary>
        /// Applies the equalizer settings, keeping the current equalizer while its
        /// target is unchanged.
        /// </summary>
        public void UpdateEqualizer()
        {
            // When off, the equalizer is dropped but the target still updates, so the per-input
            // hooks and SendMixed agree on where it would run.
            string target = Target(config, "eq");
            if (!config.GetBool("eq"))
            {
                equalizer = null;
                eqTarget = target;
                return;
            }
            double[] gains = EqGains(config);
            // An existing equalizer is kept and given the new gains while the target is unchanged;
            // a target change starts a fresh one.
            Equalizer eq = equalizer != null && eqTarget == target ? equalizer : new Equalizer();
            eq.Set(gains);
            equalizer = eq;
            eqTarget = target;
        }

        /// <summary>
        /// One gain per equalizer band from the eq_bands list; integers and doubles are taken,
        /// anything else is 0, missing bands stay 0 and extras are ignored. Example: [3, 2.5, "x"]
        /// gives 3, 2.5, 0 and zeros after.
        /// </summary>
        public static double[] EqGains(SecureConfig c)
        {
            var gains = new double[Equalizer.Bands.Length];
            var bands = c.Settings["eq_bands"] as List<object>;
            if (bands != null)
                for (int i = 0; i < gains.Length && i < bands.Count; i++)
                    gains[i] = bands[i] is long ? (long)bands[i] : (bands[i] is double ? (double)bands[i] : 0);
            return gains;
        }

        /// <summary>See UpdateEqualizer -- the reverb too.</summary>
        public void UpdateReverb()
        {
            string target = Target(config, "reverb");
            if (!config.GetBool("reverb"))
            {
                reverb = null;
                reverbTarget = target;
                return;
            }
            JObj s = config.Settings;
            // The character is only given to the constructor, so a changed character, like a
            // changed target, builds a new reverb; otherwise the current one is kept and retuned.
            int character = s.Int("reverb_character");
            Reverb r = reverb != null && reverbCharacter == character && reverbTarget == target
                ? reverb : new Reverb(character);
            reverbCharacter = character;
            // Defaults when unset: room 50, damping 50, wet 30, dry 100, width 100.
            r.Set(
                s.Num("reverb_room", 50), s.Num("reverb_damp", 50), s.Num("reverb_wet", 30),
                s.Num("reverb_dry", 100), s.Num("reverb_width", 100));
            reverb = r;
            reverbTarget = target;
        }

        /// <summary>
        /// Called by the mixer for each mixed block. Effects targeted at "all" run here, then the
        /// first two blocks of each new stream are held and inserted together. Example: stream 3
        /// begins; block A is cloned and held, block B is held and both are inserted in order;
        /// block C onward is inserted directly.
        /// </summary>
        private void SendMixed(short[] block)
        {
            if (!mixerSending || !running)
                return;
            if (eqTarget == "all")
                equalizer?.Process(block);
            if (reverbTarget == "all")
                reverb?.Process(block);
            int stream = mixerStreamId;
            if (prebufferStream != stream)
            {
                // If the stream changed while blocks were still held, those belong to the old
                // stream and are discarded.
                if (prebufferFor != stream)
                {
                    prebuffer.Clear();
                    prebufferFor = stream;
                }
                // A clone, so the held copy does not depend on the caller's array once this call
                // returns.
                prebuffer.Add((short[])block.Clone());
                if (prebuffer.Count < PrebufferBlocks)
                    return;
                prebufferStream = stream;
                foreach (var b in prebuffer)
                    InsertBlock(b);
                prebuffer.Clear();
                return;
            }
            InsertBlock(block);
        }

        private void InsertBlock(short[] block)
        {
            // The array is pinned so the native side reads a fixed address; the pin is freed after
            // the insert returns, even if it throws.
            GCHandle pin = GCHandle.Alloc(block, GCHandleType.Pinned);
            try
            {
                // The block is described as stereo at the mixer's rate with Mixer.Frames samples,
                // tagged with the current stream id.
                AudioBlock b = new AudioBlock
                {
                    nStreamID = mixerStreamId,
                    nSampleRate = Mixer.Rate,
                    nChannels = 2,
                    lpRawAudio = pin.AddrOfPinnedObject(),
                    nSamples = Mixer.Frames
                };
                Tt.InsertAudioBlock(b);
            }
            finally
            {
                pin.Free();
            }
        }

        [DllImport("TeamTalk5Pro.dll")]
        private static extern bool TT_InsertAudioBlock(IntPtr inst, IntPtr block);

        /// <summary>
        /// On the mixed path the engine's gain stays at unity and the mixer scales each
        /// input itself.
        /// </summary>
        public void ApplyInputGain()
        {
            // With a mixer the engine receives the already scaled mix, so its gain is held at 1000
            // and each slot's gain is set in the mixer; otherwise the engine applies input 1's
            // volume.
            if (mixer != null)
            {
                Tt.SetSoundInputGainLevel(1000);
                SyncMixerGains();
            }
            else
                Tt.SetSoundInputGainLevel(MicGain(config.GetInt("input1_volume")));
        }

        /// <summary>
        /// A muted position gets gain 0; others use input&lt;n&gt;_volume through MicGain. Example:
        /// input2_volume 75 gives 1778, so a slot gain of 1.778.
        /// </summary>
        private void SyncMixerGains()
        {
            Mixer m = mixer;
            if (m == null)
                return;
            for (int i = 0; i < mixerInputs.Length && i < m.Gains.Length; i++)
            {
                int n = mixerInputs[i];
                m.Gains[i] = InputMuted[n] ? 0 : MicGain(config.GetInt("input" + n + "_volume")) / 1000.0f;
            }
        }

        /// <summary>
        /// Linear volume in 1/1000 of full scale. 50 is unity; below it the level falls
        /// linearly, above it it rises to about three times at 100.
        /// </summary>
        public static int MicGain(int volume)
        {
            // Volume is clamped to 1..100. Examples: 25 gives 500, 50 gives 1000, 75 gives about
            // 1778, 100 gives about 3162; 0 is treated as 1 and gives 20.
            int v = Math.Max(1, Math.Min(100, volume));
            if (v > 50)
                return (int)Math.Round(1000.0 * Math.Pow(10, (v - 50) / 100.0));
            return v * 20;
        }

        /// <summary>
        /// Closes and reopens every audio device, so a changed device list is picked up
        /// without leaving the server. The sound system is restarted in between so that
        /// its device list is read again.
        /// </summary>
        public void ReinitAudio(bool masterMuted)
        {
            // Everything that holds a device is stopped and transmission turned off before the
            // devices close; the sound system then restarts and InitAudio opens the devices
            // afresh.
            StopMonitor();
            StopMixer();
            StopPanner();
            Tt.EnableVoiceTransmission(false);
            Tt.CloseSoundDuplexDevices();
            Tt.CloseSoundInputDevice();
            Tt.CloseSoundOutputDevice();
            TeamTalkBase.RestartSoundSystem();
            InitAudio();
            // Reapplied with the caller's mute state, since InitAudio used the previously stored
            // one.
            SetOutputVolume(config.GetInt("output_volume"), masterMuted);
            // Transmission was switched off above, so it comes back only if still wanted.
            SyncTransmission();
        }

        /// <summary>Which input positions feed the transmitted signal.</summary>
        public int[] InputsInUse
        {
            // Without a mixer only position 1 feeds transmission.
            get { return mixer != null ? mixerInputs : new[] { 1 }; }
        }

        public void SyncTransmission()
        {
            // Transmitting needs the microphone enabled, the session unmuted and at least one
            // input in use unmuted; with both mixer inputs muted it is off.
            bool on = config.GetBool("mic_enabled") && !Muted && InputsInUse.Any(n => !InputMuted[n]);
            if (mixer != null)
            {
                SyncMixerGains();
                // On the mixer path the engine's own capture never transmits; voice is sent by
                // setting mixerSending.
                Tt.EnableVoiceTransmission(false);
                if (on && !mixerSending)
                    mixerStreamId = mixerStreamId + 1;
                if (!on && mixerSending)
                {
                    // Cleared before the end marker so no mixed block is inserted after it.
                    mixerSending = false;
                    EndInsertedAudio();
                }
                mixerSending = on;
                return;
            }
            if (!Tt.EnableVoiceTransmission(on) && on)
            {
                // When the engine refuses to start transmitting, a background thread retries every
                // 50 ms, at most 40 times (about two seconds), stopping once it succeeds, the wish
                // changes, a mixer appears or the session closes.
                new Thread(() =>
                {
                    for (int i = 0; i < 40 && running && mixer == null; i++)
                    {
                        Thread.Sleep(50);
                        if (!config.GetBool("mic_enabled") || Muted || InputMuted[1])
                            return;
                        if (Tt.EnableVoiceTransmission(true))
                            return;
                    }
                }) { IsBackground = true }.Start();
            }
        }

        // --- login and reconnection -------------------------------------------------

        private bool Connect()
        {
            // Reset before connecting so a signal left from an earlier attempt cannot end this
            // wait; a refused connect call returns at once.
            connectDone.Reset();
            connectOk = false;
            if (!Tt.Connect(host, tcpPort, udpPort, 0, 0, encrypted))
                return false;
            // False on timeout, on a failure event, or when Dispose released the wait.
            return connectDone.Wait(10000) && connectOk;
        }

        /// <summary>The server's own nickname wins if set; the global one fills in.</summary>
        private string Nickname
        {
            get
            {
                // Example: a server nickname "Bob" wins over the global one; an empty server
                // nickname uses the global setting.
                string own = server.Str("nickname");
                return own != "" ? own : config.Settings.Str("nickname");
            }
        }

        private bool Login()
        {
            // synced drops to false so nothing the server reports during the sync is announced.
            loginDone.Reset();
            loginOk = false;
            synced = false;
            // The lock keeps the event thread's CMD_SUCCESS check waiting until loginCmd holds
            // this command's id; otherwise a fast answer could be missed.
            lock (waits) loginCmd = Tt.DoLoginEx(Nickname, username, password, "ttcmd");
            // Success needs both the logged-in event and the set signal within ten seconds; an
            // error sets the signal with loginOk false.
            return loginDone.Wait(10000) && loginOk;
        }

        /// <summary>Connects, syncs the channel tree and joins. False if any step fails.</summary>
        public bool Open()
        {
            // After Dispose, Open does nothing; failure messages are also skipped when Dispose
            // interrupted the wait.
            if (!running)
                return false;
            // The panner from the previous connection is dropped; pans come back as join events
            // apply them to each user.
            StopPanner();
            Out.Print("Connecting to " + serverName + "...");
            if (!Connect())
            {
                if (!running)
                    return false;
                Out.Print("Could not connect to " + serverName + ".");
                Tt.Disconnect();
                return false;
            }
            if (!Login())
            {
                if (!running)
                    return false;
                Out.Print("Login failed.");
                Tt.Disconnect();
                return false;
            }
            // Done after login because ApplyServerEcho and transmission depend on having a user
            // id.
            SyncTransmission();
            // A new login has no subscription yet, so the flag is cleared before ApplyServerEcho
            // subscribes again.
            serverEcho = false;
            ApplyServerEcho();
            // Back into the room it was in.
            if (lastChannelId > 0 && ChannelExists(lastChannelId))
                BeginJoin(lastChannelId, lastChannelPw);
            else if (RememberChannel
                && server.Str("last_channel") != ""
                && Tt.GetChannelIDFromPath(server.Str("last_channel")) is int saved && saved > 0)
            {
                // Reached only when there is no current channel to return to, remember_channel is
                // on and the saved path still resolves; its stored password goes with it.
                lastChannelPw = server.Str("last_channel_pass");
                BeginJoin(saved, lastChannelPw);
            }
            else if (autoJoin != "" && FindChannel(autoJoin) is int autoId)
            {
                lastChannelPw = autoJoinPw;
                BeginJoin(autoId, autoJoinPw);
            }
            else
            {
                if (autoJoin != "")
                    Out.Print("Channel '" + autoJoin + "' not found; joining the root channel.");
                // The join is sent without waiting; Open reports success once logged in, whatever
                // the join's outcome.
                BeginJoin(Tt.GetRootChannelID(), "");
            }
            Lost = false;
            Sounds.Play(Sounds.Kind.Connected);
            return true;
        }

        /// <summary>
        /// Called on the event thread for a lost connection. Without auto_reconnect the session is
        /// marked lost at once; with it a single background thread retries until Open succeeds, the
        /// setting is turned off, or the session closes.
        /// </summary>
        internal void OnConnectionLost()
        {
            if (!config.GetBool("auto_reconnect"))
            {
                Lost = true;
                ConnectionLost?.Invoke();
                Out.Print("Connection to " + serverName + " lost.");
                return;
            }
            if (reconnecting)
                return;
            reconnecting = true;
            Sounds.Play(Sounds.Kind.Disconnected);
            // Through Notifications, not Out: this runs on the event thread.
            Notifications.Print(Sounds.Kind.Disconnected, "Connection to " + serverName + " lost. Reconnecting.");
            reconnectThread = new Thread(() =>
            {
                try
                {
                    while (running)
                    {
                        // The interval is at least one second and read every round, so a changed
                        // setting applies to the next attempt; 0 or unset waits 1 s as ten 100 ms
                        // sleeps, letting Dispose end the wait quickly.
                        int seconds = Math.Max(1, config.GetInt("reconnect_interval"));
                        for (int i = 0; i < seconds * 10 && running; i++)
                            Thread.Sleep(100);
                        if (!running)
                            return;
                        // Disconnect clears the broken connection before each attempt.
                        Tt.Disconnect();
                        if (Open())
                            return;
                        if (!config.GetBool("auto_reconnect"))
                        {
                            Lost = true;
                            ConnectionLost?.Invoke();
                            Out.Print("Auto-reconnect was turned off.");
                            return;
                        }
                    }
                }
                finally { reconnecting = false; }
            }) { IsBackground = true, Name = "Reconnect" };
            reconnectThread.Start();
        }

        // --- events ---------------------------------------------------------

        private void EventLoop()
        {
            // One message struct is reused for every event.
            TTMessage msg = new TTMessage();
            while (running)
            {
                // Waiting at most a second means running is checked at least once a second, within
                // the 1.5 s Dispose waits for this thread.
                if (!Tt.GetMessage(ref msg, 1000))
                    continue;
                try
                {
                    // Macros see each event first; an exception in either step is printed and the
                    // loop goes on.
                    RawEvent?.Invoke(msg);
                    Handle(ref msg);
                }
                catch (Exception ex)
                {
                    Out.Print("[event error] " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Dispatches one engine event on the event thread: completes connect, login, join and
        /// command waits, keeps per-user volume, pan and subscriptions, collects list results,
        /// plays panned and sent audio, and announces changes once synced.
        /// </summary>
        private void Handle(ref TTMessage msg)
        {
            switch (msg.nClientEvent)
            {
                case ClientEvent.CLIENTEVENT_CON_SUCCESS:
                    connectOk = true;
                    connectDone.Set();
                    break;
                case ClientEvent.CLIENTEVENT_CON_FAILED:
                    connectOk = false;
                    connectDone.Set();
                    break;
                case ClientEvent.CLIENTEVENT_CON_LOST:
                    OnConnectionLost();
                    break;
                case ClientEvent.CLIENTEVENT_CMD_MYSELF_LOGGEDIN:
                    // Login still waits for the login command's success, which follows the channel
                    // tree.
                    loginOk = true;
                    break;
                case ClientEvent.CLIENTEVENT_CMD_MYSELF_KICKED:
                    string who = "";
                    // The kicker is named only when the event carries a user.
                    if (msg.ttType == TTType.__USER && msg.DataToObject() is User u)
                        who = " by " + Nick(u);
                    Sounds.Play(Sounds.Kind.Kicked);
                    Notifications.Print(Sounds.Kind.Kicked,
                        (msg.nSource > 0
                            ? "You were kicked from " + ChannelName(msg.nSource) + who + "."
                            : "You were kicked from " + serverName + who + "."));
                    break;
                case ClientEvent.CLIENTEVENT_CMD_ERROR:
                    ClientErrorMsg err = (ClientErrorMsg)msg.DataToObject();
                    // Errors complete any Run wait for the failing command as false.
                    Finished(msg.nSource, false);
                    if (msg.nSource == joinCmd)
                        joinResult?.TrySetResult(false);
                    // An error before the logged-in event counts as a failed login, so Login stops
                    // waiting at once.
                    if (!loginOk && !loginDone.IsSet)
                        loginDone.Set();
                    // Error number 2006 gets a fixed message; any other prints the server's text.
                    Out.Print(err.nErrorNo == 2006
                        ? "Not allowed: your account does not have permission for that."
                        : "Error: " + err.szErrorMsg);
                    Sounds.Play(Sounds.Kind.Error);
                    break;
                case ClientEvent.CLIENTEVENT_CMD_USER_JOINED:
                    User joined = (User)msg.DataToObject();
                    // Stored volume and pan are applied to every user seen joining, including
                    // those reported during the sync.
                    ApplyUserVolume(joined);
                    ApplyUserPan(joined);
                    if (joined.nUserID == Tt.GetMyUserID())
                    {
                        Out.Print("Joined " + ChannelName(joined.nChannelID));
                        Sounds.Play(Sounds.Kind.JoinedChannel);
                        // The requested channel's password is stored, even when rejoining the last
                        // channel. If the server moved us elsewhere, the password is cleared.
                        if (joined.nChannelID == pendingJoinId)
                            lastChannelPw = pendingJoinPw;
                        else if (joined.nChannelID != lastChannelId)
                            lastChannelPw = "";
                        // The current channel is tracked here, not in BeginJoin, so it reflects
                        // where the server actually put this client.
                        lastChannelId = joined.nChannelID;
                        SaveLastChannel();
                        // Join only succeeds for the channel it asked for; landing elsewhere
                        // leaves its wait to time out.
                        if (joined.nChannelID == pendingJoinId)
                            joinResult?.TrySetResult(true);
                    }
                    else
                    {
                        // Not subscribed automatically; without it the text never arrives.
                        Tt.DoSubscribe(joined.nUserID, Subscription.SUBSCRIBE_USER_MSG | Subscription.SUBSCRIBE_VOICE);
                        // Only joins into this client's current channel are announced, and only
                        // after sync; announce_joins defaults to on.
                        if (synced && joined.nChannelID == Tt.GetMyChannelID()
                            && config.Settings.Bool("announce_joins", true))
                            Chat(Nick(joined) + " joined the channel", Sounds.Kind.Join);
                    }
                    break;
                case ClientEvent.CLIENTEVENT_CMD_USER_LEFT:
                    User left = (User)msg.DataToObject();
                    // A leave is announced when the event's source channel is this client's
                    // channel.
                    if (synced && left.nUserID != Tt.GetMyUserID()
                        && msg.nSource == Tt.GetMyChannelID()
                        && config.Settings.Bool("announce_joins", true))
                        Chat(Nick(left) + " left the channel", Sounds.Kind.Leave);
                    break;
                case ClientEvent.CLIENTEVENT_CMD_USER_LOGGEDIN:
                case ClientEvent.CLIENTEVENT_CMD_USER_LOGGEDOUT:
                    User account = (User)msg.DataToObject();
                    // Stored volume is applied at login; at logout the user's panner entry is
                    // dropped.
                    if (msg.nClientEvent == ClientEvent.CLIENTEVENT_CMD_USER_LOGGEDIN)
                        ApplyUserVolume(account);
                    else
                        ForgetPan(account.nUserID);
                    if (synced && account.nUserID != Tt.GetMyUserID()
                        && config.GetBool("announce_logins"))
                    {
                        bool logged = msg.nClientEvent == ClientEvent.CLIENTEVENT_CMD_USER_LOGGEDIN;
                        Chat(Nick(account) + " " + (logged ? "logged in" : "logged out"),
                            logged ? Sounds.Kind.UserLoggedIn : Sounds.Kind.UserLoggedOut);
                    }
                    break;
                case ClientEvent.CLIENTEVENT_CMD_FILE_NEW:
                case ClientEvent.CLIENTEVENT_CMD_FILE_REMOVE:
                    RemoteFile rf = (RemoteFile)msg.DataToObject();
                    if (synced && rf.nChannelID == Tt.GetMyChannelID())
                    {
                        if (msg.nClientEvent == ClientEvent.CLIENTEVENT_CMD_FILE_NEW)
                        {
                            // Uploads by this session's own account are not announced.
                            if (rf.szUsername != username)
                                Chat(rf.szUsername + " added the file " + rf.szFileName, Sounds.Kind.NewFile);
                        }
                        else
                            Chat("File " + rf.szFileName + " removed", Sounds.Kind.FileRemoved);
                    }
                    break;
                case ClientEvent.CLIENTEVENT_FILETRANSFER:
                    FileTransferChanged?.Invoke((FileTransfer)msg.DataToObject());
                    break;
                case ClientEvent.CLIENTEVENT_CMD_SUCCESS:
                    // Announcements stay off until the login command succeeds. Users and files the
                    // server reports while syncing are therefore not announced, and Login waits
                    // for this, so the channel tree that follows the logged-in event is in.
                    lock (waits)
                        if (msg.nSource == loginCmd)
                        {
                            synced = true;
                            loginDone.Set();
                        }
                    // Then any Run wait for the command completes as success.
                    Finished(msg.nSource, true);
                    break;
                case ClientEvent.CLIENTEVENT_CMD_USERACCOUNT:
                    lock (waits)
                        collectingAccounts?.Add((UserAccount)msg.DataToObject());
                    break;
                case ClientEvent.CLIENTEVENT_CMD_BANNEDUSER:
                    lock (waits)
                        collectingBans?.Add((BannedUser)msg.DataToObject());
                    break;
                case ClientEvent.CLIENTEVENT_USER_AUDIOBLOCK:
                    // The source id enabled by StartMonitor marks this client's own transmitted
                    // voice; every other source is a panned user.
                    if (msg.nSource == 4098)
                    {
                        AudioBlock block = Tt.AcquireUserAudioBlock(StreamType.STREAMTYPE_VOICE, 4098);
                        // Nothing was acquired, so there is nothing to release.
                        if (block.lpRawAudio == IntPtr.Zero)
                            break;
                        try
                        {
                            WasapiRender render = monitorOut;
                            // This return leaves Handle, but the finally below still releases the
                            // block.
                            if (!sentMonitor || render == null || block.nChannels != 2)
                                return;
                            // The block is copied out before it is scaled and played.
                            int wanted = block.nSamples * block.nChannels;
                            if (sentBuf.Length < wanted)
                                sentBuf = new short[wanted];
                            short[] s16 = sentBuf;
                            Marshal.Copy(block.lpRawAudio, s16, 0, wanted);
                            float gain = sentGain;
                            // Samples are scaled and clamped: at gain 1.5, 30000 becomes 32767
                            // instead of wrapping.
                            if (gain != 1.0f)
                                for (int i = 0; i < wanted; i++)
                                {
                                    float v = s16[i] * gain;
                                    s16[i] = (short)(v > short.MaxValue ? short.MaxValue : v < short.MinValue ? short.MinValue : v);
                                }
                            render.Write(s16, wanted);
                        }
                        finally
                        {
                            Tt.ReleaseUserAudioBlock(block);
                        }
                        break;
                    }
                    AudioBlock ab = Tt.AcquireUserAudioBlock(StreamType.STREAMTYPE_VOICE, msg.nSource);
                    if (ab.lpRawAudio == IntPtr.Zero)
                        break;
                    try
                    {
                        // Only 48 kHz stereo blocks are passed on, the format PanFormat asks for.
                        if (ab.nChannels != 2 || ab.nSampleRate != 48000)
                            return;
                        // A panned user's block is played apart by the panner; the samples
                        // are copied out before the block is released.
                        int wanted = ab.nSamples * ab.nChannels;
                        if (panBuf.Length < wanted)
                            panBuf = new short[wanted];
                        Marshal.Copy(ab.lpRawAudio, panBuf, 0, wanted);
                        // Writing under panLock keeps the panner from being disposed mid-write;
                        // with no panner the samples are discarded.
                        lock (panLock)
                        {
                            Panner p = panner;
                            p?.Write(msg.nSource, panBuf, wanted);
                        }
                    }
                    finally
                    {
                        Tt.ReleaseUserAudioBlock(ab);
                    }
                    break;
                case ClientEvent.CLIENTEVENT_CMD_USER_TEXTMSG:
                    OnText((TextMessage)msg.DataToObject());
                    break;
            }
        }

        private void OnText(TextMessage tm)
        {
            // Longer text arrives in pieces, each but the last flagged with bMore.
            string key = tm.nFromUserID + "/" + tm.nMsgType + "/" + tm.nChannelID;
            // Pieces are appended per key until one arrives without bMore; a direct message from
            // one user sent in two pieces is joined and reported once.
            if (tm.bMore)
            {
                if (!partial.TryGetValue(key, out System.Text.StringBuilder sb))
                    partial[key] = sb = new System.Text.StringBuilder();
                sb.Append(tm.szMessage);
                return;
            }
            string text = tm.szMessage;
            if (partial.TryGetValue(key, out System.Text.StringBuilder rest))
            {
                partial.Remove(key);
                text = rest.Append(text).ToString();
            }
            // TextReceived gets every complete message, own ones included, before the chat lines
            // below.
            TextReceived?.Invoke(tm.nMsgType, tm.nFromUserID, text);
            if (tm.nFromUserID == Tt.GetMyUserID())
            {
                // An own channel message coming back from the server confirms the send, unless the
                // one-second timer already did.
                if (tm.nMsgType == TextMsgType.MSGTYPE_CHANNEL && ConfirmSent(text))
                    Chat("Channel message sent: " + text, Sounds.Kind.MessageSent);
                return;
            }
            string from = NameOf(tm.nFromUserID, tm.szFromUsername);
            switch (tm.nMsgType)
            {
                case TextMsgType.MSGTYPE_CHANNEL:
                    Chat("Channel message from " + from + ": " + text, Sounds.Kind.ChannelMessage);
                    break;
                case TextMsgType.MSGTYPE_USER:
                    // Only direct messages update the last sender.
                    LastDmFrom = tm.nFromUserID;
                    LastDmUsername = tm.szFromUsername ?? "";
                    Chat("DM from " + from + ": " + text, Sounds.Kind.DirectMessage);
                    break;
                case TextMsgType.MSGTYPE_BROADCAST:
                    Chat("Broadcast from " + from + ": " + text, Sounds.Kind.Broadcast);
                    break;
            }
        }

        /// <summary>
        /// Writes a line to the chat log and prints it; with a sound, it is played and
        /// the line goes through Notifications instead.
        /// </summary>
        public void Chat(string line, Sounds.Kind? sound)
        {
            // Every line goes to the log unstamped; only the printed copy gets an HH:mm stamp when
            // timestamps is on.
            ChatLog.Write(serverName, line);
            string printed = config.GetBool("timestamps")
                ? string.Format("{0:HH:mm} {1}", DateTime.Now, line) : line;
            if (sound == null)
            {
                Out.Print(printed);
                return;
            }
            Sounds.Play(sound.Value);
            Notifications.Print(sound.Value, printed);
        }

        private bool ChannelExists(int channelId)
        {
            Channel ch = new Channel();
            return Tt.GetChannel(channelId, ref ch);
        }

        /// <summary>Resolves an id, a path or a name; case-insensitive, then partial.</summary>
        public int? FindChannel(string what)
        {
            // Tried in order: empty or "/" gives the root; a number that is an existing id; an
            // absolute path; an exact name ignoring case; the first name containing the text.
            // Example: "lob" finds "Lobby" if no channel is named exactly "lob"; "42" with no
            // channel 42 is then matched as a name. Null when nothing matches.
            what = what.Trim();
            if (what == "" || what == "/")
                return Tt.GetRootChannelID();
            if (int.TryParse(what, out int id) && ChannelExists(id))
                return id;
            if (what.StartsWith("/") && Tt.GetChannelIDFromPath(what) is int exact && exact > 0)
                return exact;
            Channel[] all = Channels();
            foreach (Channel ch in all)
                if (string.Equals(ch.szName, what, StringComparison.OrdinalIgnoreCase))
                    return ch.nChannelID;
            foreach (Channel ch in all)
                if (!string.IsNullOrEmpty(ch.szName)
                    && ch.szName.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)
                    return ch.nChannelID;
            return null;
        }

        public string ChannelName(int channelId)
        {
            Channel ch = new Channel();
            if (!Tt.GetChannel(channelId, ref ch))
                return "channel " + channelId;
            // The root channel has no name, so an empty name is reported as the root.
            return string.IsNullOrEmpty(ch.szName) ? "root channel" : ch.szName;
        }

        private string NameOf(int userId, string fallback)
        {
            User u = new User();
            // A user no longer known falls back to the username carried by the message, then to
            // "Unknown".
            if (Tt.GetUser(userId, ref u))
                return Nick(u);
            return string.IsNullOrEmpty(fallback) ? "Unknown" : fallback;
        }

        public static string Nick(User u)
        {
            return string.IsNullOrEmpty(u.szNickname) ? u.szUsername : u.szNickname;
        }

        private static string Normalize(string text)
        {
            // Every CR LF pair and lone CR becomes LF, then the ends are trimmed, so sent text and
            // its echo compare equal.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        }

        private bool ConfirmSent(string text)
        {
            // Removes one matching entry; true only for whichever of the echo and the timer
            // arrives first.
            lock (awaitingEcho)
                return awaitingEcho.Remove(Normalize(text));
        }

        public void SendChannelMessage(string text)
        {
            text = Normalize(text);
            if (text == "")
                return;
            lock (awaitingEcho)
                awaitingEcho.Add(text);
            // Registered like Run's waits, so the server's answer completes it.
            var answer = new TaskCompletionSource<bool>();
            // The id is stored under the same lock the event thread takes, so its success or error
            // cannot be handled before the wait exists.
            lock (waits)
                waits[SendText(TextMsgType.MSGTYPE_CHANNEL, 0, Tt.GetMyChannelID(), text)] = answer;
            // If no echo arrives within a second, the message is confirmed anyway, unless the
            // server refused it.
            Task.Delay(1000).ContinueWith(_ =>
            {
                // If the echo came first, ConfirmSent fails here and nothing prints twice; a
                // refused message is dropped from the list without a line.
                if (running && ConfirmSent(text) && !(answer.Task.IsCompleted && !answer.Task.Result))
                    Chat("Channel message sent: " + text, Sounds.Kind.MessageSent);
            });
        }

        /// <summary>Sends the text in pieces; returns the last piece's command id.</summary>
        public int SendText(TextMsgType type, int toUser, int channel, string text)
        {
            // Splits the text so each piece's UTF-8 size stays at most TT_STRLEN - 1 bytes,
            // counting 1, 2 or 3 bytes per character and 4 per surrogate pair, never splitting a
            // pair. Every piece but the last has bMore set, matching OnText's reassembly. Empty
            // text still sends one empty piece.
            text = Normalize(text);
            int me = Tt.GetMyUserID();
            int pos = 0, id;
            do
            {
                int taken = 0;
                int bytes = 0;
                while (pos + taken < text.Length)
                {
                    char c = text[pos + taken];
                    bool pair = char.IsHighSurrogate(c) && pos + taken + 1 < text.Length
                        && char.IsLowSurrogate(text[pos + taken + 1]);
                    // Example: "a€" counts 1 + 3 = 4 bytes.
                    int size = pair ? 4 : (c < 0x80 ? 1 : (c < 0x800 ? 2 : 3));
                    if (bytes + size > TeamTalkBase.TT_STRLEN - 1)
                        break;
                    bytes += size;
                    taken += pair ? 2 : 1;
                }
                TextMessage m = new TextMessage
                {
                    nMsgType = type,
                    nFromUserID = me,
                    nToUserID = toUser,
                    nChannelID = channel,
                    szMessage = text.Substring(pos, taken),
                    bMore = pos + taken < text.Length
                };
                id = Tt.DoTextMessage(m);
                pos += taken;
            } while (pos < text.Length);
            return id;
        }

        /// <summary>Sets the channel to rejoin on the next login.</summary>
        public void PreferChannel(int channelId, string pw)
        {
            // Open rejoins this channel on the next login if it still exists.
            lastChannelId = channelId;
            lastChannelPw = pw;
        }

        private bool RememberChannel
        {
            get { return config.Settings.Bool("remember_channel", true); }
        }

        private void SaveLastChannel()
        {
            // Saves the current channel's path and password into the server entry, writing the
            // config only when either changed; a failed save is ignored.
            if (!RememberChannel)
                return;
            string path = "";
            if (!Tt.GetChannelPath(lastChannelId, ref path) || path == "")
                return;
            if (server.Str("last_channel") == path && server.Str("last_channel_pass") == lastChannelPw)
                return;
            server["last_channel"] = path;
            server["last_channel_pass"] = lastChannelPw;
            try { config.Save(); } catch { }
        }

        public int CurrentChannel { get { return lastChannelId; } }
        public string CurrentChannelPassword { get { return lastChannelPw; } }

        public void SaveMutes()
        {
            config.Settings["muted"] = Muted;
            config.Settings["muted_input1"] = InputMuted[1];
            config.Settings["muted_input2"] = InputMuted[2];
            config.Save();
        }

        private void BeginJoin(int channelId, string pw)
        {
            // Recorded before sending so the join event can be matched against them.
            pendingJoinId = channelId;
            pendingJoinPw = pw;
            joinCmd = Tt.DoJoinChannelByID(channelId, pw);
        }

        /// <summary>Returns only once the server has confirmed the join, or it fails.</summary>
        public bool Join(int channelId, string pw)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            // The task is stored before the join is sent so a fast answer finds it.
            joinResult = done;
            BeginJoin(channelId, pw);
            // A negative id means the command was not sent.
            if (joinCmd < 0)
                return false;
            // Waits up to five seconds; a timeout returns false even if the join lands later.
            return done.Task.Wait(5000) && done.Task.Result;
        }

        /// <summary>Completes the wait registered for a command.</summary>
        private void Finished(int cmdId, bool ok)
        {
            // The wait is removed under the lock, then completed outside it; commands with no
            // registered wait are ignored.
            TaskCompletionSource<bool> tcs;
            lock (waits)
            {
                if (!waits.TryGetValue(cmdId, out tcs))
                    return;
                waits.Remove(cmdId);
            }
            tcs.TrySetResult(ok);
        }

        /// <summary>Runs a command and waits for its success or error event.</summary>
        public bool Run(Func<int> send, int timeoutMs = 10000)
        {
            // send runs under the waits lock so the command's answer cannot be processed before
            // its wait is registered.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            int id;
            lock (waits)
            {
                id = send();
                if (id < 0)
                    return false;
                waits[id] = tcs;
            }
            bool ok = tcs.Task.Wait(timeoutMs);
            lock (waits)
            {
                // The entry is removed whether or not it was answered, so a late answer finds
                // nothing.
                waits.Remove(id);
            }
            if (!ok)
                Out.Print("The server did not answer.");
            return ok && tcs.Task.Result;
        }

        /// <summary>All bans recorded for a channel, or null if the server refuses.</summary>
        public List<BannedUser> ListBans(int channelId)
        {
            // The event thread fills got between setting and clearing the field; a copy is
            // returned under the lock so no later event can change it.
            var got = new List<BannedUser>();
            lock (waits)
                collectingBans = got;
            bool listed = Run(() => Tt.DoListBans(channelId, 0, 1000000));
            lock (waits)
            {
                collectingBans = null;
                return listed ? new List<BannedUser>(got) : null;
            }
        }

        /// <summary>All accounts on the server, or null if it could not be listed.</summary>
        public List<UserAccount> ListAccounts()
        {
            var got = new List<UserAccount>();
            lock (waits)
                collectingAccounts = got;
            bool listed = Run(() => Tt.DoListUserAccounts(0, 1000000));
            lock (waits)
            {
                collectingAccounts = null;
                return listed ? new List<UserAccount>(got) : null;
            }
        }

        /// <summary>The key a user's settings are stored under: the account, or the nickname.</summary>
        private static string VolumeKey(User u)
        {
            // Users without an account are keyed by "nick:" plus their nickname.
            return u.szUsername != "" ? u.szUsername : "nick:" + Nick(u);
        }

        public int UserVolume(User u)
        {
            JObj map = server["user_volumes"] as JObj;
            // Unset volumes are 100.
            return map == null ? 100 : map.Int(VolumeKey(u), 100);
        }

        public void SetUserVolume(User u, int percent)
        {
            JObj map = server["user_volumes"] as JObj ?? new JObj();
            // 100 is the default, so it is removed instead of stored.
            if (percent == 100)
                map.Remove(VolumeKey(u));
            else
                map[VolumeKey(u)] = (long)percent;
            server["user_volumes"] = map;
            try { config.Save(); } catch { }
            Tt.SetUserVolume(u.nUserID, StreamType.STREAMTYPE_VOICE, ToSdk(percent));
            // The pan is reapplied because the panner uses this volume for panned users.
            ApplyUserPan(u);
        }

        private void ApplyUserVolume(User u)
        {
            // The own user is skipped, and only non-default volumes are sent.
            if (u.nUserID == Tt.GetMyUserID())
                return;
            int p = UserVolume(u);
            if (p != 100)
                Tt.SetUserVolume(u.nUserID, StreamType.STREAMTYPE_VOICE, ToSdk(p));
        }

        public int UserPan(User u)
        {
            JObj map = server["user_pans"] as JObj;
            // Stored pans are clamped to -100..100; unset is 0, the centre.
            return map == null ? 0 : Math.Max(-100, Math.Min(100, map.Int(VolumeKey(u), 0)));
        }

        public bool SetUserPan(User u, int pan)
        {
            JObj map = server["user_pans"] as JObj ?? new JObj();
            if (pan == 0)
                map.Remove(VolumeKey(u));
            else
                map[VolumeKey(u)] = (long)pan;
            server["user_pans"] = map;
            try { config.Save(); } catch { }
            ApplyUserPan(u);
            // False when a side position was stored but cannot apply here because of the channel's
            // no-recording flag.
            return pan == 0 || PanWorks(u);
        }

        /// <summary>Panning is left off in channels that forbid recording.</summary>
        private bool PanWorks(User u)
        {
            Channel ch = new Channel();
            // An unknown channel counts as allowed.
            return !Tt.GetChannel(u.nChannelID, ref ch) || (ch.uChannelType & ChannelType.CHANNEL_NO_RECORDING) == 0;
        }

        /// <summary>
        /// Applies one user's side position. When it is back to centre the engine is
        /// left to play the user as before.
        /// </summary>
        private void ApplyUserPan(User u)
        {
            if (u.nUserID <= 0 || u.nUserID == Tt.GetMyUserID())
                return;
            int side = UserPan(u);
            lock (panLock)
            {
                // A pan is applied only off centre and where allowed; otherwise an existing panner
                // entry is removed.
                if (side != 0 && PanWorks(u))
                {
                    if (panner == null)
                        panner = new Panner(openOutput?.szDeviceID);
                    // The master gain is refreshed each time, since panned voices bypass the
                    // engine's output volume.
                    panner.SetMaster(OutputGain);
                    bool created = !panner.Has(u.nUserID);
                    // Side -100..100 becomes -1..1 and the volume percent becomes a factor: pan 50
                    // at volume 150 gives 0.5 and 1.5.
                    panner.Set(u.nUserID, side / 100.0f, UserVolume(u) / 100.0f);
                    // The block event and mute are set only when the user is new to the panner, so
                    // repeated calls do not repeat them.
                    if (created)
                    {
                        // The blocks are played apart, so the engine's own playback of
                        // the user is muted.
                        Tt.EnableAudioBlockEvent(u.nUserID, StreamType.STREAMTYPE_VOICE, PanFormat, true);
                        Tt.SetUserMute(u.nUserID, StreamType.STREAMTYPE_VOICE, true);
                    }
                }
                else if (panner != null && panner.Has(u.nUserID))
                {
                    panner.Remove(u.nUserID);
                    Tt.EnableAudioBlockEvent(u.nUserID, StreamType.STREAMTYPE_VOICE, false);
                    // Undoes the mute set when panning began.
                    Tt.SetUserMute(u.nUserID, StreamType.STREAMTYPE_VOICE, false);
                }
            }
        }

        private void ForgetPan(int userId)
        {
            // Only the panner entry goes; this runs when the user logs out.
            lock (panLock)
                panner?.Remove(userId);
        }

        private void StopPanner()
        {
            lock (panLock)
            {
                panner?.Dispose();
                panner = null;
            }
        }

        private void ApplyAllPans()
        {
            foreach (User u in Users())
                ApplyUserPan(u);
        }

        /// <summary>
        /// The global output volume, also applied to panned speech: once that is
        /// rendered apart from the mix, the SDK no longer scales it.
        /// </summary>
        private float OutputGain
        {
            // output_volume is clamped to 0..1000 and divided by 100: 250 gives 2.5; muted gives
            // 0.
            get { return outputMuted ? 0 : Math.Max(0, Math.Min(1000, config.GetInt("output_volume"))) / 100.0f; }
        }

        /// <summary>Master output volume, 0..1000 percent; global, never per server.</summary>
        public void SetOutputVolume(int percent, bool muted)
        {
            outputMuted = muted;
            // Example: 80 percent sends 800 to the engine and 0.8 to the panner.
            Tt.SetSoundOutputVolume(muted ? 0 : ToSdk(percent));
            lock (panLock)
                panner?.SetMaster(muted ? 0 : Math.Max(0, Math.Min(1000, percent)) / 100.0f);
        }

        public User[] Users()
        {
            User[] users;
            // Empty arrays instead of null when the engine returns none.
            return Tt.GetServerUsers(out users) && users != null ? users : new User[0];
        }

        public Channel[] Channels()
        {
            Channel[] ch;
            return Tt.GetServerChannels(out ch) && ch != null ? ch : new Channel[0];
        }

        public void Dispose()
        {
            // running is cleared and both reset events set first, so every waiting thread can
            // finish before the devices close.
            running = false;
            connectDone.Set();
            loginDone.Set();
            // Each join is bounded, so a thread that does not end delays Dispose by at most that
            // long.
            reconnectThread?.Join(3000);
            StopPanner();
            StopMonitor();
            StopMixer();
            // Errors while disconnecting are ignored so the devices and engine are still closed.
            try
            {
                Tt.EnableVoiceTransmission(false);
                Tt.Disconnect();
            }
            catch { }
            eventThread.Join(1500);
            Tt.CloseSoundDuplexDevices();
            Tt.CloseSoundInputDevice();
            Tt.CloseSoundOutputDevice();
            Tt.Dispose();
        }

        /// <summary>
        /// 48 kHz stereo, the format the event handler checks before writing to the panner.
        /// </summary>
        private static readonly AudioFormat PanFormat = new AudioFormat
        {
            nAudioFmt = AudioFileFormat.AFF_WAVE_FORMAT,
            nSampleRate = 48000,
            nChannels = 2
        };

        private float Pan(int input)
        {
            // Example: pan_input1 of -40 gives -0.4; values beyond 100 either way are clamped.
            double v = Math.Max(-100, Math.Min(100, config.Settings.Num("pan_input" + input)));
            return (float)(v / 100.0);
        }
    }
}
