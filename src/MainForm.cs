using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace TtCmd
{
    // Black window with a white accessible history log the user browses with AT navigation,
    // and a single input line at the bottom (like curses: always type in the line below).
    internal sealed class MainForm : Form
    {
        private static readonly Color Back = Color.Black;
        private static readonly Color Fore = Color.Gainsboro;
        private readonly TextBox log;
        private readonly TextBox input;
        private readonly ListBox menu;
        private readonly Label promptLabel;
        private readonly Panel transfers;
        private readonly Dictionary<int, TransferBar> bars = new Dictionary<int, TransferBar>();
        private readonly ManualResetEventSlim answered = new ManualResetEventSlim();
        private string answer;
        private bool waiting;
        private bool waitingMenu;
        private Func<string, int, string> adjust;
        private List<(string Value, string Text)> menuItems = new List<(string, string)>();
        private bool secret;
        public event Action Escape;
        public event Action<int> CancelTransfer;
        public volatile bool IsClosing;
        public const string DeletePrefix = "\u0001delete:";
        private bool menuAllowsDelete;
        private readonly NotifyIcon tray;
        private bool trayWanted;
        private string lastMenuTitle = "";
        private string lastPrompt = "";
        public Func<bool> MinimizeToTray = () => false;

        public MainForm()
        {
            Text = "ttcmd";
            BackColor = Back;
            ForeColor = Fore;
            Font = new Font("Consolas", 11f);
            ClientSize = new Size(960, 600);
            StartPosition = FormStartPosition.CenterScreen;

            log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.None, WordWrap = true,
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Back, ForeColor = Fore,
                AccessibleName = "History", TabIndex = 2 };
            menu = new ListBox { Dock = DockStyle.Bottom, BorderStyle = BorderStyle.None, BackColor = Back,
                ForeColor = Fore, IntegralHeight = false, Visible = false, TabIndex = 0 };
            var prompt = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = Back };
            promptLabel = new Label { Dock = DockStyle.Left, AutoSize = true, ForeColor = Fore, Padding = new Padding(0, 3, 4, 0) };
            input = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Back, ForeColor = Color.White, TabIndex = 1,
                Multiline = true, AcceptsReturn = false, WordWrap = false, ScrollBars = ScrollBars.None };
            prompt.Controls.Add(input);
            prompt.Controls.Add(promptLabel);
            transfers = new Panel { Dock = DockStyle.Bottom, Height = 0, BackColor = Back, Visible = false, TabIndex = 2 };
            prompt.TabIndex = 1;
            log.TabIndex = 3;
            Controls.Add(transfers);
            Controls.Add(prompt);
            Controls.Add(menu);
            Controls.Add(log);
            // Docked controls at the back of the z-order lay out first. Bringing the fill-docked
            // log to the front makes it take only the space the bottom panels leave.
            log.BringToFront();

            tray = new NotifyIcon { Text = "ttcmd" };
            try { tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { tray.Icon = SystemIcons.Application; }
            try { Icon = tray.Icon; } catch { }
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open ttcmd", null, (_, _) => RestoreFromTray());
            trayMenu.Items.Add("Quit", null, (_, _) => Close());
            tray.ContextMenuStrip = trayMenu;
            tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) RestoreFromTray(); };
            // Minimizing hides the window to the tray when the owner asks for it.
            Resize += (_, _) =>
            {
                // MinimizeToTray is asked at every minimize. By default it returns false, so
                // minimizing behaves normally.
                if (WindowState == FormWindowState.Minimized && MinimizeToTray())
                {
                    tray.Visible = true;
                    Hide();
                }
            };
            FormClosed += (_, _) => { tray.Visible = false; tray.Dispose(); };

            input.KeyDown += InputKeyDown;
            menu.KeyDown += MenuKeyDown;
            menu.KeyPress += MenuKeyPress;
            menu.DoubleClick += (_, _) => AnswerMenuSelection();
            // IsClosing is set before Answer so that Answer passes its guard even when nothing is
            // waiting. A script thread blocked in Wait then wakes and receives null.
            FormClosing += (_, _) => { IsClosing = true; Answer(null); };
        }

        public void AppendLine(string text)
        {
            if (IsClosing) return;
            if (InvokeRequired) { try { BeginInvoke(new Action(() => AppendLine(text))); } catch { } return; }
            // Past 400,000 characters the oldest 200,000 are dropped, keeping roughly the newest
            // half. For example, 400,010 characters become 200,010.
            if (log.TextLength > 400_000) log.Text = log.Text.Substring(200_000);
            // Every line ending is turned into CRLF, which a multiline TextBox needs to show a
            // line break.
            log.AppendText(text.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n");
        }

        // Blocks the (background) script thread until the user answers.
        public string Ask(string prompt, bool isSecret)
        {
            return Wait(delegate()
            {
                waitingMenu = false;
                menu.Visible = false;
                secret = isSecret;
                promptLabel.Text = prompt;
                input.AccessibleName = prompt.TrimEnd(':', ' ');
                input.UseSystemPasswordChar = isSecret;
                input.Clear();
                // The prompt is spoken again only when it differs from the previous one.
                FocusOrSay(input, prompt != lastPrompt ? prompt : null);
                lastPrompt = prompt;
            });
        }

        public string ShowMenu(string title, List<(string Value, string Text)> items, int selected, Func<string, int, string> onAdjust = null, bool allowDelete = false)
        {
            return Wait(delegate()
            {
                waitingMenu = true;
                adjust = onAdjust;
                menuAllowsDelete = allowDelete;
                secret = false;
                menuItems = items;
                AppendLine("");
                AppendLine(title);
                foreach (var item in items) AppendLine("  " + item.Text);
                menu.BeginUpdate();
                menu.Items.Clear();
                foreach (var item in items) menu.Items.Add(item.Text);
                menu.EndUpdate();
                // The selection is clamped into range, and an empty list selects nothing. For
                // example, selected 9 with 4 items becomes 3.
                menu.SelectedIndex = items.Count == 0 ? -1 : Math.Max(0, Math.Min(selected, items.Count - 1));
                menu.AccessibleName = title;
                // At most 14 rows are shown. For example, 20 items with an ItemHeight of 18 give a
                // height of 258.
                menu.Height = Math.Min(items.Count, 14) * menu.ItemHeight + 6;
                menu.Visible = true;
                promptLabel.Text = title;
                input.AccessibleName = title;
                input.UseSystemPasswordChar = false;
                input.Clear();
                // Same menu again (e.g., after adjusting a step in place): keep you where you are
                // quietly, rather than re-announcing the title and first item.
                bool samePage = title == lastMenuTitle && menu.Focused;
                FocusOrSay(menu, samePage ? null : $"{title}, {menu.SelectedItem}");
                lastMenuTitle = title;
                // Clearing lastPrompt makes the next Ask announce its prompt even if it matches
                // the one used before this menu.
                lastPrompt = "";
            });
        }

        /// <summary>
        /// Reset happens before the UI shows the prompt, so a Set left over from an earlier prompt
        /// cannot release this wait. Invoke is synchronous, so the prompt state is in place before
        /// this thread blocks. If the window handle is gone, Invoke throws and this returns null
        /// instead of blocking forever.
        /// </summary>
        private string Wait(Action show)
        {
            if (IsClosing) return null;
            answered.Reset();
            try { Invoke(new Action(() => { waiting = true; show(); })); } catch { return null; }
            answered.Wait();
            // Once closing has started, every prompt yields null, whatever answer was stored.
            return IsClosing ? null : answer;
        }

        // If the control already has focus, speak the text; otherwise move focus there
        // and let the screen reader announce it.
        private void FocusOrSay(Control c, string sayIfFocused)
        {
            if (c.Focused || ActiveControl == c)
            {
                if (sayIfFocused != null) Speech.Say(sayIfFocused);
                return;
            }
            c.Focus();
            Speech.DelayAfterFocus();
        }

        // Tray support
        public void RestoreFromTray()
        {
            if (InvokeRequired) { try { BeginInvoke(new Action(RestoreFromTray)); } catch { } return; }
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            // The user's preference is reapplied now that the window is visible, hiding the icon
            // if it was shown only because the window was hidden.
            TrayIconWanted(trayWanted);
        }

        public void HideToTray()
        {
            if (InvokeRequired) { try { BeginInvoke(new Action(HideToTray)); } catch { } return; }
            tray.Visible = true;
            Hide();
        }

        // Removes the tray icon now; on Windows an icon otherwise lingers into the next process lifetime.
        public void RemoveTrayIcon()
        {
            try
            {
                // Invoke is synchronous, so the icon is gone by the time this returns.
                Invoke(new Action(() => { tray.Visible = false; tray.Dispose(); }));
            }
            catch { /* window already gone */ }
        }

        // The tray icon shows when the user wants it, and always while the window is hidden.
        public void TrayIconWanted(bool on)
        {
            if (InvokeRequired) { try { BeginInvoke(new Action(() => TrayIconWanted(on))); } catch { } return; }
            trayWanted = on;
            // While the window is hidden the icon always shows, so the window can still be
            // reopened.
            tray.Visible = on || !Visible;
        }

        public string SaveFile(string title, string filter, string fileName)
        {
            string chosen = null;
            try
            {
                Invoke(new Action(() =>
                {
                    using (var dlg = new SaveFileDialog { Title = title, Filter = filter, FileName = fileName, OverwritePrompt = true })
                        if (dlg.ShowDialog(this) == DialogResult.OK) chosen = dlg.FileName;
                    // Under Mono without a window manager, keys reach no control until one takes focus again.
                    ActiveControl?.Focus();
                }));
            }
            catch { }
            return chosen;
        }

        // Transfer progress, accessibly: each active transfer is a ProgressBar in the transfers
        // panel, and moving focus onto one makes its name and percentage the current accessible
        // description, so the reader can speak a transfer's progress whenever you want to hear it.
        // It is deliberately not spoken on its own.
        public void SetTransfer(int id, string name, int percent)
        {
            if (IsClosing) return;
            if (InvokeRequired) { try { BeginInvoke(new Action(() => SetTransfer(id, name, percent))); } catch { } return; }
            if (!bars.TryGetValue(id, out var bar))
            {
                bar = new TransferBar { Dock = DockStyle.Top, Height = 18, Minimum = 0, Maximum = 100 };
                bar.KeyDown += (_, e) =>
                {
                    // Delete cancels the transfer this bar is showing.
                    if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; CancelTransfer?.Invoke(id); return; }
                    if (e.KeyCode != Keys.Escape) return;
                    e.SuppressKeyPress = true;
                    if (waiting && waitingMenu) menu.Focus(); else input.Focus();
                };
                bars[id] = bar;
                transfers.Controls.Add(bar);
                LayoutTransfers();
            }
            bar.AccessibleName = name;
            // The value is clamped to 0–100, because ProgressBar throws for values outside Minimum
            // and Maximum.
            bar.Value = Math.Max(0, Math.Min(100, percent));
        }

        public void RemoveTransfer(int id)
        {
            if (IsClosing) return;
            if (InvokeRequired) { try { BeginInvoke(new Action(() => RemoveTransfer(id))); } catch { } return; }
            if (!bars.TryGetValue(id, out var bar)) return;
            bars.Remove(id);
            // Focus is read before the bar is removed, since removal moves focus elsewhere. Focus
            // then returns to whichever control the pending prompt uses.
            bool hadFocus = bar.Focused;
            transfers.Controls.Remove(bar);
            bar.Dispose();
            LayoutTransfers();
            if (hadFocus) { if (waiting && waitingMenu) menu.Focus(); else input.Focus(); }
        }

        private void LayoutTransfers()
        {
            // Number the bars in order and size the panel to fit them.
            int i = 0;
            // Tab order follows the panel's control collection order.
            foreach (Control c in transfers.Controls) c.TabIndex = i++;
            // Each bar takes 18 pixels, the same as its Height.
            transfers.Height = bars.Count * 18;
            transfers.Visible = bars.Count > 0;
        }

        // Native open-file dialog (modal, must run on the UI thread); returns null if cancelled
        // or if the window went away while we were waiting.
        public string PickFile(string title, string filter = "All files|*.*")
        {
            string chosen = null;
            try
            {
                Invoke(new Action(() =>
                {
                    using (var dlg = new OpenFileDialog { Title = title, CheckFileExists = true, Filter = filter })
                        if (dlg.ShowDialog(this) == DialogResult.OK) chosen = dlg.FileName;
                    // Under Mono without a window manager, keys reach no control until one takes focus again.
                    ActiveControl?.Focus();
                }));
            }
            catch { }
            return chosen;
        }

        public void SetTitle(string title)
        {
            // This posts to the UI thread and can be called from any thread. It does nothing if
            // the window handle no longer exists.
            try { BeginInvoke(new Action(() => Text = title)); } catch { }
        }

        public void Interrupt()
        {
            try { BeginInvoke(new Action(() => Answer(null))); } catch { }
        }

        private void Answer(string a)
        {
            // Answers count only while a prompt is waiting, or during closing. Clearing waiting
            // first means a second Enter or Escape before the next prompt is ignored.
            if (!waiting && !IsClosing) return;
            waiting = false;
            answer = a;
            answered.Set();
        }

        // The message prompt is where Up/Down walk back through earlier messages. It must not
        // fire on the main menu (Up/Down select items there) or while a secret is being typed.
        private bool AtMessageLine => waiting && !secret && !waitingMenu && promptLabel.Text == "Message";

        // Commands like /help also count as messages for history, so Up/Down can repeat them.
        private bool KeepsHistory => AtMessageLine || (waiting && waitingMenu && input.Text.StartsWith("/"));

        private readonly List<string> history = new List<string>();
        private int historyAt;
        private string draft = "";

        // Up/Down step through the history; stepping past the newest message brings back what
        // you were typing, so browsing never loses a draft.
        private void Recall(int dir)
        {
            if (history.Count == 0) return;
            // The draft is saved only when leaving the draft slot, so browsing back and forth
            // keeps what was typed.
            if (historyAt == history.Count) draft = input.Text;
            // historyAt ranges from 0 to Count, where Count is the slot holding the draft. With
            // three entries at slot 3, Up moves to 2; Down at slot 3 stays put and says "Newest".
            int next = Math.Max(0, Math.Min(history.Count, historyAt + dir));
            if (next == historyAt) { Speech.Say(dir < 0 ? "Oldest" : "Newest"); return; }
            historyAt = next;
            string text = next == history.Count ? draft : history[next];
            input.Text = text;
            input.SelectionStart = text.Length;
            Speech.Say(text == "" ? "Blank" : text);
        }

        private void Remember(string text)
        {
            if (text.Trim() == "") return;
            // A repeat of the latest entry is not stored twice. The list keeps at most 200
            // entries, dropping the oldest, and the pointer returns to the draft slot.
            if (history.Count == 0 || history[history.Count - 1] != text) history.Add(text);
            if (history.Count > 200) history.RemoveAt(0);
            historyAt = history.Count;
            draft = "";
        }

        private void InputKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) && e.Modifiers == Keys.None
                && AtMessageLine && !input.Text.Contains("\n"))
            {
                e.Handled = e.SuppressKeyPress = true;
                Recall(e.KeyCode == Keys.Up ? -1 : 1);
                return;
            }
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                if (!waiting) return;
                var text = input.Text;
                if (KeepsHistory) Remember(text);
                else historyAt = history.Count;
                if (!waitingMenu && promptLabel.Text != "Message")
                    AppendLine(promptLabel.Text + " " + (secret ? new string('*', text.Length) : text));
                input.Clear();
                Answer(text);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                if (waiting && waitingMenu) { menu.Focus(); return; }
                // Escape cancels a non-message prompt with null. On the message line, or when
                // nothing is waiting, it raises Escape for the owner.
                if (waiting && promptLabel.Text != "Message") { input.Clear(); Answer(null); return; }
                Escape?.Invoke();
            }
        }

        private void MenuKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) && waiting && adjust != null)
            {
                int i = menu.SelectedIndex;
                if (i < 0 || i >= menuItems.Count) return;
                string label = adjust(menuItems[i].Value, e.KeyCode == Keys.Right ? 1 : -1);
                // A null label from adjust means no change. The key is left unhandled, so the
                // list's own arrow handling still runs.
                if (label == null) return;
                e.Handled = e.SuppressKeyPress = true;
                // The stored value is kept and only the label changes, both in menuItems and in
                // the visible list.
                menuItems[i] = (menuItems[i].Value, label);
                menu.Items[i] = label;
                menu.SelectedIndex = i;
                return;
            }
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                e.SuppressKeyPress = true;
                AnswerMenuSelection();
            }
            else if (e.KeyCode == Keys.Delete && waiting && menuAllowsDelete)
            {
                // Only on menus that allow deleting their entries.
                e.SuppressKeyPress = true;
                int i = menu.SelectedIndex;
                // The prefix marks this answer as a delete request rather than a selection of the
                // same value.
                if (i >= 0 && i < menuItems.Count) Answer(DeletePrefix + menuItems[i].Value);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Like everywhere else in the UI: Escape backs out of the menu (to main, or exits
                // on the main menu) rather than re-reading it. With nothing waiting, as on the
                // input line, it goes to the owner, which stops a connect that is retrying.
                e.SuppressKeyPress = true;
                if (!waiting) { Escape?.Invoke(); return; }
                string back = null;
                foreach (var item in menuItems)
                    if (item.Value == "0") back = "0";
                Answer(back);
            }
        }

        // Pressing a digit while the menu is focused selects and activates the item whose value
        // is that digit; '/' moves to the input line to start a command.
        private void MenuKeyPress(object sender, KeyPressEventArgs e)
        {
            if (!waiting) return;
            if (e.KeyChar == '/')
            {
                e.Handled = true;
                input.Focus();
                input.Text = "/";
                input.SelectionStart = 1;
                return;
            }
            if (char.IsDigit(e.KeyChar))
            {
                for (int i = 0; i < menuItems.Count; i++)
                {
                    // Only values that are exactly one digit can be reached this way, so an item
                    // with value "10" is reached only by selection.
                    if (menuItems[i].Value != e.KeyChar.ToString()) continue;
                    e.Handled = true;
                    menu.SelectedIndex = i;
                    AnswerMenuSelection();
                    return;
                }
            }
        }

        private void AnswerMenuSelection()
        {
            if (!waiting || menu.SelectedIndex < 0 || menu.SelectedIndex >= menuItems.Count) return;
            Answer(menuItems[menu.SelectedIndex].Value);
        }

        // A ProgressBar that can take focus, so the screen reader speaks its name and percentage
        // whenever focus moves onto it.
        private sealed class TransferBar : ProgressBar
        {
            public TransferBar()
            {
                // A plain ProgressBar cannot take focus. These two settings make it reachable by
                // Tab and focusable.
                SetStyle(ControlStyles.Selectable, true);
                TabStop = true;
            }
        }
    }
}
