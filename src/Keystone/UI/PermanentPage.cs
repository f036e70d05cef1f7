/*
 * Three WPF settings pages are defined here, and every persistent change goes through App.Data.
 * PermanentPage shows the Windows scancode map, which Keystone's backup reports as its own, and
 * which rules in the current profile qualify. Its Apply and RemoveInteractive methods each confirm
 * with the user and call ScancodeMap. On success they store a PermanentState under "permanent"
 * with a UTC timestamp, and then Shown rebuilds the page. SettingsPage reloads Settings before
 * every edit and saves it straight back; autostart is a single Run value in the current user's
 * registry hive. AboutPage is static text plus a button that opens the data folder.
 */
using System.Windows;
using System.Windows.Controls;
using Keystone.Core;

namespace Keystone.Ui;

/// <summary>Permanent remaps: plain key-to-key rules written into Windows' scancode map.</summary>
public sealed class PermanentPage : PageBase
{
    public override string Title => "Permanent remaps";

    /// <summary>
    /// _now lists the map currently in Windows and _eligible lists the profile's qualifying rules;
    /// Shown clears and rebuilds both on every call.
    /// </summary>
    private readonly StackPanel _now = new(), _eligible = new();
    /// <summary>
    /// The single status line shared by the apply and remove flows; Say sets its text, its colour
    /// and whether it is visible.
    /// </summary>
    private readonly TextBlock _note = Kit.T("", 13, Kit.Good, href: true);
    private readonly Button _apply = Kit.Primary("Write these into Windows…"), _remove = Kit.Ghost("Remove permanent remaps…");

    public PermanentPage()
    {
        _note.Visibility = Visibility.Collapsed;
        _apply.Click += (_, _) => Apply();
        // RemoveInteractive is static and takes its owner window as an argument, so it uses none
        // of this page's fields; its (message, good) result goes to Say, then Shown refreshes
        // because the backup and map may have changed.
        _remove.Click += (_, _) => { var (m, g) = RemoveInteractive(Window.GetWindow(this)!); Say(m, g); Shown(); };

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8,
                Kit.T("For simple swaps that must work everywhere", 15, bold: true),
                Kit.T("Keystone's ordinary remapping works while Keystone is running, in ordinary windows. It cannot reach the sign-in screen, windows running as administrator, or games that block remappers. Windows has its own, much simpler mechanism for those places: a “scancode map” that the keyboard driver applies before any program runs. Keystone can write your plain key-to-key rules into it.", 13, Kit.Dim, href: true),
                Privacy.Bullet("Only plain rules qualify: one key becomes another key, or is switched off, everywhere. No shortcuts, tap-or-hold, layers, mouse buttons or per-program rules."),
                Privacy.Bullet("Writing it needs administrator rights. Windows will ask with its usual prompt; Keystone never works around that."),
                Privacy.Bullet("It takes effect only after you restart the PC (signing out is not enough), and it then applies to every user of this PC."),
                Privacy.Bullet("Keystone records what was there before and “Remove permanent remaps” puts it back exactly. That also needs a restart.")), 16),
            Kit.Titled("In Windows now", _now),
            Kit.Titled("Rules in this profile that can be made permanent",
                Kit.Stack(12, _eligible, Kit.Wrap(8, _apply, _remove), _note)));
    }

    /// <summary>
    /// Null or empty text collapses the note, so the ("", true) that RemoveInteractive returns on
    /// cancel leaves no stale message behind.
    /// </summary>
    private void Say(string? text, bool good)
    {
        _note.Text = text;
        _note.Foreground = good ? Kit.Good : Kit.Bad;
        _note.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    public override void Shown()
    {
        // The layout is fetched once and passed to every Describe call, so all bullets on the page
        // name keys under the same layout.
        var layout = Keys.CurrentLayout();

        _now.Children.Clear();
        var current = ScancodeMap.Read(MapTarget.Windows);
        var map = ScancodeMap.Parse(current);
        // A null read is reported as no map at all, while a map that parses to zero pairs gets its
        // own line; otherwise each parsed pair becomes one bullet below.
        if (current is null) _now.Children.Add(Kit.T("No permanent remaps: Windows' scancode map is empty.", 13, Kit.Dim, href: true));
        else if (map.Count == 0) _now.Children.Add(Kit.T("A scancode map exists but holds no remaps.", 13, Kit.Dim, href: true));
        foreach (var p in map)
            _now.Children.Add(Kit.T("•  " + ScancodeMap.Describe(p, layout), 13));
        var backup = ScancodeMap.ReadBackup(MapTarget.Windows);
        // The origin line appears whenever there is a map or a Keystone backup. backup.Had means
        // Keystone wrote it, and Replaced tells whether something was there first; a map without a
        // backup is credited to something else.
        if (current is not null || backup.Had)
        {
            var origin = Kit.T(backup.Had
                    ? $"Keystone wrote this map{(backup.Replaced ? " on top of one that was already there." : "; there was none before.")}"
                    : "This map was not written by Keystone (another tool, or by hand). Keystone will keep these entries if you add yours.",
                12.5, Kit.Faint, href: true);
            origin.Margin = new Thickness(0, 6, 0, 0);
            _now.Children.Add(origin);
        }
        // The timestamp that Apply or RemoveInteractive stored is handed to RestartPending, and
        // the bold notice is added only when that reports true.
        var state = App.Data.GetState<PermanentState>("permanent");
        if (state is not null && ScancodeMap.RestartPending(state.When))
        {
            var pending = Kit.T("The map was changed since Windows last started. Restart the PC for the change to take effect.", 13, Kit.Watch, bold: true, href: true);
            pending.Margin = new Thickness(0, 8, 0, 0);
            _now.Children.Add(pending);
        }

        _eligible.Children.Clear();
        // Apply makes the same Eligible call, so the confirmation dialog lists exactly the rules
        // this section shows.
        var ready = ScancodeMap.Eligible(App.Data.Rules(App.ProfileId));
        if (ready.Count == 0)
            _eligible.Children.Add(Kit.T("None yet. A rule qualifies when it turns one plain key into another plain key (or switches it off), everywhere.", 13, Kit.Dim, href: true));
        foreach (var p in ready)
            _eligible.Children.Add(Kit.T("•  " + ScancodeMap.Describe(p, layout), 13));

        // Apply needs at least one qualifying rule, and Remove needs a Keystone backup, which
        // matches RemoveInteractive's early return; a null tooltip drops the explanation once
        // removal is possible.
        _apply.IsEnabled = ready.Count > 0;
        _remove.IsEnabled = backup.Had;
        _remove.ToolTip = backup.Had ? null : "Keystone has not written any permanent remaps on this PC.";
    }

    private void Apply()
    {
        var owner = Window.GetWindow(this)!;
        var layout = Keys.CurrentLayout();
        // Eligibility is recomputed instead of reusing Shown's list, so rule edits made after the
        // page was shown are included; with nothing eligible it returns without a message.
        var ready = ScancodeMap.Eligible(App.Data.Rules(App.ProfileId));
        if (ready.Count == 0) return;
        var show = string.Join("\n", ready.Select(p => "•  " + ScancodeMap.Describe(p, layout)));
        if (!Dialog.Confirm(owner, "Write these remaps into Windows?", show +
            "\n\nWindows will now ask for administrator rights. The remaps start working only after you restart the PC, and then they apply everywhere: at the sign-in screen, in administrator windows, in games and for every user. Keystone keeps a record of what was there before, and “Remove permanent remaps” restores it exactly." +
            "\n\nIf one of these swaps a key you need for signing in (a letter of your password, for example), remember that it will be swapped there too.", "Continue to the Windows prompt")) return;
        // Only the outcome is used: Done records state, Declined means the elevation prompt was
        // refused, and any other value is treated as Windows rejecting the write.
        var (outcome, _) = ScancodeMap.Apply(MapTarget.Windows, ready);
        switch (outcome)
        {
            case ScancodeMap.Outcome.Done:
                // The time is stored as UTC text in "yyyy-MM-ddTHH:mm:ssZ" form, and Shown later
                // passes it to RestartPending.
                App.Data.SetState("permanent", new PermanentState { Applied = true, When = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") });
                Say("Written. Restart the PC for the permanent remaps to take effect.", true); break;
            case ScancodeMap.Outcome.Declined:
                Say("Nothing was changed: the Windows administrator prompt was not accepted.", false); break;
            default:
                Say("Windows did not accept the change. Nothing Keystone can see was changed.", false); break;
        }
        // Shown runs after every outcome so the map listing and button states reflect what
        // happened; it leaves the note set by Say untouched.
        Shown();
    }

    /// <summary>The shared remove step, asking first because it restarts nothing but puts back a system setting.</summary>
    public static (string Message, bool Good) RemoveInteractive(Window owner)
    {
        // With no Keystone backup there is nothing to restore, and the result is reported as good
        // rather than as an error.
        var backup = ScancodeMap.ReadBackup(MapTarget.Windows);
        if (!backup.Had)
            return ("Keystone has not written any permanent remaps on this PC, so there is nothing to remove.", true);
        var layout = Keys.CurrentLayout();
        var current = ScancodeMap.Read(MapTarget.Windows);
        // backup.After is the map as Keystone left it. If the current bytes differ, for example
        // because another tool added entries later, a warning is appended; if either side is null,
        // no comparison is made.
        var drifted = current is not null && backup.After is not null && !current.AsSpan().SequenceEqual(backup.After)
            ? "\n\nNote: the map has been changed by something else since Keystone wrote it. Restoring puts back what was there before Keystone, which removes those later changes too."
            : "";
        // When Replaced is set, backup.Value holds the earlier map, which is parsed and listed;
        // otherwise restoring deletes the map altogether.
        var show = backup.Replaced
            ? "The scancode map that was there before Keystone is put back exactly:\n" +
              string.Join("\n", ScancodeMap.Parse(backup.Value!).Select(p => "•  " + ScancodeMap.Describe(p, layout)))
            : "There was no scancode map before Keystone, so it is removed entirely.";
        if (!Dialog.Confirm(owner, "Remove permanent remaps?", show + drifted +
                "\n\nWindows will ask for administrator rights, and the change takes effect after you restart the PC.", "Continue to the Windows prompt"))
            return ("", true);
        var (outcome, _) = ScancodeMap.Restore(MapTarget.Windows);
        if (outcome == ScancodeMap.Outcome.Done)
        {
            // Applied is false, but a fresh timestamp is still written, so the restart-pending
            // notice also appears after a removal.
            App.Data.SetState("permanent", new PermanentState { Applied = false, When = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") });
            return ("Removed. Restart the PC and every key is as it was before Keystone's permanent remaps.", true);
        }
        return outcome == ScancodeMap.Outcome.Declined
            ? ("Nothing was changed: the Windows administrator prompt was not accepted.", false)
            : ("Windows did not accept the change. The permanent remaps are still in place.", false);
    }
}

/// <summary>Settings: theme, startup, pause shortcut, timing, and what is recorded.</summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    /// <summary>
    /// Built in the constructor because the pill row needs the saved theme as its initial
    /// selection.
    /// </summary>
    private readonly StackPanel _themes;
    private readonly CheckBox _autostart = Kit.Check("Start Keystone when I sign in to Windows");
    private readonly CheckBox _count = Kit.Check("Count how often each rule fires");
    private readonly CheckBox _toast = Kit.Check("Show a note near the clock when the profile changes");
    private readonly CaptureBox _pause = new(240) { Placeholder = "No shortcut: click to set one" };
    private readonly TextBlock _pauseNote = Kit.T("", 12, Kit.Watch);
    private readonly TextBlock _timing = Kit.T("", 12.5, Kit.Dim, href: true);
    private readonly TextBox _hold = Kit.Input(64), _double = Kit.Input(64);

    public SettingsPage()
    {
        var current = App.Data.LoadSettings().Theme;
        // Maps the saved string to a pill index: "light" is 1, "dark" is 2, and anything else,
        // including "system", is 0. The lambda below maps back the other way.
        var v = current switch { "light" => 1, "dark" => 2, _ => 0 };
        _themes = Kit.Pills([("Same as Windows", 0), ("Light", 1), ("Dark", 2)], v, x =>
        {
            var s = App.Data.LoadSettings();
            s.Theme = x == 1 ? "light" : x == 2 ? "dark" : "system";
            App.Data.SaveSettings(s);
            // When App.ThemeForced is set, the choice is saved but not applied now.
            if (!App.ThemeForced) Kit.ApplyTheme(s.Theme);
        });

        // Click is raised by user clicks, not by Shown assigning IsChecked, so refreshing the page
        // does not write settings back.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        _count.Click += (_, _) => Save(s => s.CountUse = _count.IsChecked == true);
        _toast.Click += (_, _) => Save(s => s.ToastOnProfileSwitch = _toast.IsChecked == true);

        // A captured shortcut is rejected if it has no modifier or if it equals a profile's hotkey
        // on both code and modifiers; in either case the box reverts to the saved value and the
        // reason is shown.
        _pause.Changed += () =>
        {
            var c = _pause.Value;
            if (c is not null && c.Mods == 0)
            {
                _pause.Value = App.Data.LoadSettings().PauseHotkey;
                _pauseNote.Text = "Use Ctrl, Alt, Shift or Win together with a key.";
                return;
            }
            if (App.Data.Profiles().Any(p => p.Hotkey is { } h && h.Code == _pause.Value!.Code && h.Mods == _pause.Value.Mods))
            {
                _pause.Value = App.Data.LoadSettings().PauseHotkey;
                _pauseNote.Text = "A profile already uses that shortcut.";
                return;
            }
            _pauseNote.Text = "";
            // Only a shortcut that passes both checks is saved, and the note is cleared first.
            Save(s => s.PauseHotkey = _pause.Value);
        };
        // Clears the box and the saved setting directly, skipping the validation in Changed.
        var remove = Kit.Ghost("Remove shortcut", () => { _pause.Value = null; Save(s => s.PauseHotkey = null); });

        // Both number boxes save when they lose focus or when Enter is pressed.
        foreach (var b in new[] { _hold, _double })
        {
            b.TextAlignment = System.Windows.TextAlignment.Center;
            b.LostFocus += (_, _) => SaveNumbers();
            b.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) SaveNumbers(); };
        }
        var clear = Kit.Ghost("Clear the counts", () =>
        {
            if (!Dialog.Confirm(Window.GetWindow(this)!, "Clear the use counts?", "Every rule's count goes back to zero. The rules themselves are not touched.", "Clear counts")) return;
            // Runs only after confirmation; the rules themselves are untouched.
            App.Data.ClearUsage();
        });
        clear.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

        Content = Kit.Stack(14,
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Starting", Kit.Stack(6, _autostart,
                Kit.T("Keystone runs from the notification area near the clock. It needs no administrator rights and installs no Windows service. If a profile ever leaves the keyboard unusable, start “Keystone (start with remapping off)” from the Start menu, or run Keystone.exe --off: it opens with nothing remapped so the profile can be repaired.", 12.5, Kit.Dim, href: true))),
            Kit.Titled("Pause shortcut", Kit.Stack(8, Kit.Inline(10, _pause, remove, _pauseNote),
                Kit.T("Pauses and resumes all remapping from anywhere. Keystone checks it on the physical keys before any rule, so no rule can take it away. The emergency combination - hold both Shift keys and press Esc three times - is fixed and switches remapping off completely.", 12.5, Kit.Dim, href: true))),
            Kit.Titled("Timing", Kit.Stack(10,
                Kit.Inline(8, Kit.T("A key counts as held after", 13), _hold, Kit.T("milliseconds (tap-or-hold and layers; each rule can set its own)", 13, Kit.Dim)),
                Kit.Inline(8, Kit.T("A double-tap is two taps within", 13), _double, Kit.T("milliseconds", 13, Kit.Dim)), _timing)),
            Kit.Titled("What is recorded", Kit.Stack(8, _count,
                Kit.T("The count - “this remap fired 312 times this week” - is the only thing Keystone records about use: one number per rule per day. Which keys you press is never recorded, with this on or off.", 12.5, Kit.Dim, href: true),
                clear, _toast)));
    }

    /// <summary>
    /// Loads a fresh Settings each time, so changing one field cannot overwrite others with a stale
    /// copy; App.Changed then tells the rest of the app.
    /// </summary>
    private static void Save(Action<Settings> change)
    {
        var s = App.Data.LoadSettings();
        change(s);
        App.Data.SaveSettings(s);
        App.Changed();
    }

    /// <summary>
    /// Deliberately empty; the page reloads its values in Shown instead.
    /// </summary>
    public override void DataChanged() { }

    public override void Shown()
    {
        var s = App.Data.LoadSettings();
        _autostart.IsChecked = AutostartOn();
        _count.IsChecked = s.CountUse;
        _toast.IsChecked = s.ToastOnProfileSwitch;
        _pause.Value = s.PauseHotkey;
        _hold.Text = s.HoldMs.ToString();
        _double.Text = s.DoubleTapMs.ToString();
        // avgUs and maxUs are microseconds; the maximum is divided by 1000 to show milliseconds,
        // so 1250 prints as "1.25 thousandths".
        var (events, avgUs, maxUs) = App.Engine.Timing;
        _timing.Text = events == 0
            ? "Keystone's own work per key press is measured while it runs and shown here."
            : $"Since Keystone started it has handled {events:N0} key and button events, taking {avgUs:0.0} millionths of a second over each on average (slowest: {maxUs / 1000.0:0.00} thousandths). A key press is not delayed by more than that, except a tap-or-hold key, which by its nature waits to see which it is.";
    }

    private void SaveNumbers()
    {
        var s = App.Data.LoadSettings();
        // Each value must parse and fall within 80–2000 ms inclusive, or the old value stays. The
        // boxes are then rewritten from the stored settings, so entering 50 snaps back to the
        // previous number.
        if (int.TryParse(_hold.Text.Trim(), out var hold) && hold is >= 80 and <= 2000) s.HoldMs = hold;
        if (int.TryParse(_double.Text.Trim(), out var dbl) && dbl is >= 80 and <= 2000) s.DoubleTapMs = dbl;
        App.Data.SaveSettings(s);
        _hold.Text = s.HoldMs.ToString(); _double.Text = s.DoubleTapMs.ToString();
        // The engine reloads so new hold and double-tap timings apply without a restart.
        App.Engine.Reload();
    }

    /// <summary>Start with Windows: one Run value in the user's own hive, which needs no administrator rights and
    /// is removed by this same switch. No service is installed.</summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The executable path is quoted so paths containing spaces survive, and --tray is passed as
    /// the start argument.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\" --tray";

    public static bool AutostartOn()
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        // Autostart counts as on only if a string value named "Keystone" exists; a missing key
        // gives null and reads as off.
        return k?.GetValue("Keystone") is string;
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            // CreateSubKey opens the key or creates it, and DeleteValue with false does not throw
            // when the value is absent.
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) k.SetValue("Keystone", Command);
            else k.DeleteValue("Keystone", false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        { Log.Error("Autostart", ex); }
    }

    /// <summary>Switches Start with Windows on once, on the first run, unless the data location is overridden.</summary>
    public static void AutostartFirstRun()
    {
        // A run with an overridden data location never turns on autostart.
        if (Paths.Overridden) return;
        if (App.Data.GetState<Flag>("autostart_set") is not null) return;
        // The flag is written before SetAutostart, so this happens once even if the registry write
        // fails, and a later choice to turn it off is never undone.
        App.Data.SetState("autostart_set", new Flag { On = true });
        SetAutostart(true);
    }

    /// <summary>
    /// Only the flag's presence is checked; On itself is not read here.
    /// </summary>
    public sealed class Flag { public bool On { get; set; } }
}

/// <summary>About: what this is, the no-tracking statement, and where things are kept.</summary>
public sealed class AboutPage : PageBase
{
    public override string Title => "About";

    public AboutPage()
    {
        var head = Kit.Inline(14, MainWindow.Logo(44),
            Kit.Stack(2, Kit.T("Keystone", 20, bold: true), Kit.T($"Version {Licensing.Version}  ·  key remapper and hotkey manager for Windows", 12.5, Kit.Dim)));
        // Opens the folder holding the database file and log described below.
        var open = Kit.Ghost("Open the data folder", () => Kit.Open(Paths.DataDir));
        open.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(12, head,
                Kit.T("Change what any key, shortcut or mouse button does - everywhere or only in a chosen program - and make your own hotkeys that open programs, folders and websites or run commands, from a picture of the keyboard rather than a script.", 13, Kit.Dim, href: true)), 16),
            Kit.Titled("Your keyboard and your privacy", Privacy.Body()),
            Kit.Titled("If a remap ever goes wrong", Kit.Stack(8, Privacy.Safety.Select(Privacy.Bullet).ToArray())),
            Kit.Titled("What Windows does not allow", Kit.Stack(8, Privacy.Limits.Select(Privacy.Bullet).ToArray())),
            Kit.Titled("Where things are kept", Kit.Stack(10,
                Kit.T($"Your profiles, rules, settings and the per-rule counts are in one file on this PC: {Paths.DbFile}. The log beside it records starts, licence checks and errors by type; it never contains a key press, a key name or a window title.", 13, Kit.Dim, href: true),
                open)));
    }

    /// <summary>
    /// Nothing on this page depends on profile data, so there is nothing to refresh.
    /// </summary>
    public override void DataChanged() { }
}
