/*
 * Runs the account administration screens, the generic field forms they are built from, the
 * permission checks and the channel listing for a console TeamTalk client. Accounts are fetched
 * through the session, sorted, and opened in AccountForm. Its fields are closures over a local
 * UserAccount copy, and Form keeps looping them through Menu until a non-field row is picked.
 * Saving always goes through DoNewUserAccount, so a rename is stored as a new account and the old
 * one is deleted afterwards. Permission helpers combine the admin user type, the account's rights
 * and channel operator status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BearWare;

namespace TtCmd
{
    static partial class Program
    {
        /// <summary>
        /// Rights given to accounts created through NewAccount. Channel modification is not among
        /// them, so new users can only make temporary channels unless an admin adds more.
        /// </summary>
        const UserRight DefaultRights =
            UserRight.USERRIGHT_MULTI_LOGIN |
            UserRight.USERRIGHT_VIEW_ALL_USERS |
            UserRight.USERRIGHT_CREATE_TEMPORARY_CHANNEL |
            UserRight.USERRIGHT_UPLOAD_FILES |
            UserRight.USERRIGHT_DOWNLOAD_FILES |
            UserRight.USERRIGHT_TRANSMIT_VOICE |
            UserRight.USERRIGHT_TRANSMIT_VIDEOCAPTURE |
            UserRight.USERRIGHT_TRANSMIT_DESKTOP |
            UserRight.USERRIGHT_TRANSMIT_DESKTOPINPUT |
            UserRight.USERRIGHT_TRANSMIT_MEDIAFILE_AUDIO |
            UserRight.USERRIGHT_TRANSMIT_MEDIAFILE_VIDEO |
            UserRight.USERRIGHT_TEXTMESSAGE_USER |
            UserRight.USERRIGHT_TEXTMESSAGE_CHANNEL;

        static Session session;
        static bool masterMuted;
        /// <summary>
        /// Volatile so that a write from one thread is seen by a loop reading it on another.
        /// </summary>
        static volatile bool escape;
        static Task<TeamTalk5Pro> warm;
        static WasapiCapture.DeviceWatcher deviceWatcher;
        static System.Threading.Timer deviceTimer;
        static System.Threading.Timer transferTimer;
        static FileSystemWatcher watcher;
        static System.Threading.Timer panIdle;
        static int panSwitching;

        /// <summary>
        /// Windows known-folder lookup. LPStruct passes the Guid by reference, a zero return means
        /// success, and the returned path is a native string the caller frees with CoTaskMemFree.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// Builds a normal account with DefaultRights and runs it through PreparedAccount, so no
        /// string field is null.
        /// </summary>
        static UserAccount NewAccount(string username, string password)
        {
            return PreparedAccount(new UserAccount
            {
                szUsername = username,
                szPassword = password,
                uUserType = UserType.USERTYPE_DEFAULT,
                uUserRights = DefaultRights
            });
        }

        /// <summary>
        /// UserAccount is a struct (it is used as UserAccount?), so a caller sees these changes
        /// only through the returned value. Null strings become empty, and a missing or
        /// wrong-length operator array is replaced by 16 zeros, dropping any ids it held.
        /// </summary>
        static UserAccount PreparedAccount(UserAccount a)
        {
            a.szUsername = a.szUsername ?? "";
            a.szPassword = a.szPassword ?? "";
            a.szNote = a.szNote ?? "";
            a.szInitChannel = a.szInitChannel ?? "";
            a.szLastModified = a.szLastModified ?? "";
            a.szLastLoginTime = a.szLastLoginTime ?? "";
            // AutoOpMenu fills exactly 16 slots, so every account it edits needs an array of that
            // length.
            if (a.autoOperatorChannels == null || a.autoOperatorChannels.Length != 16)
            {
                a.autoOperatorChannels = new int[16];
            }
            return a;
        }

        /// <summary>
        /// Returns null in two cases: when the caller is not an admin (with an error sound) or when
        /// the list could not be fetched. Otherwise it returns the accounts sorted by username,
        /// ignoring case.
        /// </summary>
        static List<UserAccount> Accounts(Session s)
        {
            if (!IsAdmin(s))
            {
                Out.Print("Only server admins can see and change accounts.");
                Sounds.Play(Sounds.Kind.Error);
                return null;
            }
            var accounts = s.ListAccounts();
            if (accounts == null)
            {
                Out.Print("Could not get the accounts.");
            }
            return accounts?.OrderBy(a => a.szUsername, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Exact case-insensitive matches win, and only if none exist does it fall back to
        /// substring matches. For example, "bo" against Bob, bobby and Rob has no exact match, so
        /// it offers Bob and bobby in a menu. Returns null when there is no match, on cancel or on
        /// "0".
        /// </summary>
        static UserAccount? FindAccount(Session s, string name)
        {
            var accounts = Accounts(s);
            if (accounts == null)
            {
                return null;
            }
            var exact = accounts.Where(a => a.szUsername.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            var found = exact.Count > 0 ? exact :
                accounts.Where(a => a.szUsername.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (found.Count == 0)
            {
                Out.Print("No account matches " + name + ".");
                return null;
            }
            if (found.Count == 1)
            {
                return found[0];
            }
            // Keys are 1-based, so a pick of "2" becomes found[1] through int.Parse(pick) - 1.
            var choices = found.Select((a, i) => ((i + 1).ToString(), AccountLine(a))).ToList();
            choices.Add(("0", "Cancel"));
            var pick = Menu("Which " + name + "?", choices);
            return pick != null && pick != "0" ? found[int.Parse(pick) - 1] : (UserAccount?)null;
        }

        static string AccountLine(UserAccount a)
        {
            // An empty username is the anonymous account.
            var parts = new List<string> { a.szUsername == "" ? "anonymous" : a.szUsername };
            if ((a.uUserType & UserType.USERTYPE_ADMIN) != 0)
            {
                parts.Add("admin");
            }
            if (a.szNote != "")
            {
                parts.Add(a.szNote);
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// The list is fetched again on every pass so that saves, renames and deletes made in
        /// AccountForm show up. Keys are "a" plus the index into that fresh sorted list. back
        /// reopens the menu on the last row chosen.
        /// </summary>
        static void MenuAccounts(Session s)
        {
            string back = null;
            while (true)
            {
                var accounts = Accounts(s);
                if (accounts == null)
                {
                    return;
                }
                var choices = accounts.Select((a, i) => ("a" + i, AccountLine(a))).ToList();
                choices.Add(("new", "Add an account"));
                choices.Add(("0", "Back"));
                var pick = Menu(string.Format("Accounts, {0}", accounts.Count), choices, back);
                if (pick == null || pick == "0")
                {
                    return;
                }
                back = pick;
                if (pick == "new")
                {
                    AddAccount(s, null, null);
                }
                else
                {
                    AccountForm(s, PreparedAccount(accounts[int.Parse(pick.Substring(1))]), false);
                }
            }
        }

        /// <summary>
        /// With both username and password given it saves at once without a form. Otherwise it
        /// opens the form with the username (or nothing) and a blank password.
        /// </summary>
        static void AddAccount(Session s, string username, string password)
        {
            if (username != null && password != null)
            {
                SaveAccount(s, NewAccount(username, password), true);
                return;
            }
            AccountForm(s, NewAccount(username ?? "", ""), true);
        }

        /// <summary>
        /// The admin check repeats here because AddAccount can call this without going through
        /// Accounts. DoNewUserAccount is used for both new and edited accounts, and a false result
        /// from s.Run is reported as not saved.
        /// </summary>
        static bool SaveAccount(Session s, UserAccount a, bool isNew)
        {
            if (!IsAdmin(s))
            {
                Out.Print("Only server admins can see and change accounts.");
                return false;
            }
            if (!s.Run(() => s.Tt.DoNewUserAccount(PreparedAccount(a))))
            {
                Out.Print("The account was not saved.");
                return false;
            }
            Out.Print(isNew ? "Added account " + a.szUsername + "." : "Saved account " + a.szUsername + ".");
            return true;
        }

        /// <summary>
        /// Declining the confirmation returns false, just like a failed delete, so AccountForm
        /// stays open in both cases.
        /// </summary>
        static bool DeleteAccount(Session s, string username)
        {
            if (!Confirm("Delete the account " + username + "?"))
            {
                return false;
            }
            if (!s.Run(() => s.Tt.DoDeleteUserAccount(username)))
            {
                Out.Print("The account was not deleted.");
                return false;
            }
            Out.Print("Deleted account " + username + ".");
            return true;
        }

        /// <summary>
        /// Prints a read-only summary, skipping empty or zero values. The bitrate is stored in bits
        /// per second, so 64000 prints as "Audio limit 64 kbps."
        /// </summary>
        static void AccountDetails(Session s, UserAccount a)
        {
            Out.Print((a.szUsername == "" ? "Anonymous account" : a.szUsername) + ", " +
                ((a.uUserType & UserType.USERTYPE_ADMIN) != 0 ? "admin" : "normal account") + ".");
            if (a.szNote != "")
            {
                Out.Print("Note " + a.szNote + ".");
            }
            if (a.szInitChannel != "")
            {
                Out.Print("Joins " + a.szInitChannel + " at login.");
            }
            var rights = RightList.Where(r => (a.uUserRights & r.Item1) != 0).Select(r => r.Item2).ToArray();
            Out.Print(rights.Length == 0 ? "No rights." : "Rights: " + string.Join(", ", rights) + ".");
            // Zero slots in the operator array are unused, so only positive ids are turned into
            // names.
            var ops = (a.autoOperatorChannels ?? new int[0]).Where(id => id > 0).Select(s.ChannelName).ToArray();
            if (ops.Length != 0)
            {
                Out.Print("Operator in: " + string.Join(", ", ops) + ".");
            }
            if (a.nAudioCodecBpsLimit > 0)
            {
                Out.Print(string.Format("Audio limit {0} kbps.", a.nAudioCodecBpsLimit / 1000));
            }
            if (a.abusePrevent.nCommandsLimit > 0)
            {
                Out.Print(string.Format(
                    "At most {0} commands per {1} milliseconds.",
                    a.abusePrevent.nCommandsLimit,
                    a.abusePrevent.nCommandsIntervalMSec));
            }
            if (a.szLastLoginTime != "")
            {
                Out.Print("Last login " + a.szLastLoginTime + ".");
            }
            if (a.szLastModified != "")
            {
                Out.Print("Last changed " + a.szLastModified + ".");
            }
        }

        /// <summary>
        /// Every field closure captures the local copy a, so edits reach the server only when
        /// SaveAccount succeeds. Cancel discards them.
        /// </summary>
        static void AccountForm(Session s, UserAccount a, bool isNew)
        {
            var original = a.szUsername;
            // The order of this list matters, because fields[5], fields[6] and fields[9] below are
            // patched by index (rights, operator channels and flood interval).
            var fields = new List<Field>
            {
                Text("user", "Username", () => a.szUsername, v => a.szUsername = v),
                Text("pass", "Password", () => a.szPassword, v => a.szPassword = v, true),
                Choice("type", "Type", new[]
                {
                    (UserType.USERTYPE_DEFAULT, "normal"),
                    (UserType.USERTYPE_ADMIN, "admin")
                }, () => a.uUserType, v => a.uUserType = v),
                Text("note", "Note", () => a.szNote, v => a.szNote = v),
                Text("init", "Channel to join at login", () => a.szInitChannel, v => a.szInitChannel = v),
                Do("rights", "Rights", () => { var x = RightsMenu(a); if (x.HasValue) { a.uUserRights = x.Value; } }),
                Do("ops", "Operator in channels", () => a = AutoOpMenu(s, a)),
                Number("bps", "Audio bitrate limit", () => a.nAudioCodecBpsLimit / 1000,
                    v => a.nAudioCodecBpsLimit = v * 1000, 0, 1000, 8, "",
                    v => v == 0 ? "none" : string.Format("{0} kbps", v)),
                Number("cmds", "Command flood limit", () => a.abusePrevent.nCommandsLimit,
                    v => a.abusePrevent.nCommandsLimit = v, 0, 10000, 1, "",
                    v => v == 0 ? "none" : string.Format("{0} commands", v)),
                Number("cmdms", "Flood limit time", () => a.abusePrevent.nCommandsIntervalMSec,
                    v => a.abusePrevent.nCommandsIntervalMSec = v, 0, 3600000, 1000, " milliseconds")
            };
            // Counts the RightList entries set on the account, for example "5 of 14", or "all"
            // when every listed right is set.
            fields[5].Show = () => RightList.Count(r => (a.uUserRights & r.Item1) != 0) == RightList.Length ? "all" :
                RightList.Count(r => (a.uUserRights & r.Item1) != 0) + " of " + RightList.Length;
            // Counts only positive ids, because zero slots are empty.
            fields[6].Show = () => string.Format("{0} channels", (a.autoOperatorChannels ?? new int[0]).Count(id => id > 0));
            // The interval means nothing without a command limit, so it is hidden while the limit
            // is 0.
            fields[9].Visible = () => a.abusePrevent.nCommandsLimit > 0;
            if (!isNew)
            {
                // These rows have only Show, so choosing them does nothing and the form stays
                // open.
                fields.Add(new Field { Key = "login", Label = "Last login", Show = () => a.szLastLoginTime });
                fields.Add(new Field { Key = "mod", Label = "Last changed", Show = () => a.szLastModified });
            }
            var extra = new List<(string, string)> { ("save", isNew ? "Add account" : "Save changes") };
            if (!isNew)
            {
                extra.Add(("delete", "Delete account"));
            }
            extra.Add(("0", "Cancel"));
            // Uses the name the account had on opening, so typing a new username does not change
            // the heading.
            var title = isNew ? "New account" : "Account " + original;
            while (true)
            {
                var pick = Form(title, fields, extra);
                if (pick == null || pick == "0")
                {
                    return;
                }
                if (pick == "delete")
                {
                    // A successful delete closes the form. A declined or failed one goes back to
                    // it.
                    if (DeleteAccount(s, original))
                    {
                        return;
                    }
                    continue;
                }
                // A changed username is saved as a new account. For example, renaming bob to rob
                // prints "Added account rob."
                if (SaveAccount(s, a, isNew || a.szUsername != original))
                {
                    break;
                }
            }
            // After a rename, the account under the old name is removed, so bob in the example is
            // deleted once rob is saved.
            if (!isNew && a.szUsername != original)
            {
                s.Run(() => s.Tt.DoDeleteUserAccount(original));
            }
        }

        /// <summary>
        /// Edits the set of auto-operator channels and writes it back into a fresh 16-slot array.
        /// Because UserAccount is a struct, the caller must use the returned value.
        /// </summary>
        static UserAccount AutoOpMenu(Session s, UserAccount a)
        {
            var ids = new HashSet<int>(a.autoOperatorChannels.Where(id => id > 0));
            var fields = ChannelTree(s).Select(c =>
            {
                var key = "c" + c.nChannelID;
                // ChannelLine starts with the channel name followed by comma-separated details, so
                // only the part before the first comma is kept.
                var line = ChannelLine(s, c, true).Split(',')[0];
                var parent = c.nParentID > 0
                    ? GetChannel(s, c.nParentID) is Channel p && p.szName != "" ? ", in " + p.szName : ""
                    : "";
                return Bool(key, line + parent, () => ids.Contains(c.nChannelID), on =>
                {
                    if (!on)
                    {
                        ids.Remove(c.nChannelID);
                    }
                    else if (ids.Count >= 16)
                    {
                        Out.Print(string.Format("At most {0} channels.", 16));
                    }
                    else
                    {
                        ids.Add(c.nChannelID);
                    }
                });
            }).ToList();
            // The only extra row is Done, and the result is ignored, so leaving the form by any
            // means keeps the toggles.
            Form("Operator in channels", fields, new List<(string, string)> { ("0", "Done") });
            a.autoOperatorChannels = new int[16];
            int n = 0;
            // The set holds at most 16 ids, so n never passes the array end. Slots it does not
            // fill stay 0, and the ids follow HashSet enumeration order.
            foreach (var id in ids)
            {
                a.autoOperatorChannels[n++] = id;
            }
            return a;
        }

        /// <summary>
        /// Ignores the step direction: any step or Enter flips the value.
        /// </summary>
        static Field Bool(string key, string label, Func<bool> get, Action<bool> set)
        {
            return new Field
            {
                Key = key, Label = label,
                Show = () => get() ? "yes" : "no",
                Step = _ => set(!get())
            };
        }

        /// <summary>
        /// If the current value is not among the choices, FirstOrDefault yields a default tuple
        /// with a null label, so the value's ToString is shown.
        /// </summary>
        static Field Choice<T>(string key, string label, (T, string)[] choices, Func<T> get, Action<T> set)
        {
            return new Field
            {
                Key = key, Label = label,
                Show = () => choices.FirstOrDefault(c => Equals(c.Item1, get())).Item2 ?? get().ToString(),
                Step = d =>
                {
                    // A value that is not found steps to the first choice. With two choices, at 1
                    // and d = 1 gives (2 % 2 + 2) % 2 = 0, and at 0 and d = -1 gives (-1 + 2) % 2
                    // = 1. The second modulo is needed because C# % keeps the sign of a negative
                    // dividend.
                    var at = Array.FindIndex(choices, c => Equals(c.Item1, get()));
                    set(choices[(((at < 0 ? 0 : at + d) % choices.Length) + choices.Length) % choices.Length].Item1);
                }
            };
        }

        /// <summary>
        /// Arrow steps are clamped to min and max. For example, the bitrate field at 4 stepping
        /// down gives Math.Max(0, -4) = 0, and at 1000 stepping up stays at 1000. A typed value
        /// outside the range is rejected, not clamped. When show is given, it replaces the
        /// number-and-unit text.
        /// </summary>
        static Field Number(string key, string label, Func<int> get, Action<int> set, int min, int max, int step, string unit = "", Func<int, string> show = null)
        {
            return new Field
            {
                Key = key, Label = label,
                Show = () => show != null ? show(get()) : string.Format("{0}{1}", get(), unit),
                Step = d => set(Math.Max(min, Math.Min(max, get() + d * step))),
                OnEnter = () =>
                {
                    var typed = AskInt(string.Format("{0}, {1} to {2}{3}:", label, min, max, unit));
                    if (typed == null)
                    {
                        return;
                    }
                    var n = (int)typed;
                    if (n < min || n > max)
                    {
                        Out.Print(string.Format("Must be from {0} to {1}.", min, max));
                    }
                    else
                    {
                        set(n);
                    }
                }
            };
        }

        /// <summary>
        /// A secret field shows only "set" or "none", never its value. A cancelled prompt (null)
        /// keeps the old text, and a blank answer stores an empty string.
        /// </summary>
        static Field Text(string key, string label, Func<string> get, Action<string> set, bool secret = false)
        {
            return new Field
            {
                Key = key, Label = label,
                Show = () => secret ? (get() == "" ? "none" : "set") : (get() == "" ? "none" : get()),
                OnEnter = () =>
                {
                    var text = Ask(label + " (blank for none):", secret);
                    if (text != null)
                    {
                        set(text);
                    }
                }
            };
        }

        static Field Do(string key, string label, Action run)
        {
            return new Field { Key = key, Label = label, OnEnter = run };
        }

        /// <summary>
        /// Shows the visible fields followed by the extra rows. It returns the key of any extra
        /// row, or null when Menu returns null. Choosing a field runs its OnEnter or, if it has
        /// none, steps it forward once and speaks the new text. back keeps focus on the last chosen
        /// row across passes.
        /// </summary>
        static string Form(string title, List<Field> fields, List<(string, string)> extra)
        {
            string back = null;
            while (true)
            {
                var shown = fields.Where(f => f.Visible()).ToList();
                var rows = shown.Select(f => (f.Key, f.Text)).Concat(extra).ToList();
                var pick = Menu(title, rows, back ?? rows.FirstOrDefault().Item1,
                    (key, dir) =>
                    {
                        var f = shown.FirstOrDefault(x => x.Key == key);
                        if (f == null || f.Step == null)
                        {
                            return null;
                        }
                        f.Step(dir);
                        // If a step changed which fields are visible, it is undone so that the
                        // rows stay in line with the menu on screen. For example, stepping the
                        // command limit from 1 to 0 would hide the interval row, so that step is
                        // reverted, and 0 can then only be typed.
                        if (!fields.Where(x => x.Visible()).Select(x => x.Key).SequenceEqual(shown.Select(x => x.Key)))
                        {
                            f.Step(-dir);
                            return null;
                        }
                        return f.Text;
                    });
                if (pick == null)
                {
                    return null;
                }
                back = pick;
                var field = shown.FirstOrDefault(x => x.Key == pick);
                if (field == null)
                {
                    // Keys that are not shown fields come from the extra rows and end the form.
                    return pick;
                }
                if (field.OnEnter != null)
                {
                    field.OnEnter();
                }
                else if (field.Step != null)
                {
                    field.Step(1);
                    Speech.Say(field.Text);
                }
            }
        }

        static bool Confirm(string question)
        {
            // "No" is listed first, and any result other than "yes", including a cancel, counts as
            // a refusal.
            return Menu(question, new List<(string, string)> { ("no", "No"), ("yes", "Yes") }) == "yes";
        }

        static bool IsAdmin(Session s)
        {
            return (s.Tt.GetMyUserType() & UserType.USERTYPE_ADMIN) != 0;
        }

        /// <summary>
        /// Admins pass for every right. Otherwise the check reads the caller's own account, and a
        /// failed read counts as not having the right.
        /// </summary>
        static bool Can(Session s, UserRight right)
        {
            var me = new UserAccount();
            return IsAdmin(s) || (s.Tt.GetMyUserAccount(ref me) && (me.uUserRights & right) != 0);
        }

        static bool Allowed(Session s, UserRight right, string what, int opChannel = 0)
        {
            // A channel operator of opChannel is allowed even without the right. An opChannel of 0
            // skips that check.
            if (!Can(s, right) && !(opChannel > 0 && s.Tt.IsChannelOperator(s.Tt.GetMyUserID(), opChannel)))
            {
                Out.Print("You do not have permission to " + what + " on this server.");
                Sounds.Play(Sounds.Kind.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Channel id 0 or below never grants operator status.
        /// </summary>
        static bool MayOp(Session s, int channelId)
        {
            return channelId > 0 && s.Tt.IsChannelOperator(s.Tt.GetMyUserID(), channelId);
        }

        /// <summary>
        /// The same test as Allowed, but silent, for deciding which menu rows to offer.
        /// </summary>
        static bool May(Session s, UserRight right, int opChannel = 0)
        {
            return Can(s, right) || MayOp(s, opChannel);
        }

        static bool MayCreate(Session s)
        {
            return Can(s, UserRight.USERRIGHT_MODIFY_CHANNELS) ||
                Can(s, UserRight.USERRIGHT_CREATE_TEMPORARY_CHANNEL);
        }

        /// <summary>
        /// Being operator of the channel itself is enough, and because of short-circuiting no
        /// update is sent when permission fails.
        /// </summary>
        static bool UpdateChannel(Session s, Channel ch)
        {
            return Allowed(s, UserRight.USERRIGHT_MODIFY_CHANNELS, "change this channel", ch.nChannelID) &&
                s.Run(() => s.Tt.DoUpdateChannel(Prepared(ch)));
        }

        /// <summary>
        /// Returns null when the channel is unknown to the client.
        /// </summary>
        static Channel? GetChannel(Session s, int id)
        {
            var c = new Channel();
            return s.Tt.GetChannel(id, ref c) ? c : (Channel?)null;
        }

        /// <summary>
        /// A failed lookup or a null list gives an empty array, so callers can count without
        /// checks.
        /// </summary>
        static User[] UsersIn(Session s, int channelId)
        {
            return s.Tt.GetChannelUsers(channelId, out var users) && users != null ? users : new User[0];
        }

        /// <summary>
        /// Builds a depth-first list starting from channels whose parent id is 0, with siblings
        /// ordered by name. For example, root 1 with children A 2 and B 3, where A has child C 4,
        /// gives root, A, C, B. Channels whose parent chain does not reach id 0 are left out.
        /// </summary>
        static List<Channel> ChannelTree(Session s)
        {
            var all = s.Channels();
            var list = new List<Channel>();
            void Walk(int parent)
            {
                foreach (var ch in all.Where(c => c.nParentID == parent).OrderBy(c => c.szName))
                {
                    list.Add(ch);
                    Walk(ch.nChannelID);
                }
            }
            Walk(0);
            return list;
        }

        static string ChannelLine(Session s, Channel c, bool withParent)
        {
            // The user count comes from the client's channel user list and is checked again for
            // every line.
            var count = UsersIn(s, c.nChannelID).Length;
            var parts = new List<string> { string.IsNullOrEmpty(c.szName) ? "Root channel" : c.szName };
            // An example of the result is "Lobby, in root channel, 1 person, password, you are
            // here". An empty name marks the root channel.
            if (withParent && c.nParentID > 0 && GetChannel(s, c.nParentID) is Channel p)
            {
                parts.Add("in " + (string.IsNullOrEmpty(p.szName) ? "root channel" : p.szName));
            }
            parts.Add(count == 1 ? "1 person" : string.Format("{0} people", count));
            if (c.bPassword)
            {
                parts.Add("password");
            }
            if ((c.uChannelType & ChannelType.CHANNEL_HIDDEN) != 0)
            {
                parts.Add("hidden");
            }
            if (c.nChannelID == s.Tt.GetMyChannelID())
            {
                parts.Add("you are here");
            }
            return string.Join(", ", parts);
        }

        // "Channels" starts in your own channel.
        static void MenuChannels(Session s)
        {
            string back = "c" + s.Tt.GetMyChannelID();
            while (true)
            {
                // Rebuilt on every pass so that new channels and current head counts show.
                var choices = ChannelTree(s).Select(c => ("c" + c.nChannelID, ChannelLine(s, c, true))).ToList();
                if (MayCreate(s))
                {
                    choices.Add(("new", "Create a channel"));
                }
                if (MayBan(s, 0))
                {
                    choices.Add(("bans", "Server bans"));
                }
                choices.Add(("0", "Back"));
                var pick = Menu("Channels", choices, back);
                if (pick == null || pick == "0")
                {
                    return;
                }
                back = pick;
                if (pick == "bans")
                {
                    MenuBans(s, 0);
                }
                else if (pick == "new")
                {
                    // A new channel goes under the caller's current channel, or under the root
                    // when the caller is in none.
                    CreateChannel(s, s.Tt.GetMyChannelID() > 0 ? s.Tt.GetMyChannelID() : s.Tt.GetRootChannelID());
                }
                else
                {
                    // Keys are "c" plus the channel id, so the text after the first character is
                    // the id.
                    MenuChannel(s, int.Parse(pick.Substring(1)));
                }
            }
        }
    }
}
