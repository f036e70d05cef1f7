/*
 * Lists every stored profile as a card where the user can create, import, export, rename,
 * duplicate, delete and select profiles, and set each profile's switching shortcut and the
 * programs that switch to it. Shown rebuilds the whole list through Refresh, reading fresh data
 * from App.Data. Every handler edits a Profile, writes it back with App.Data.SaveProfile, and then
 * calls App.Changed. Apart from the controls it builds, the page keeps no profile state of its
 * own. Import and export results, and warnings about programs already in use, all go to the single
 * note under the header through Say.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Keystone.Core;

namespace Keystone.Ui;

/// <summary>Keep more than one set of rules and switch between them. Each has its own rules, keyboard shortcut, and windows to switch it on for.</summary>
public sealed class ProfilesPage : PageBase
{
    public override string Title { get { return "Profiles"; } }

    private readonly StackPanel _list = new StackPanel();
    /// <summary>
    /// One status line shared by import, export and program-add messages, hidden until Say gives it
    /// text.
    /// </summary>
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, false, true);

    public ProfilesPage()
    {
        var create = Kit.Primary("New profile…", delegate
        {
            // A cancelled or empty name does nothing; any other name, even one another profile
            // already has, becomes a new profile.
            string name = Dialog.Ask(Window.GetWindow(this), "New profile", "Name, for example Coding, Gaming or Left-handed", "", "OK");
            if (name == null || name.Length == 0) return;
            App.Data.SaveProfile(new Profile { Name = name });
            App.Changed();
        });

        var import = Kit.Ghost("Import from a file…", Import);
        var export = Kit.Ghost("Export all…", delegate { Export(null); });

        _note.Visibility = Visibility.Collapsed;

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(10,
                Kit.T("A profile is a named set of rules. One profile is in use at a time.", 15),
                Kit.T("Switch profile from the box at the top right, from Keystone's icon near the clock, with a shortcut of its own, or automatically while a chosen program is in front. When that program is no longer in front, Keystone goes back to the profile you chose.", 13, Kit.Dim, false, true),
                Kit.Wrap(8, create, import, export),
                _note), 16),
            _list);
    }

    public override void Shown() { Refresh(); }

    private void Say(string text, bool good = true)
    {
        // Success uses Kit.Good and failure Kit.Bad; an empty text collapses the note, so Say("")
        // clears it.
        _note.Text = text;
        _note.Foreground = good ? Kit.Good : Kit.Bad;
        _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Import()
    {
        string path = Kit.AskOpenFile(Portability.FileFilter);
        if (path == null) return;
        try
        {
            // Only I/O, access and invalid-data errors are reported in the note; any other
            // exception reaches the caller. Imported profiles are added, but the profile in use
            // stays as it was.
            var added = Portability.Import(App.Data, path);
            App.Changed();
            Say("Added " + Fmt.Count(added.Count, "profile", "profiles") + ": " + string.Join(", ", added) + ". Nothing was switched to; choose a profile to use it.", true);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is System.IO.InvalidDataException)
        {
            Say("The file could not be imported: " + ex.Message, false);
        }
    }

    /// <summary>Every profile, or one, with everything in it.</summary>
    private void Export(long? only)
    {
        // A null id exports every profile under a general file name; an id suggests that profile's
        // name, and First throws if the id is no longer stored.
        string suggested = only == null
            ? "Keystone profiles"
            : App.Data.Profiles().First(p => p.Id == only.Value).Name;
        string path = Kit.AskSaveFile(suggested + ".keystone", Portability.FileFilter, ".keystone");
        if (path == null) return;
        try
        {
            // Null asks Portability to export everything; otherwise a one-element array limits it
            // to that profile.
            int saved = Portability.Export(App.Data, path, only == null ? null : new[] { only.Value });
            Say(Fmt.Count(saved, "profile", "profiles") + " saved to " + path + ".", true);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
        {
            Say("The file could not be saved: " + ex.Message, false);
        }
    }

    private void Refresh()
    {
        // Every card is rebuilt from scratch. The profile list and active id read here are what
        // all the handlers below compare against until the next Refresh.
        _list.Children.Clear();
        var owner = Window.GetWindow(this);
        var profiles = App.Data.Profiles();
        long active = App.ProfileId;

        foreach (var p in profiles)
        {
            long id = p.Id;

            // head
            var rules = App.Data.Rules(id);
            var name = Kit.T(p.Name, 16);
            var inUse = Kit.T(id == active ? "  ·  the profile you chose" : "", 12.5, Kit.Accent);
            // Shows the total and the enabled count together, for example "3 rules, 2 switched
            // on".
            var count = Kit.T(Fmt.Count(rules.Count, "rule", "rules") + ", " + rules.Count(r => r.Enabled) + " switched on", 12.5, Kit.Dim);

            var hotkey = new CaptureBox(230) { Value = p.Hotkey, Placeholder = "No shortcut: click to set one" };
            var hotkeyNote = Kit.T("", 12, Kit.Watch);
            hotkey.Changed += delegate
            {
                var chord = hotkey.Value;
                // A chord with no modifier is refused, and the box goes back to the saved
                // shortcut.
                if (chord != null && chord.Mods == 0)
                {
                    hotkey.Value = p.Hotkey;
                    hotkeyNote.Text = "Use Ctrl, Alt, Shift or Win together with a key.";
                    return;
                }
                // Two globally-registered shortcuts doing the same thing is just confusing.
                var settings = App.Data.LoadSettings();
                // The shortcut counts as taken when another profile in the list read at Refresh,
                // or the pause shortcut, has the same key code and modifiers. The profile's own
                // current shortcut is skipped, so setting it again saves normally.
                bool taken = profiles.Any(o => o.Id != p.Id && o.Hotkey != null && o.Hotkey.Code == hotkey.Value.Code && o.Hotkey.Mods == hotkey.Value.Mods)
                          || (settings.PauseHotkey != null && settings.PauseHotkey.Code == hotkey.Value.Code && settings.PauseHotkey.Mods == hotkey.Value.Mods);
                if (taken)
                {
                    hotkey.Value = p.Hotkey;
                    hotkeyNote.Text = "That shortcut is already used by another profile or by pause.";
                    return;
                }
                p.Hotkey = hotkey.Value;
                App.Data.SaveProfile(p);
                App.Changed();
            };
            var clear = Kit.Ghost("Remove shortcut", delegate { p.Hotkey = null; App.Data.SaveProfile(p); App.Changed(); });
            // The remove button is offered only while the profile has a shortcut.
            clear.Visibility = p.Hotkey != null ? Visibility.Visible : Visibility.Collapsed;

            // windows
            var windows = new StackPanel();
            // Each saved program match gets a row whose Remove button drops that match from
            // AutoApps and saves the profile.
            foreach (var a in p.AutoApps.ToList())
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var rm = Kit.Ghost("Remove", delegate { p.AutoApps.Remove(a); App.Data.SaveProfile(p); App.Changed(); });
                rm.Padding = new Thickness(0);
                DockPanel.SetDock(rm, Dock.Right);
                row.Children.Add(rm);
                var label = Kit.T(a.ToString(), 13);
                label.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(label);
                windows.Children.Add(row);
            }
            if (p.AutoApps.Count == 0)
                windows.Children.Add(Kit.T("No program: this profile is used only when you choose it.", 12.5, Kit.Faint));

            var addExe = Kit.Input(200);
            var addTitle = Kit.Input(170);
            addTitle.ToolTip = "Optional: only windows whose title contains this text";
            System.Action<string> addApp = a =>
            {
                // The name is normalised with AppMatch.Normalise and the title filter is trimmed;
                // an empty name is ignored. A pair already used by any profile, this one included,
                // is refused with a note naming its owner. The name must match exactly after
                // normalising, while the title match ignores case, so an empty title only clashes
                // with another empty title.
                string exe = AppMatch.Normalise(a);
                string title = addTitle.Text.Trim();
                if (exe.Length == 0) return;
                var already = profiles.FirstOrDefault(o => o.AutoApps.Any(x => x.Exe == exe && x.Title.Equals(title, System.StringComparison.OrdinalIgnoreCase)));
                if (already != null) { Say(exe + " already switches to the profile " + "“" + already.Name + "”.", false); return; }
                p.AutoApps.Add(new AppMatch { Exe = exe, Title = title });
                App.Data.SaveProfile(p);
                App.Changed();
            };
            var add = Kit.Ghost("Add", delegate { addApp(addExe.Text); });
            var running = Kit.Ghost("A program that is open now ▾", null);
            // Lists the programs running now; picking one goes through the same addApp path and
            // takes whatever is in the title box.
            running.Click += (sender, e) => Kit.Menu(running, Front.RunningApps().Select(a => (a, (System.Action)(() => addApp(a)))), 240);
            var editRow = Kit.Wrap(8, addExe, Kit.T("title contains", 12, Kit.Faint), addTitle, add, running);
            editRow.Margin = new Thickness(0, 6, -8, -8);

            // actions
            var use = Kit.Primary("Use this profile", delegate { App.SelectProfile(id); });
            // Disabled on the card of the profile already in use.
            use.IsEnabled = id != active;

            var rename = Kit.Ghost("Rename…", delegate
            {
                string n = Dialog.Ask(owner, "Rename profile", "Name", p.Name, "OK");
                // A cancelled or empty answer keeps the old name.
                if (n == null || n.Length == 0) return;
                p.Name = n;
                App.Data.SaveProfile(p);
                App.Changed();
            });
            var dup = Kit.Ghost("Duplicate", delegate
            {
                // The copy gets only the name with " (copy)" added and the rules; its shortcut and
                // program list start empty. SaveProfile runs first because the rules are then
                // saved under copy.Id.
                var copy = new Profile { Name = p.Name + " (copy)" };
                App.Data.SaveProfile(copy);
                // Copy the rules with fresh ids, so editing one does not change the other.
                var map = new System.Collections.Generic.Dictionary<long, long>();
                // Each clone gets a temporary id, and map records old id to new. For example,
                // rules 7 and 9, where 9 has LayerId 7, become t1 and t2, with t2's LayerId set to
                // t1. A LayerId that names no rule of this profile becomes 0.
                var cloned = rules.Select(r => { var c = r.Clone(); c.Id = map[r.Id] = Recipes.TempId(); return c; }).ToList();
                foreach (var r in cloned) if (r.LayerId != 0) r.LayerId = map.GetValueOrDefault(r.LayerId);
                App.Data.SaveRules(copy.Id, cloned);
                App.Changed();
            });
            var exportThis = Kit.Ghost("Export…", delegate { Export(id); });
            var delete = Kit.Ghost("Delete…", delegate
            {
                if (!Dialog.Confirm(owner, "Delete the profile “" + p.Name + "”?", "Its " + Fmt.Count(rules.Count, "rule", "rules") + " are deleted with it. Export it first if you may want it back.", "Delete")) return;
                App.Data.DeleteProfile(id);
                // If the deleted profile was in use, the first remaining one is selected. One
                // always remains, because Delete is disabled while only one profile is listed.
                if (id == App.ProfileId) App.SelectProfile(App.Data.Profiles()[0].Id);
                else App.Changed();
            });
            delete.IsEnabled = profiles.Count > 1;

            // layout
            _list.Children.Add(new Border
            {
                Margin = new Thickness(0, 0, 0, 14),
                Child = Kit.Card(Kit.Stack(12,
                    Kit.Stack(2, Kit.Inline(0, name, inUse), count),
                    Kit.Wrap(8, use, rename, dup, exportThis, delete),
                    Kit.Stack(6, Kit.Label("Shortcut that switches to this profile"), Kit.Inline(10, hotkey, clear, hotkeyNote)),
                    Kit.Stack(4, Kit.Label("Use this profile automatically while one of these programs is in front"), windows, editRow)), 16)
            });
        }
    }
}
