/*
 * Menus for editing one saved server and for changing program settings, audio, voice processing,
 * reverb, panning and the equalizer, plus checking for and installing updates. Each menu is a loop
 * that rebuilds its items on every pass so the labels show current values, reopens on the last
 * picked entry, and returns when Menu gives null or "0". Changes are stored either through
 * config.Set or by writing into S or a server object and then calling config.Save(). Audio changes
 * are then pushed to the live session if there is one. Changes that alter the effects chain or
 * mixer call ReinitAudio inside audioLock, while parameter changes use the lighter Update or Apply
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BearWare;

namespace TtCmd;

/// <summary>Everything the program has: the servers, the saved settings and the one connection.</summary>
internal static partial class Program
{
    private static void EditServer(int n)
    {
        // Remembers the last pick so the menu reopens on the entry just edited.
        string item = "1";
        // The count is checked on every pass so Server(n) is never read after the list has shrunk
        // below n + 1.
        while (n < Servers.Count)
        {
            // Read again on each pass so the labels reflect edits saved on the previous pass.
            JObj sv = Server(n);
            bool enc = sv.Bool("enc");
            string channel = sv.Str("channel");
            string pick = Menu("Edit " + sv.Str("name"), new List<(string, string)>
            {
                ("1", "Name: " + sv.Str("name")), ("2", "Host: " + sv.Str("host")),
                ("3", "Port: " + sv.Int("tcp")), ("4", "Username: " + sv.Str("user")),
                ("5", "Password"), ("6", "Encryption: " + (enc ? "on" : "off")),
                ("7", "Join channel: " + (channel == "" ? "root channel" : channel)),
                ("delete", "Delete this server"), ("0", "Back"),
            }, initial: item);
            // Both a cancelled menu (null) and "0" leave the editor.
            if (pick == null || pick == "0")
            {
                return;
            }
            item = pick;
            string v;
            switch (pick)
            {
                case "1":
                    // A blank or cancelled answer keeps the old name, but the break still leads to
                    // config.Save().
                    if (!string.IsNullOrEmpty(v = Ask("New name:"))) sv["name"] = v;
                    break;
                case "2":
                    if (!string.IsNullOrEmpty(v = Ask("New host:"))) sv["host"] = v;
                    break;
                case "3":
                    // A blank answer skips the rest of the pass, so nothing is saved.
                    if (string.IsNullOrEmpty(v = Ask("New port:")))
                    {
                        continue;
                    }
                    // The port must parse and lie in 1..65535, so "70000" or "abc" prints the
                    // message and continues without saving.
                    if (!int.TryParse(v, out int port) || port < 1 || port > 65535) { Out.Print("That is not a port number."); continue; }
                    // One port number is stored as a long under both "tcp" and "udp".
                    sv["tcp"] = (long)port;
                    sv["udp"] = (long)port;
                    break;
                case "4":
                    if (!string.IsNullOrEmpty(v = Ask("New username:"))) sv["user"] = v;
                    break;
                case "5":
                    if (!string.IsNullOrEmpty(v = Ask("New password:", secret: true))) sv["pass"] = v;
                    break;
                case "6":
                    // Flips the value read before the menu was shown, so the message uses the old
                    // value: if enc was true, it prints "Encryption off."
                    sv["enc"] = !enc;
                    Out.Print("Encryption " + (enc ? "off" : "on") + ".");
                    break;
                case "7":
                    // A blank answer leaves both the channel and its password untouched.
                    if (string.IsNullOrEmpty(v = Ask("Channel to join (name, /path or ID; / for the root channel):")))
                    {
                        continue;
                    }
                    // "/" stores an empty channel and clears the password; an empty channel is
                    // labelled "root channel" in the menu.
                    if (v == "/")
                    {
                        sv["channel"] = "";
                        sv["channel_pass"] = "";
                    }
                    else
                    {
                        sv["channel"] = v;
                        // The ?? "" stores an empty password when the prompt is cancelled.
                        sv["channel_pass"] = Ask("Channel password (blank for none):", secret: true) ?? "";
                    }
                    break;
                case "delete":
                    // When DeleteServer returns true the editor returns at once; otherwise
                    // continue skips the save.
                    if (DeleteServer(n))
                    {
                        return;
                    }
                    continue;
            }
            // Reached only through break, so every edit that changes the server is saved here, and
            // every continue path skips saving.
            config.Save();
        }
    }

    private static void MenuSettings()
    {
        string item = "1";
        while (true)
        {
            // Looked up on each pass, so the label follows changes made by the "1" entry.
            int? autoIndex = AutoServerIndex();
            string pick = Menu("Settings", new List<(string, string)>
            {
                ("1", "Auto-reconnect: " + (autoIndex is { } i ? "on, " + Server(i).Str("name") : "off")),
                ("2", $"Reconnect interval: {config.GetInt("reconnect_interval")} seconds"),
                ("3", "Audio settings"),
                ("4", "Speak messages when ttcmd is in the background: " + (S.Bool("speak_in_background", true) ? "on" : "off")),
                ("5", "Window title: " + S.Str("window_title", "ttcmd")),
                ("6", "Announcements"), ("7", "Chat logs"),
                ("8", "Start with Windows: " + (Autostart.IsOn() ? "on" : "off")),
                ("9", "Check for updates (version " + Updater.Current.ToString(3) + ")"),
                ("autoupd", "Check for updates when ttcmd starts: " + OnOff("auto_update_check", true)),
                ("notify", "Notifications"), ("tray", "Minimize to the notification area: " + OnOff("minimize_to_tray")),
                ("backup", "Back up settings to a file"), ("restore", "Restore settings from a backup"),
                ("rc", "Remember my channel: " + OnOff("remember_channel", true)), ("0", "Back"),
            }, item);
            if (pick == null || pick == "0")
            {
                return;
            }
            item = pick;
            // Every case but "3" ends in continue; "3" breaks out of the switch to reach MenuAudio
            // below, and unknown picks continue.
            switch (pick)
            {
                case "6":
                    MenuAnnouncements();
                    continue;
                case "7":
                    MenuChatLogs();
                    continue;
                case "rc":
                    Toggle("remember_channel", "Remember my channel", true);
                    continue;
                case "autoupd":
                    Toggle("auto_update_check", "Check for updates when ttcmd starts", true);
                    continue;
                case "notify":
                    MenuNotifications();
                    continue;
                case "tray":
                    // Passes the inverse of the stored value, so each pick flips minimizing to the
                    // tray.
                    SetMinimizeToTray(!S.Bool("minimize_to_tray"));
                    continue;
                case "backup":
                    BackupSettings("");
                    continue;
                case "restore":
                    RestoreSettings("");
                    continue;
                case "8":
                    // Inverts the current autostart state; if Set throws, the exception's message
                    // is printed and the menu carries on.
                    bool on = !Autostart.IsOn();
                    try { Autostart.Set(on, exePath); Out.Print("Start with Windows " + (on ? "on" : "off") + "."); }
                    catch (Exception ex) { Out.Print("Could not change that: " + ex.Message); }
                    continue;
                case "9":
                    CheckForUpdates();
                    continue;
                case "5":
                    // A blank or cancelled answer keeps the current title.
                    string title = Ask("Window title:");
                    if (string.IsNullOrEmpty(title))
                    {
                        continue;
                    }
                    // Stored first and then applied to the open window, so the change shows
                    // without a restart.
                    config.Set("window_title", title);
                    form.SetTitle(title);
                    Out.Print("Window title " + title + ".");
                    continue;
                case "4":
                    // The fallback of true matches the menu label, so an unset key reads as on and
                    // the first pick stores false.
                    config.Set("speak_in_background", !S.Bool("speak_in_background", true));
                    Out.Print("Background speech " + (S.Bool("speak_in_background", true) ? "on" : "off") + ".");
                    continue;
                case "1":
                    // When auto-reconnect is on, one pick turns it off and resets the stored index
                    // to -1. Turning it on needs a saved server to be chosen.
                    if (config.GetBool("auto_reconnect"))
                    {
                        S["auto_reconnect"] = false;
                        S["auto_login_idx"] = -1L;
                        config.Save();
                        Out.Print("Auto-reconnect off.");
                        continue;
                    }
                    if (Servers.Count == 0)
                    {
                        Out.Print("No servers saved.");
                        continue;
                    }
                    // A cancelled menu or "0" leaves auto-reconnect off.
                    string which = Menu("Auto-reconnect to", ServerItems(true));
                    if (which == null || which == "0")
                    {
                        continue;
                    }
                    // Menu keys are 1-based, so picking "1" stores index 0. int.Parse relies on
                    // ServerItems returning numeric keys.
                    int idx = int.Parse(which) - 1;
                    S["auto_login_idx"] = (long)idx;
                    S["auto_reconnect"] = true;
                    config.Save();
                    Out.Print("Auto-reconnect on, " + Server(idx).Str("name") + ".");
                    continue;
                case "2":
                    // A null answer means nothing was entered. Values outside 1..30 are refused
                    // without being stored.
                    int? secs = AskInt("Reconnect interval in seconds (1 to 30):");
                    if (secs == null)
                    {
                        continue;
                    }
                    if (secs < 1 || secs > 30)
                    {
                        Out.Print("The interval must be 1 to 30 seconds.");
                        continue;
                    }
                    config.Set("reconnect_interval", (long)secs.Value);
                    Out.Print($"Reconnect interval {secs} seconds.");
                    continue;
                // The only case that falls out of the switch, which leads to the MenuAudio call
                // after it.
                case "3":
                    break;
                default:
                    continue;
            }
            MenuAudio();
        }
    }

    // Devices, volumes, hear myself, voice processing, reverb, the equalizer and panning.

    private static void MenuAudio()
    {
        // The audio menu lists devices and volumes. Right-arrow steps on the sounds volume are
        // handled by the onRight callback, so that entry changes without the menu closing.
        string item = "1";
        while (true)
        {
            // Devices are listed again on each pass so the labels follow devices being plugged in
            // or removed.
            SoundDevice[] devices = AudioDevices.List();
            // Shows the device's name if the configured ID is among the listed devices,
            // "unplugged" if one is configured but not found, and "none" if none is chosen.
            string NameOfDev(string key) =>
                AudioDevices.Find(config, key, devices) is SoundDevice s ? s.szDeviceName
                : AudioDevices.IsChosen(config, key) ? "unplugged" : "none";
            bool mic = config.GetBool("mic_enabled");
            string pick = Menu("Audio Settings", new List<(string, string)>
            {
                ("1", "Output: " + NameOfDev("output_device_id")),
                ("2", "Input 1: " + NameOfDev("input_device_id")),
                ("3", "Input 2: " + NameOfDev("input_device_id_2")),
                ("4", "Mic: " + (mic ? "on" : "off")),
                ("5", $"Output volume: {config.GetInt("output_volume")}%"),
                ("6", $"Input 1 volume: {config.GetInt("input1_volume")}"),
                ("7", $"Input 2 volume: {config.GetInt("input2_volume")}"),
                ("sv", SoundsVolumeText()),
                ("8", "Hear myself"), ("9", "Voice processing"), ("0", "Back"),
            }, initial: item, onRight: (key, dir) =>
            {
                // Only the "sv" item reacts to the arrows. Returning null leaves the other items
                // as they are, while a returned string becomes the item's new label.
                if (key != "sv")
                {
                    return null;
                }
                // Steps by 5 in the arrow's direction and clamps to 0..100, with 50 used when
                // unset: 50 with dir 1 gives 55, while 100 with dir 1 stays 100.
                S["sounds_volume"] = (long)Math.Max(0, Math.Min(100, S.Int("sounds_volume", 50) + (dir * 5)));
                config.Save();
                // Plays a sample sound so the new level can be heard right away.
                Sounds.Play(Sounds.Kind.ChannelMessage);
                return SoundsVolumeText();
            });
            if (pick == null || pick == "0")
            {
                return;
            }
            item = pick;
            switch (pick)
            {
                case "8":
                    MenuHearMyself(devices);
                    continue;
                case "sv":
                    // The typed entry is checked against 0..100 before anything is stored.
                    int? soundsVolume = AskInt("Sounds volume, 0 to 100 (50 is normal):");
                    if (soundsVolume == null) { continue; }
                    if (soundsVolume < 0 || soundsVolume > 100) { Out.Print("Sounds volume must be from 0 to 100."); continue; }
                    config.Set("sounds_volume", (long)soundsVolume.Value); Sounds.Play(Sounds.Kind.ChannelMessage);
                    Out.Print($"Sounds volume {soundsVolume}");
                    continue;
                case "9":
                    MenuVoiceProcessing();
                    continue;
                case "1":
                    PickDevice(devices, "output_device_id", "Output device", allowNone: false);
                    continue;
                case "2":
                    PickDevice(devices, "input_device_id", "Input 1", allowNone: false);
                    continue;
                case "3":
                    PickDevice(devices, "input_device_id_2", "Input 2", allowNone: true);
                    continue;
                case "4":
                    // The local flag is flipped and stored, and the session's transmission is
                    // brought in line when connected.
                    mic = !mic;
                    config.Set("mic_enabled", mic);
                    session?.SyncTransmission();
                    Out.Print("Mic " + (mic ? "on" : "off") + ".");
                    continue;
                case "5":
                    // Output volume is a percentage from 0 to 1000; anything outside is refused.
                    int? v = AskInt("Output volume, 0 to 1000 percent:");
                    if (v == null)
                    {
                        continue;
                    }
                    if (v < 0 || v > 1000)
                    {
                        Out.Print("Output volume must be from 0 to 1000.");
                        continue;
                    }
                    config.Set("output_volume", (long)v.Value);
                    // Passes masterMuted so the session keeps the master mute state when applying
                    // the new volume.
                    session?.SetOutputVolume(v.Value, masterMuted);
                    Out.Print($"Output volume {v}%");
                    continue;
                case "6":
                case "7":
                    // "6" maps to input 1 and "7" to input 2, and that number picks the key
                    // "input1_volume" or "input2_volume".
                    int inp = pick == "6" ? 1 : 2;
                    int? g = AskInt($"Input {inp} volume, 1 to 100 (50 is normal):");
                    if (g == null)
                    {
                        continue;
                    }
                    // Input volume must be 1..100, unlike the 0..1000 output range.
                    if (g < 1 || g > 100)
                    {
                        Out.Print("Input volume must be from 1 to 100.");
                        continue;
                    }
                    config.Set("input" + inp + "_volume", (long)g.Value);
                    session?.ApplyInputGain();
                    Out.Print($"Input {inp} volume {g}");
                    continue;
            }
        }
    }

    /// <summary>
    /// Uses the same default of 50 as the arrow step, so an unset key shows and steps from 50.
    /// </summary>
    private static string SoundsVolumeText() => $"Sounds volume: {S.Int("sounds_volume", 50)}";

    /// <summary>
    /// An unset key shows the fallback, so each caller must pass the same fallback that Toggle uses
    /// for that key.
    /// </summary>
    private static string OnOff(string key, bool fallback = false) =>
        config.Settings.Bool(key, fallback) ? "on" : "off";

    /// <summary>
    /// Negates the current value, with the fallback standing in when the key is unset, then stores
    /// and announces it. For an unset "announce_joins" with fallback true, this stores false and
    /// prints "Join and leave announcements off."
    /// </summary>
    private static void Toggle(string key, string label, bool fallback = false)
    {
        bool on = !config.Settings.Bool(key, fallback);
        config.Set(key, on);
        Out.Print(label + " " + (on ? "on" : "off") + ".");
    }

    /// <summary>
    /// Joins and sound effects default to on, while logins and timestamps default to off; the same
    /// defaults are passed to Toggle below.
    /// </summary>
    private static void MenuAnnouncements()
    {
        string item = "1";
        while (true)
        {
            string pick = Menu("Announcements", new List<(string, string)>
            {
                ("1", "People joining and leaving your channel: " + OnOff("announce_joins", true)),
                ("2", "People logging in and out of the server: " + OnOff("announce_logins")),
                ("3", "Sound effects: " + OnOff("sounds", true)),
                ("4", "Timestamps: " + OnOff("timestamps")),
                ("0", "Back"),
            }, initial: item);
            if (pick == null || pick == "0")
            {
                return;
            }
            item = pick;
            switch (pick)
            {
                case "1":
                    Toggle("announce_joins", "Join and leave announcements", true);
                    break;
                case "2":
                    Toggle("announce_logins", "Login and logout announcements");
                    break;
                case "3":
                    Toggle("sounds", "Sound effects", true);
                    // A sample is played only when sounds have just been turned on.
                    if (S.Bool("sounds", true))
                    {
                        Sounds.Play(Sounds.Kind.ChannelMessage);
                    }
                    break;
                case "4":
                    Toggle("timestamps", "Timestamps");
                    break;
            }
        }
    }

    private static void MenuChatLogs()
    {
        string item = "1";
        while (true)
        {
            string pick = Menu("Chat Logs", new List<(string, string)>
            {
                ("1", "Save chat logs: " + OnOff("chat_logs")),
                ("2", "Open the chat log folder"),
                ("0", "Back"),
            }, initial: item);
            if (pick == null || pick == "0")
            {
                return;
            }
            item = pick;
            // The only other item is "2", which falls through to opening the folder.
            if (pick == "1")
            {
                Toggle("chat_logs", "Chat logs");
                continue;
            }
            // A failure to open the folder is printed, not thrown, so the menu stays open.
            try { ChatLog.OpenFolder(); }
            catch (Exception ex) { Out.Print("Could not open the folder: " + ex.Message); }
        }
    }

    /// <summary>
    /// After any pick, including a return from the reverb, equalizer or panning submenus, voice
    /// processing is reapplied to the session inside audioLock.
    /// </summary>
    private static void MenuVoiceProcessing()
    {
        string item = "1";
        while (true)
        {
            string pick = Menu("Voice Processing", new List<(string, string)>
            {
                ("1", "Noise suppression: " + OnOff("noise_suppression")),
                ("2", "Automatic gain: " + OnOff("auto_gain")),
                ("3", "Echo cancellation: " + OnOff("echo_cancellation")),
                ("4", "Reverb: " + OnOff("reverb")),
                ("5", "Equalizer: " + OnOff("eq")),
                ("6", "Panning"),
                ("0", "Back"),
            }, initial: item);
            if (pick == null || pick == "0")
            {
                return;
            }
            item = pick;
            switch (pick)
            {
                case "1":
                    Toggle("noise_suppression", "Noise suppression");
                    break;
                case "2":
                    Toggle("auto_gain", "Automatic gain");
                    break;
                case "3":
                    Toggle("echo_cancellation", "Echo cancellation");
                    // The warnings are shown only after echo cancellation is turned on, and the
                    // setting stays on either way. A chosen second input is reported ahead of
                    // active effects.
                    if (config.GetBool("echo_cancellation") && AudioDevices.IsChosen(config, "input_device_id_2"))
                    {
                        Out.Print("Echo cancellation only works with one input; set Input 2 to None to use it.");
                    }
                    else if (config.GetBool("echo_cancellation") && Session.AnyEffectOn(config))
                    {
                        Out.Print("Echo cancellation does not work while reverb, the equalizer or panning is on.");
                    }
                    break;
                case "4":
                    MenuReverb();
                    break;
                case "5":
                    MenuEqualizer();
                    break;
                case "6":
                    MenuPanning();
                    break;
            }
            lock (audioLock)
            {
                session?.ApplyVoiceProcessing();
            }
        }
    }

    private static void MenuReverb()
    {
        // Shows a stored number with at most two decimals, or 0 when unset.
        string V(string key) => S.Num(key, 0d).ToString("0.##");
        string item = "1";
        while (true)
        {
            string pick = Menu("Reverb", new List<(string, string)>
            {
                ("1", "Reverb: " + OnOff("reverb")),
                ("to", "Apply to: " + TargetName(Session.Target(config, "reverb"))),
                ("2", "Room size: " + V("reverb_room")),
                ("3", "Damping: " + V("reverb_damp")),
                ("4", "Reverb level: " + V("reverb_wet")),
                ("5", "Dry level: " + V("reverb_dry")),
                ("6", "Stereo width: " + V("reverb_width")),
                ("7", "Randomize"),
                ("0", "Back"),
            }, initial: item);
            if (pick == null || pick == "0")
            {
                return;
            }
            item = pick;
            if (pick == "1")
            {
                // Turning reverb on or off reinitializes audio inside audioLock, while parameter
                // edits below only call UpdateReverb.
                Toggle("reverb", "Reverb");
                lock (audioLock)
                {
                    session?.ReinitAudio(masterMuted);
                }
                continue;
            }
            if (pick == "7")
            {
                RandomizeReverb();
                continue;
            }
            if (pick == "to")
            {
                // Cycles which inputs the reverb applies to and updates the running reverb.
                NextTarget("reverb", "Reverb");
                session?.UpdateReverb();
                continue;
            }
            (string key, string label) = pick switch
            {
                "2" => ("reverb_room", "Room size"),
                "3" => ("reverb_damp", "Damping"),
                "4" => ("reverb_wet", "Reverb level"),
                "5" => ("reverb_dry", "Dry level"),
                _ => ("reverb_width", "Stereo width"),
            };
            // The discard case maps "6" and any other key to stereo width. Typed values are whole
            // numbers from 0 to 100.
            int? v = AskInt(label + ", 0 to 100:");
            if (v == null)
            {
                continue;
            }
            if (v < 0 || v > 100)
            {
                Out.Print("Must be from 0 to 100.");
                continue;
            }
            // Stored as a long, whereas RandomizeReverb stores values with two decimals.
            config.Set(key, (long)v.Value);
            session?.UpdateReverb();
            Out.Print($"{label} {v}.");
        }
    }

    private static string PanText(double v)
    {
        // Zero reads as "center", a negative value is on the left and a positive value is on the
        // right, rounded to a whole number: -30 gives "30 left" and 25 gives "25 right".
        if (v == 0d)
        {
            return "center";
        }
        return v < 0d ? $"{-v:0} left" : $"{v:0} right";
    }

    private static void MenuPanning()
    {
        // Arrow keys are handled by StepInputPan. On leaving, the code checks whether the mixer is
        // needed, meaning a second input is chosen or any effect is on, and reinitializes audio
        // when that differs from the session's MixerActive.
        string item = "p1";
        while (true)
        {
            string pick = Menu("Panning, left and right arrows move", new List<(string, string)>
            {
                ("p1", InputPanText(1)), ("p2", InputPanText(2)),
                ("c", "Center both"), ("0", "Back"),
            }, initial: item, onRight: StepInputPan);
            if (pick == null || pick == "0")
            {
                lock (audioLock)
                {
                    Session s = session;
                    // Reinitializes only when the mixer state no longer matches what the settings
                    // require, so leaving the menu unchanged costs nothing.
                    if (s != null && s.MixerActive != (AudioDevices.IsChosen(config, "input_device_id_2") || Session.AnyEffectOn(config)))
                    {
                        s.ReinitAudio(masterMuted);
                    }
                }
                return;
            }
            item = pick;
            if (pick == "c")
            {
                // Both pans are zeroed and saved together, then applied to the session.
                S["pan_input1"] = 0L;
                S["pan_input2"] = 0L;
                config.Save();
                session?.ApplyPans();
                Out.Print("Both inputs centered.");
                continue;
            }
            int inp = pick == "p1" ? 1 : 2;
            string text = Ask($"Input {inp} position, -100 left to 100 right:");
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }
            // Parsed with the invariant culture, so "-12.5" is read with a dot on any system
            // locale; values must lie in -100..100.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double pos) || pos < -100d || pos > 100d)
            {
                Out.Print("Must be from -100 to 100.");
                continue;
            }
            // Stored rounded with Math.Round's default to-even rule, so 12.5 is stored as 12 and
            // 13.5 as 14.
            config.Set($"pan_input{inp}", Math.Round(pos));
            Session current = session;
            // A non-zero pan while the mixer is inactive needs a full audio reinitialization under
            // the lock; otherwise the pans are applied directly.
            if (current != null && !current.MixerActive && pos != 0d)
            {
                lock (audioLock)
                {
                    current.ReinitAudio(masterMuted);
                }
            }
            else
            {
                session?.ApplyPans();
            }
            // The test sound gets the pan as a fraction: -50 plays at -0.5.
            Sounds.PlayPan(pos / 100d);
            Out.Print($"Input {inp} {PanText(Math.Round(pos))}.");
        }
    }

    /// <summary>
    /// "1" and "2" name a single input, and any other value, including "all", reads as all inputs.
    /// </summary>
    private static string TargetName(string t) => t switch
    {
        "1" => "input 1 only",
        "2" => "input 2 only",
        _ => "all inputs",
    };

    private static void NextTarget(string effect, string label)
    {
        // Cycles all, then 1, then 2, then back to all; any unrecognized stored value moves to
        // "all".
        string next = Session.Target(config, effect) switch
        {
            "all" => "1",
            "1" => "2",
            _ => "all",
        };
        // Stored under the effect name plus "_target", for example "reverb_target".
        config.Set(effect + "_target", next);
        Out.Print(label + " applies to " + TargetName(next) + ".");
    }

    private static void MenuEqualizer()
    {
        string item = "on";
        while (true)
        {
            // Read again on each pass, so the band labels show the values saved on the previous
            // pass.
            double[] gains = Session.EqGains(config);
            var items = new List<(string, string)>
            {
                ("on", "Equalizer: " + OnOff("eq")),
                ("to", "Apply to: " + TargetName(Session.Target(config, "eq"))),
            };
            for (int i = 0; i < gains.Length; i++)
            {
                // One item per band, keyed "b0", "b1" and so on. Positive gains get a "+" and one
                // decimal, so 3 shows "+3 dB" and -2.5 shows "-2.5 dB".
                items.Add(($"b{i}", $"{Equalizer.Name(i)}: {(gains[i] > 0d ? "+" : "")}{gains[i]:0.#} dB"));
            }
            items.Add(("reset", "Reset all bands to 0 dB"));
            items.Add(("0", "Back"));
            string pick = Menu("Equalizer", items, initial: item);
            if (pick == null || pick == "0")
            {
                return;
            }
            item = pick;
            if (pick == "on")
            {
                // Turning the equalizer on or off reinitializes audio, while band and target
                // changes use UpdateEqualizer.
                Toggle("eq", "Equalizer");
                lock (audioLock)
                {
                    session?.ReinitAudio(masterMuted);
                }
                continue;
            }
            if (pick == "to")
            {
                NextTarget("eq", "Equalizer");
                session?.UpdateEqualizer();
                continue;
            }
            if (pick == "reset")
            {
                // Zeroes only the local array; the zeros are stored by the shared write after the
                // if.
                for (int i = 0; i < gains.Length; i++)
                {
                    gains[i] = 0d;
                }
                Out.Print("All bands 0 dB.");
            }
            else
            {
                // Strips the "b" prefix, so "b3" edits band 3.
                int band = int.Parse(pick.Substring(1));
                string text = Ask(Equalizer.Name(band) + ", -100 to 100 dB:");
                if (string.IsNullOrEmpty(text))
                {
                    // A blank answer skips the save and leaves the bands as they were.
                    continue;
                }
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double db) || db < -100d || db > 100d)
                {
                    Out.Print("Must be from -100 to 100 dB.");
                    continue;
                }
                // Rounded to one decimal, so 2.34 is stored as 2.3.
                gains[band] = Math.Round(db, 1);
                Out.Print($"{Equalizer.Name(band)} {(db > 0d ? "+" : "")}{gains[band]:0.#} dB.");
            }
            // The whole band list is rebuilt as boxed values and replaces "eq_bands" in one
            // assignment, then saved and applied.
            var bands = new List<object>();
            foreach (double g in gains)
            {
                bands.Add(g);
            }
            S["eq_bands"] = bands;
            config.Save();
            session?.UpdateEqualizer();
        }
    }

    private static void RandomizeReverb()
    {
        // Returns a value between lo and hi rounded to two decimals, using the shared reverbRng.
        double R(double lo, double hi) => Math.Round(lo + reverbRng.NextDouble() * (hi - lo), 2);
        double room = R(0d, 100d);
        double damp = R(0d, 100d);
        double width = R(0d, 100d);
        // Reverb level starts at 5, so the randomized reverb is never fully dry.
        double wet = R(5d, 100d);
        double dry;
        // Dry level is drawn again until dry plus wet reaches at least 60: with wet at 20, dry
        // must be 40 or more.
        do
        {
            dry = R(0d, 100d);
        } while (dry + wet < 60d);
        // Next(1, int.MaxValue) gives a value from 1 to int.MaxValue - 1, so the character is
        // never 0.
        int character = reverbRng.Next(1, int.MaxValue);
        JObj s = S;
        s["reverb_room"] = room;
        s["reverb_damp"] = damp;
        s["reverb_wet"] = wet;
        s["reverb_dry"] = dry;
        s["reverb_width"] = width;
        s["reverb_character"] = (long)character;
        // Read before reverb is forced on. If it was off, the effects chain needs a full
        // reinitialization; if it was on, updating the reverb is enough.
        bool wasOff = !config.GetBool("reverb");
        s["reverb"] = true;
        config.Save();
        if (wasOff)
        {
            lock (audioLock)
            {
                session?.ReinitAudio(masterMuted);
            }
        }
        else
        {
            session?.UpdateReverb();
        }
        Out.Print($"Randomized: room {room:0.##}, damping {damp:0.##}, reverb {wet:0.##}, dry {dry:0.##}, width {width:0.##}, character {character}.");
    }

    private static void CheckForUpdates()
    {
        // Without an update source the check stops with a message and makes no network call.
        if (!Updater.Available)
        {
            Out.Print("Updates are not set up in this copy of ttcmd.");
            return;
        }
        Out.Print("Checking for updates...");
        try
        {
            (Version, string)? found = Updater.Check();
            // A null result, or one with a missing version or URL, is treated as being up to date.
            if (found == null || found.Value.Item1 == null || found.Value.Item2 == null)
            {
                Out.Print("ttcmd is up to date, version " + Updater.Current.ToString(3) + ".");
                return;
            }
            (Version latest, string url) = found.Value;
            Out.Print("Downloading version " + latest.ToString(3) + "...");
            // Installs over the running executable, with a folder named "old" under the local
            // application data's "ttcmd" folder passed as the third argument.
            Updater.Install(url, exePath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ttcmd", "old"));
            Out.Print("Updated to " + latest.ToString(3) + ". Restarting.");
            // Restart is called only after Install returns. Any exception from checking,
            // installing or restarting is caught and printed.
            Restart();
        }
        catch (Exception ex)
        {
            Out.Print("Could not update: " + ex.Message);
        }
    }
}
