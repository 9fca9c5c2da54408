using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TtCmd.Tests
{
    /// <summary>
    /// The program on a real MainForm: runs its code on a worker thread, as Main does, and
    /// answers its prompts and menus the way the keys would.
    /// </summary>
    static class App
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        public static readonly MainForm Form;
        static readonly List<string> lines = new List<string>();
        static readonly object gate = new object();
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ttcmd-tests-" + Process.GetCurrentProcess().Id);

        static App()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("TT_SOUND_DIR", Path.Combine(Root, "sound"));
            var ready = new ManualResetEventSlim();
            MainForm form = null;
            var ui = new Thread(() =>
            {
                form = new MainForm();
                form.Shown += (_, __) => ready.Set();
                Application.Run(form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait(30000);
            Form = form;
            Set("form", form);
            // As Main wires it: Escape stops a connect that is retrying.
            form.Escape += () => Set("escape", true);
            Out.QuietSink = Add;
            Out.Sink = Add;
        }

        static void Add(string line)
        {
            lock (gate)
            {
                lines.Add(line);
                Monitor.PulseAll(gate);
            }
        }

        public static object Get(string name) { return typeof(Program).GetField(name, Any).GetValue(null); }
        public static void Set(string name, object value) { typeof(Program).GetField(name, Any).SetValue(null, value); }
        public static object Call(string name, params object[] args) { return typeof(Program).GetMethod(name, Any).Invoke(null, args); }

        /// <summary>A fresh settings folder, opened as the program opens it at start.</summary>
        public static SecureConfig Fresh()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Set("settingsDir", dir);
            var c = new SecureConfig(dir, "PASSWORDLESS_MODE_ACTIVE");
            c.Save();
            Set("config", c);
            return c;
        }

        /// <summary>Starts the program as Main does, on settings in a new folder, and waits for the Main Menu.</summary>
        public static Thread Start()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Set("settingsDir", dir);
            var t = Run(() => Call("Run", new object[] { new string[0] }));
            Assert.Equal("Main Menu", Prompt());
            return t;
        }

        /// <summary>Runs program code off the UI thread, as Main runs Run.</summary>
        public static Thread Run(Action body)
        {
            var t = new Thread(() => { try { body(); } catch (TargetInvocationException) { } catch (QuitException) { } catch (LeaveException) { } })
            { IsBackground = true };
            t.Start();
            return t;
        }

        public static Thread Command(string line) { return Run(() => Call("HandleCommand", line)); }

        /// <summary>Ends the program code on a thread the way closing the window does.</summary>
        public static void Stop(Thread t)
        {
            Form.IsClosing = true;
            while (t.IsAlive)
            {
                Form.Interrupt();
                t.Join(100);
            }
            Form.IsClosing = false;
        }

        static T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, Any).GetValue(Form); }

        /// <summary>Waits for a prompt or menu and returns its title.</summary>
        public static string Prompt(int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (!Field<bool>("waiting"))
            {
                Assert.True(sw.ElapsedMilliseconds < ms, "No prompt came. Output:\n" + string.Join("\n", Lines()));
                Thread.Sleep(20);
            }
            return (string)Form.Invoke(new Func<string>(() => Field<Label>("promptLabel").Text));
        }

        public static List<(string Value, string Text)> Items() { return Field<List<(string, string)>>("menuItems"); }

        /// <summary>Answers the prompt that comes next: Enter on typed text, or a menu item's key.</summary>
        public static void Type(string answer, string expect = null)
        {
            string title = Prompt();
            if (expect != null)
                Assert.Contains(expect, title);
            Form.Invoke(new Action(() => typeof(MainForm).GetMethod("Answer", Any).Invoke(Form, new object[] { answer })));
            Thread.Sleep(50);
        }

        /// <summary>Picks the menu item whose label contains the text.</summary>
        public static void Pick(string label, string expect = null)
        {
            string title = Prompt();
            var item = Items().FirstOrDefault(i => i.Text.Contains(label));
            Assert.True(item.Value != null, "No item " + label + " in " + title + ": " + string.Join(" | ", Items().Select(i => i.Text)));
            Type(item.Value, expect);
        }

        public static List<string> Lines() { lock (gate) return lines.ToList(); }

        /// <summary>Waits for an output line containing the text and returns it.</summary>
        public static string Wait(string text, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            lock (gate)
                for (int seen = 0; ; )
                {
                    for (; seen < lines.Count; seen++)
                        if (lines[seen].Contains(text))
                        {
                            string hit = lines[seen];
                            lines.RemoveRange(0, seen + 1);
                            return hit;
                        }
                    int left = ms - (int)sw.ElapsedMilliseconds;
                    Assert.True(left > 0, "No line '" + text + "'. Output:\n" + string.Join("\n", lines));
                    Monitor.Wait(gate, left);
                }
        }

        /// <summary>Waits until a session sees what the server sent.</summary>
        public static void Until(Func<bool> seen)
        {
            for (int i = 0; !seen(); i++)
            {
                Assert.True(i < 300, "The server's answer did not arrive.");
                Thread.Sleep(20);
            }
        }

        public static void Clear() { lock (gate) lines.Clear(); }

        /// <summary>A saved server entry for the server stand-in, as Add Server writes it.</summary>
        public static JObj Server(ServerFixture server, string user = "admin", string pass = "adminpass", string channel = "")
        {
            return new JObj { { "name", "Test" }, { "host", "127.0.0.1" }, { "tcp", (long)server.Port }, { "udp", (long)server.Port },
                { "user", user }, { "pass", pass }, { "enc", false }, { "channel", channel }, { "channel_pass", "" } };
        }

        /// <summary>
        /// Fresh settings with the server saved, then the program connects to it (Main Menu 1)
        /// and waits at the Message prompt in the root channel.
        /// </summary>
        public static Thread Connect(ServerFixture server, string user = "admin", string pass = "adminpass")
        {
            var c = Fresh();
            c.Servers.Add(Server(server, user, pass));
            c.Save();
            Clear();
            var t = Run(() => Call("RunSession", 0));
            Wait("Joined root channel");
            Assert.Equal("Message", Prompt());
            return t;
        }

        /// <summary>Another person on the server: a second Session with its own settings.</summary>
        public static Session Other(ServerFixture server, string user, string pass, string channel = "")
        {
            var c = new SecureConfig(Path.Combine(Root, Guid.NewGuid().ToString("N")), "x");
            c.Save();
            var s = new Session(c, Server(server, user, pass, channel));
            Assert.True(s.Open());
            return s;
        }

        public static Session Session { get { return (Session)Get("session"); } }
    }

    /// <summary>The server stand-in, started on a free loopback port with an admin account.</summary>
    public sealed class ServerFixture : IDisposable
    {
        public readonly int Port;
        readonly Process process;

        public ServerFixture()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            process = Start(Port, Path.Combine(App.Root, "server-" + Port));
        }

        /// <summary>The server stand-in on the port, with its state in the folder and the admin account.</summary>
        public static Process Start(int port, string state)
        {
            string dir = Path.GetDirectoryName(new Uri(typeof(ServerFixture).Assembly.CodeBase).LocalPath);
            string exe = Path.GetFullPath(Path.Combine(dir, "../../../../../stubs/TeamTalkServer/bin/Debug/net48/TeamTalkServer.exe"));
            var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} \"{state}\" admin adminpass")
            { UseShellExecute = false, RedirectStandardOutput = true });
            string said = p.StandardOutput.ReadLine();
            Assert.True(said != null && said.StartsWith("Listening"), exe + ": " + said);
            return p;
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (Exception) { }
        }
    }
}
