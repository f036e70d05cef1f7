/*
 * Validates a rule while it is being edited, collects warnings about it, and judges whether a
 * change to the whole rule list could lock the user out. Invalid and InvalidAct return the first
 * reason a rule cannot be used. ForRule calls Invalid first and, only if that passes, adds clashes
 * with other rules (found through Overlap), advice from the Common and PerApp shortcut tables, and
 * any key that Lockouts says would become unreachable. Lockouts replays every plain, everywhere
 * remap through Outputs to find keys nothing can produce. Risky compares a before and after list
 * using Lockouts and the Critical set, with Shape so that order and name do not count. All members
 * are static, and the only shared state is the readonly tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace Keystone.Core;

/// <summary>
/// Checks a rule against the others while it is being edited, and warns about
/// the documented ways of locking yourself out, before anything is saved.
/// </summary>
public static class Analysis
{
    /// <summary>
    /// Two key codes used by the reserved-chord checks in Invalid and as entries in the shortcut
    /// tables.
    /// </summary>
    const int L = 38, Del = 339;

    /// <summary>Null if the rule can be used, otherwise why it cannot.</summary>
    public static string? Invalid(Rule r)
    {
        // The checks run in a fixed order and the first one that fails is the message returned, so
        // reordering them changes which problem the user sees first.
        var t = r.Trigger;
        // A code of zero or below means no trigger has been picked yet.
        if (t.Code <= 0) return "Choose the key, shortcut or mouse button this rule is for.";
        bool mouse = Keys.IsMouse(t.Code), wheel = Keys.IsWheel(t.Code);

        // Mods is compared as a whole value, so the same key with one extra modifier is not caught
        // here.
        if (t.Code == Del && t.Mods == 3) return "Ctrl+Alt+Del belongs to Windows. No program is allowed to see or change it.";
        if (t.Code == L && t.Mods == 8) return "Win+L (lock) belongs to Windows. No program is allowed to change it.";
        if (t.Code == Keys.Mouse.Left && t.Mods == 0)
            return "The left mouse button cannot be changed by itself: you would have no way to click. Add Ctrl, Alt, Shift or Win to it.";
        if (wheel && t.Mods == 0) return "The scroll wheel needs a modifier held with it (for example Ctrl + wheel up), or scrolling itself would be lost.";

        // Double-tap and hold triggers are only accepted on a keyboard key with no modifiers at
        // all.
        if (r.TriggerKind != TriggerKind.Press && (mouse || t.Mods != 0))
            return "Double-tap and held-down triggers work on a single key, without modifiers.";
        var a = r.Action;
        // Tap-or-hold and layer actions share the single-key restrictions that follow, including
        // that a rule already inside a layer cannot start another.
        bool combinable = a.Kind is ActKind.TapHold or ActKind.Layer;
        if (combinable && (mouse || t.Mods != 0)) return "Tap-or-hold and layers work on a single key, without modifiers.";
        if (combinable && r.TriggerKind != TriggerKind.Press) return "Tap-or-hold and layers need the plain key as their trigger, not a double-tap or a hold.";
        if (combinable && r.LayerId != 0) return "A rule inside a layer cannot itself be a layer or tap-or-hold key.";
        if (wheel && a.Kind is ActKind.TapHold or ActKind.Layer) return "The scroll wheel cannot be held.";
        // The trigger has passed, so the result now depends only on the action.
        return InvalidAct(a);
    }

    /// <summary>
    /// Recursive for nested actions. Tap-or-hold checks the tap first and only checks the hold if
    /// the tap passes, and a layer's tap is optional. Open and Command ignore surrounding
    /// whitespace, but Text does not, so text made of a single space counts as filled in. Any kind
    /// not listed is always valid.
    /// </summary>
    static string? InvalidAct(Act a) => a.Kind switch
    {
        ActKind.Key => a.Key == null || a.Key.Code <= 0 ? "Choose the key or shortcut to send instead." : null,
        ActKind.TapHold => a.Tap == null || a.Hold == null ? "Choose both the tap result and the hold result."
                                                           : InvalidAct(a.Tap) ?? InvalidAct(a.Hold),
        ActKind.Layer => a.Tap == null ? null : InvalidAct(a.Tap),
        ActKind.Open => a.Target.Trim().Length == 0 ? "Choose what to open: a program, file, folder or web address." : null,
        ActKind.Command => a.Target.Trim().Length == 0 ? "Type the command line to run." : null,
        ActKind.Media or ActKind.Window => a.Op.Length == 0 ? "Choose the action." : null,
        ActKind.Text => a.Target.Length == 0 ? "Type the text to send." : null,
        ActKind.Sequence => a.Steps.Count == 0 ? "Add at least one step to the sequence." : null,
        _ => null
    };

    /// <summary>
    /// Whether two rules could both act in the same place.
    /// "Only in A" cannot clash with "everywhere except A".
    /// </summary>
    static bool Overlap(Rule a, Rule b)
    {
        // If the two rules differ in FullScreenOnly and either applies everywhere, they are
        // counted as overlapping. Otherwise the full-screen flag plays no part in the scope
        // comparison below.
        if (a.FullScreenOnly != b.FullScreenOnly
            && (a.Scope == ScopeMode.Everywhere || b.Scope == ScopeMode.Everywhere)) return true;
        // Two "only in" lists clash when they share an exe and the titles match
        // case-insensitively, or either title is empty, since an empty title covers every window
        // of that exe.
        if (a.Scope == ScopeMode.Only && b.Scope == ScopeMode.Only)
            return a.Apps.Any(x => b.Apps.Any(y => y.Exe == x.Exe
                                                   && (x.Title.Length == 0 || y.Title.Length == 0
                                                       || x.Title.Equals(y.Title, StringComparison.OrdinalIgnoreCase))));
        // An app in the "only" list escapes the exclusion unless the "except" list has the same
        // exe with an empty title. An exclusion narrowed to one title still leaves the app's other
        // windows overlapping.
        if (a.Scope == ScopeMode.Only && b.Scope == ScopeMode.Except)
            return a.Apps.Any(x => b.Apps.All(y => y.Exe != x.Exe || y.Title.Length > 0));
        // Everywhere paired with anything, or except paired with except, counts as overlapping.
        // The except-then-only order is handled by swapping the arguments and reusing the check
        // above.
        return a.Scope != ScopeMode.Except || b.Scope != ScopeMode.Only || Overlap(b, a);
    }

    /// <summary>
    /// The returned warnings carry true for problems (invalid rule, clash, no program chosen, new
    /// lock-out) and false for advice. hkl is passed through only to turn key codes into names.
    /// </summary>
    public static List<Warning> ForRule(Rule r, IReadOnlyList<Rule> all, nint hkl = 0)
    {
        var w = new List<Warning>();

        var invalid = Invalid(r);
        // An invalid rule gets just its one reason and nothing else, because the checks below
        // assume a complete trigger and action.
        if (invalid != null) { w.Add(new Warning(true, invalid)); return w; }

        var t = r.Trigger;

        foreach (var o in all)
        {
            // The rule is skipped both as the same object and by a non-zero Id, so an edited copy
            // does not clash with its own saved version.
            if (ReferenceEquals(o, r) || (r.Id != 0 && o.Id == r.Id)) continue;
            if (!o.Enabled || o.LayerId != r.LayerId) continue;
            // A clash needs the same trigger kind, code and exact modifier value, in the same
            // layer and among enabled rules.
            if (o.TriggerKind != r.TriggerKind || o.Trigger.Code != t.Code || o.Trigger.Mods != t.Mods) continue;
            if (!Overlap(r, o)) continue;
            w.Add(new Warning(true, $"Another rule already uses {r.TriggerText(hkl)} in the same place: “{o.Title(hkl)}”. Only the one higher in the list will work."));
        }

        // Shortcut advice only applies to plain presses in the base layer.
        if (r.TriggerKind == TriggerKind.Press && r.LayerId == 0)
        {
            // Only an "only in" scope narrows the advice to named programs. ToHashSet uses default
            // string equality, so exe names must match PerApp's spelling and case exactly.
            var where = r.Scope == ScopeMode.Only ? r.Apps.Select(a => a.Exe).ToHashSet() : null;
            var scope = where != null ? " in the chosen program" : "";
            // A one-shot action, or a trigger with modifiers, does not count as taking the key
            // itself over.
            var plainKey = t.Mods == 0 && !r.Action.OneShot;

            foreach (var (mods, code, what) in Common)
            {
                // Table entries match only on the exact code and modifier value, so one trigger
                // can collect several messages (for example two entries that describe the same
                // action).
                if (code != t.Code || mods != t.Mods) continue;
                w.Add(new Warning(false, $"This takes over {new Chord(code, mods).Text(hkl)}{scope}, which Windows and most programs use for: {what}."));
            }
            if (where != null)
                foreach (var (exes, name, items) in PerApp)
                    if (exes.Any(where.Contains))
                        foreach (var (mods, code, what) in items)
                            if (code == t.Code && mods == t.Mods)
                                w.Add(new Warning(false, $"This hides {new Chord(code, mods).Text(hkl)}, which {name} use for: {what}."));

            // taking a modifier over to do something else also changes every
            //   shortcut built on it
            if (plainKey && t.Code is 347 or 348)
                w.Add(new Warning(false, "Shortcuts made with this Windows key (Win+E, Win+D and the rest) stop working too. Win+L still locks the PC: Windows does not let any program change it."));
            // The two codes handled just above are excluded here so that they get only their own
            // message.
            if (plainKey && Keys.IsModifier(t.Code) && t.Code is not 347 and not 348)
                w.Add(new Warning(false, "Every shortcut made with " + Keys.Name(t.Code, 0) + " changes with it."));
        }

        var act = r.Action;
        // Any action that must wait to tell a tap from a hold moves the key's effect to release,
        // and so does a hold trigger.
        if (act.Kind is ActKind.TapHold or ActKind.Layer || r.TriggerKind == TriggerKind.Hold)
        {
            var k = Keys.Name(t.Code, hkl);
            w.Add(new Warning(false, $"{k} will act when it is released instead of when it is pressed, and will no longer repeat while held. That is what lets Keystone tell a tap from a hold."));
        }
        if (r.TriggerKind == TriggerKind.DoubleTap)
            w.Add(new Warning(false, "The first tap still does its normal job; it is the second tap that is replaced."));
        if (act.Kind == ActKind.Media && act.Op.StartsWith("bright"))
            w.Add(new Warning(false, "Brightness works on built-in laptop screens. Most desktop monitors do not let Windows set it, and then nothing happens."));
        // An empty program list for "only" makes the rule dead, and for "except" it makes the rule
        // global, so both are raised as problems.
        if (r.Scope != ScopeMode.Everywhere && r.Apps.Count == 0)
            w.Add(new Warning(true, "No program is chosen yet, so " + (r.Scope == ScopeMode.Only ? "this rule would never apply." : "this rule would apply everywhere.")));

        // with this rule, would there still be a way to get each key?
        var after = all.Where(o => !ReferenceEquals(o, r) && (r.Id == 0 || o.Id != r.Id)).Append(r).ToList();
        // The baseline leaves out this rule and any saved rule with its Id, so editing an existing
        // rule is judged against the list without its old version. Only lock-outs that this rule
        // newly causes are reported.
        var had = Lockouts(all.Where(o => !ReferenceEquals(o, r) && (r.Id == 0 || o.Id != r.Id)).ToList(), hkl);
        foreach (var k in Lockouts(after, hkl).Except(had))
            w.Add(new Warning(true, $"With this rule there would be no key left that gives {k}."));

        return w;
    }

    /// <summary>
    /// Every key the given key, with this rule applied to it, could send - taking
    /// a layer's trigger at its word as the key it answers for.
    /// </summary>
    static IEnumerable<int> Outputs(Rule? r, int key)
    {
        // A key with no remap sends itself.
        if (r == null) { yield return key; yield break; }
        var a = r.Action;
        // Only a single key with no modifiers counts as an output. A shortcut, a program launch or
        // any other kind yields nothing, so the trigger key is counted as gone.
        switch (a.Kind)
        {
            case ActKind.Key when a.Key is { Mods: 0 } one: yield return one.Code; break;
            case ActKind.TapHold:
                if (a.Tap?.Kind == ActKind.Key && a.Tap.Key is { Mods: 0 } tap) yield return tap.Code;
                if (a.Hold?.Kind == ActKind.Key && a.Hold.Key is { Mods: 0 } hold) yield return hold.Code;
                break;
            // A layer key with no tap result is taken to still answer for itself.
            case ActKind.Layer when a.Tap == null: yield return key; break;
            case ActKind.Layer when a.Tap?.Kind == ActKind.Key && a.Tap.Key is { Mods: 0 } first: yield return first.Code; break;
        }
    }

    /// <summary>
    /// Keys with nothing left to answer for them - if a letter goes, the machine
    /// can no longer be typed with, which is how the worst lock-outs are made.
    /// "Nothing left" means no key, on its own or through the rule that replaces
    /// it everywhere, sends that key out.
    /// </summary>
    public static List<string> Lockouts(IReadOnlyList<Rule> rules, nint hkl = 0)
    {
        // what each key-of-its-own may send out instead
        var remaps = new Dictionary<int, Rule>();
        foreach (var r in rules)
        {
            // Only enabled, base-layer, plain-press, unmodified, everywhere, not full-screen-only
            // keyboard rules count as replacing a key for lock-out purposes. Narrower rules leave
            // the key available elsewhere.
            if (!r.Enabled || r.LayerId != 0 || r.TriggerKind != TriggerKind.Press
                || r.Trigger.Mods != 0 || r.Scope != ScopeMode.Everywhere || r.FullScreenOnly
                || Keys.IsMouse(r.Trigger.Code)) continue;
            // TryAdd keeps the first rule for each key, matching how the rule higher in the list
            // wins.
            remaps.TryAdd(r.Trigger.Code, r);
        }

        // Example: one rule that sends key B from key A. Key A now yields only B, and B still
        // yields B, so unless some other rule sends A, A is missing from this set and reported as
        // lost.
        var reachable = new HashSet<int>();
        foreach (var k in Keys.All)
            if (!Keys.IsMouse(k))
                foreach (var o in Outputs(remaps.GetValueOrDefault(k), k))
                    reachable.Add(o);

        var lost = new List<string>();
        foreach (var k in Keys.LetterKeys) if (!reachable.Contains(k)) lost.Add("the letter " + Keys.Name(k, hkl));
        // For each paired check, either code of the pair is enough to keep the named key
        // available.
        if (!reachable.Contains(28) && !reachable.Contains(284)) lost.Add("Enter");
        if (!reachable.Contains(1)) lost.Add("Esc");
        if (!reachable.Contains(42) && !reachable.Contains(54)) lost.Add("Shift");
        if (!reachable.Contains(29) && !reachable.Contains(285)) lost.Add("Ctrl");
        if (!reachable.Contains(56) && !reachable.Contains(312)) lost.Add("Alt");
        return lost;
    }

    static string Shape(Rule r)
    {
        // Clearing Sort and Name on a clone makes rules that differ only in position or name
        // serialize the same, without touching the caller's rule.
        var c = r.Clone();
        c.Sort = 0;
        c.Name = "";
        return JsonSerializer.Serialize(c);
    }

    /// <summary>
    /// The keys no setup should take out of use everywhere: the letters, the
    /// digit row, Enter, Esc, Backspace, Space, Tab, Shift, Ctrl, Alt and the
    /// left and right mouse buttons.
    /// </summary>
    static readonly HashSet<int> Critical = new HashSet<int>(
        Keys.LetterKeys
        .Concat(new[] { 28, 284, 1, 14, 57, 15, 42, 54, 29, 285, 56, 312, Keys.Mouse.Left, Keys.Mouse.Right })
        .Concat(Enumerable.Range(2, 10))              // the digit row (2..11)
    );

    /// <summary>
    /// Whether going from one set of rules to another newly locks a key out, or
    /// newly takes one of the critical keys or buttons out of use everywhere.
    /// </summary>
    public static bool Risky(IReadOnlyList<Rule> before, IReadOnlyList<Rule> after)
    {
        // Any lock-out that is new compared with the before list makes the change risky on its
        // own.
        if (Lockouts(after).Except(Lockouts(before)).Any()) return true;
        // Rules whose shape already existed among the enabled before-rules are not new, so
        // re-saving, renaming or reordering does not count.
        var prior = before.Where(r => r.Enabled).Select(Shape).ToHashSet();
        foreach (var r in after)
        {
            // "Except" scopes still count here, since they apply almost everywhere. Only "only in"
            // scopes, layers and full-screen-only rules are left out.
            if (!r.Enabled || r.LayerId != 0 || r.Scope == ScopeMode.Only || r.FullScreenOnly) continue;
            if (!Critical.Contains(r.Trigger.Code) || prior.Contains(Shape(r))) continue;
            // A critical key taken over with modifiers is allowed, except for mouse buttons, which
            // are risky with or without them.
            if (r.Trigger.Mods == 0 || Keys.IsMouse(r.Trigger.Code)) return true;
        }
        return false;
    }

    // what the system and the common programs use each shortcut for.
    static readonly (int mods, int code, string what)[] Common =
    {
        (1, 46, "Copy"), (1, 47, "Paste"), (1, 45, "Cut"), (1, 44, "Undo"), (1, 21, "Redo"),
        (1, 30, "Select all"), (1, 31, "Save"), (1, 33, "Find"), (1, 25, "Print"), (1, 49, "New"), (1, 24, "Open"),
        (1, 17, "Close tab or document"), (1, 20, "New tab"), (1, 15, "Next tab"),
        (2, 15, "Switch between windows"), (2, 62, "Close the window (Alt+F4)"),
        (5, 1, "Task Manager"), (1, 1, "Start menu"), (2, 57, "The window menu"), (2, 28, "Properties / full screen"),
        (8, 32, "Show the desktop (Win+D)"), (8, 18, "File Explorer (Win+E)"), (8, 19, "Run (Win+R)"),
        (8, 15, "Task view"), (8, 23, "Settings (Win+I)"), (8, 47, "Clipboard history (Win+V)"),
        (12, 31, "Screenshot (Win+Shift+S)"), (8, 50, "Minimise all (Win+M)"), (8, 45, "The quick-link menu (Win+X)"),
        (8, 25, "Projecting to a second screen (Win+P)"),
        (8, 331, "Snap the window left"), (8, 333, "Snap the window right"), (8, 328, "Maximise the window"),
        (8, 336, "Minimise the window"),
        (8, 57, "Switch keyboard language"), (2, 42, "Switch keyboard language"),
        (0, 311, "Take a screenshot"), (0, 59, "Help (F1)"), (0, 60, "Rename (F2)"), (0, 63, "Refresh (F5)"), (0, 87, "Full screen (F11)"),
        (4, Del, "Delete permanently"), (4, 338, "Paste"), (1, 338, "Copy"), (1, 327, "Go to the start"), (1, 335, "Go to the end")
    };

    /// <summary>
    /// Per-program entries, added only when a rule is limited to one of the listed exes. The group
    /// name is placed in the sentence after "which".
    /// </summary>
    static readonly (string[] exes, string name, (int mods, int code, string what)[] items)[] PerApp =
    {
        (new[] { "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe", "vivaldi.exe" }, "web browsers", new[]
        {
            (1, L, "Address bar"), (1, 32, "Bookmark this page"), (1, 35, "History"), (1, 36, "Downloads"),
            (1, 19, "Reload"), (5, 20, "Reopen the closed tab"), (5, 49, "Private window"), (0, 88, "Developer tools (F12)"),
            (2, 331, "Back"), (2, 333, "Forward"), (5, 15, "Previous tab")
        }),
        (new[] { "explorer.exe" }, "File Explorer", new[]
        {
            (5, 49, "New folder"), (2, 328, "Up one folder"), (2, 331, "Back"), (1, 18, "Search"), (2, 25, "Preview pane"),
            (0, 61, "Search (F3)"), (0, 62, "Address bar list (F4)")
        }),
        (new[] { "winword.exe", "excel.exe", "powerpnt.exe", "outlook.exe" }, "Microsoft Office", new[]
        {
            (1, 48, "Bold"), (1, 23, "Italic"), (1, 22, "Underline"), (1, 37, "Insert link"), (0, 65, "Spelling (F7)"), (0, 88, "Save as (F12)"),
            (1, 35, "Replace"), (1, 28, "Send / page break")
        })
    };
}
