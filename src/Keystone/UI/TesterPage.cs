/*
 * Shows a rolling table of key and mouse events reported by a tester engine, with their codes and
 * what the in-use profile's rules would do with each. The engine exists only while the page is in
 * front. Focused starts it with App.StartTester and stops it with App.EndTester, Hidden stops it
 * and clears the list, and DataChanged reloads it after edits. Each reported line is passed to the
 * dispatcher, inserted at the top and capped at Keep rows before Draw repaints the table. The
 * dropdown sets which program the engine tests as.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Keystone.Core;

namespace Keystone.Ui;

/// <summary>
/// What Keystone sees for each key and button: the name, the raw codes, the event direction, and what the rules would do with it. Nothing is sent and no action runs, so it is safe to test anything on it. The list is remembered only while this page is open.
/// </summary>
public sealed class TesterPage : PageBase
{
    /// <summary>
    /// The most rows kept; Add drops older ones past this count.
    /// </summary>
    private const int Keep = 14;

    public override string Title { get { return "Key tester"; } }

    private readonly Table _table = new Table(("Key or button", 1.5, false), ("", 0.4, false), ("Scan code", 0.9, false), ("Windows' key number", 1.1, false), ("From", 1.1, false), ("Keystone turns it into", 3, false));
    private readonly List<TesterLine> _lines = new List<TesterLine>();

    private readonly TextBlock _state = Kit.T("", 14, null, true, true);
    /// <summary>
    /// Holds an exe name, or an empty string for rules that apply to any program. Its value is
    /// copied to the engine when the selection changes and when the engine starts.
    /// </summary>
    private readonly Dropdown _as = new Dropdown { MinWidth = 260 };

    private Engine _engine;

    public TesterPage()
    {
        _as.Changed += delegate { if (_engine != null) _engine.TestExe = _as.Value as string ?? ""; };
        var clear = Kit.Ghost("Clear", delegate { _lines.Clear(); Draw(); });

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8,
                _state,
                Kit.T("While this page is open and Keystone's window is in front, every key you press is shown here instead of being typed, with what the profile in use would do with it. Nothing is sent and no action runs, so it is safe to press anything - including the Windows key and shortcuts. Mouse buttons are shown but still work, so you can always click away.", 13, Kit.Dim, false, true),
                Kit.Inline(10, Kit.T("Test as if this program were in front:", 13), _as, clear)), 16),
            Kit.Card(_table, 16),
            Kit.T("Good for checking a rule, and for diagnosing a keyboard: a key that shows nothing here is not reaching Windows at all (the Fn key never does); a key that shows twice is bouncing. The list is the last few presses only, kept in memory while this page is open and wiped when you leave it. It is never saved.", 12, Kit.Faint, false, true));
        Draw();
    }

    public override void Shown()
    {
        var items = new List<(string, object)> { ("Any program (rules that apply everywhere)", "") };
        // Offers each program named by the profile's rules or running now, once each and sorted.
        // The previous choice is kept only if it is still offered; otherwise the selection falls
        // back to any program.
        foreach (var x in App.Data.Rules(App.ProfileId).SelectMany(r => r.Apps).Select(a => a.Exe).Concat(Front.RunningApps()).Distinct().OrderBy(a => a))
            items.Add((x, x));
        var cur = _as.Value as string;
        _as.SetItems(items, cur != null && items.Any(a => (string)a.Item2 == cur) ? cur : "");
        ShowState();
    }

    public override void DataChanged() { if (_engine != null) _engine.Reload(); }
    public override void Hidden() { Focused(false); _lines.Clear(); Draw(); }

    public override void Focused(bool front)
    {
        // No engine starts while App.Shots is set. StartTester can return null, and the state line
        // then reads not listening.
        if (front && _engine == null && !App.Shots)
        {
            _engine = App.StartTester();
            if (_engine != null)
            {
                _engine.TestExe = _as.Value as string ?? "";
                // Lines are queued on the dispatcher before they touch any control.
                _engine.Tested += line => Dispatcher.BeginInvoke(() => Add(line));
            }
        }
        else if (!front && _engine != null)
        {
            // _engine is cleared before EndTester, so lines already queued by BeginInvoke are
            // dropped by the null check in Add.
            _engine = null;
            App.EndTester();
        }
        ShowState();
    }

    private void ShowState()
    {
        // Listening means the engine's hook is installed, or App.Shots is set.
        bool on = (_engine != null && _engine.HookInstalled) || App.Shots;
        _state.Text = on ? "Listening: press any key or mouse button" : "Not listening (click this window to start)";
        _state.Foreground = on ? Kit.Good : Kit.Dim;
    }

    private void Add(TesterLine line)
    {
        if (_engine == null) return;
        _lines.Insert(0, line);
        // For example, 15 lines after the insert become 14 through RemoveRange(14, 1), which drops
        // the oldest.
        if (_lines.Count > Keep) _lines.RemoveRange(Keep, _lines.Count - Keep);
        Draw();
        ShowState();
    }

    private void Draw()
    {
        // While App.Shots is set and nothing has been recorded, five fixed sample rows fill the
        // table.
        if (App.Shots && _lines.Count == 0)
        {
            _lines.Add(new TesterLine("Caps Lock", 0x3A, 0x14, 0x3A, false, true, false, false, "Esc ↓  Esc ↑"));
            _lines.Add(new TesterLine("Caps Lock", 0x3A, 0x14, 0x3A, false, false, false, false, "waiting to see: tap or hold"));
            _lines.Add(new TesterLine("Back Button (side)", Keys.Mouse.Back, 0, 0, false, false, false, true, "Ctrl+C"));
            _lines.Add(new TesterLine("Insert", 0x152, 0x2D, 0x52, true,  false, false, false, "nothing: switched off"));
            _lines.Add(new TesterLine("A", 0x1E, 0x41, 0x1E, false, false, false, false, "unchanged"));
        }

        // A line with Code 0 shows only its key and result, and mouse lines leave the scan and
        // key-number columns empty. Codes appear as two-digit hex. The result column is dimmed for
        // "unchanged" or empty results and highlighted otherwise.
        _table.SetRows(_lines.Select(l => new[]
        {
            l.Key,
            l.Code == 0 ? "" : Keys.IsWheel(l.Code) ? "•" : l.Up ? "↑ up" : "↓ down",
            l.Mouse || l.Code == 0 ? "" : l.Scan.ToString("X2") + (l.Extended ? " extended" : ""),
            l.Mouse || l.Code == 0 ? "" : l.Vk.ToString("X2"),
            l.Code == 0 ? "" : l.Mouse ? "mouse" : l.Injected ? "sent by a program" : "keyboard",
            l.Result,
        }).ToList(), (r, c) => c == 5 ? (_lines[r].Result is "unchanged" or "" ? Kit.Dim : Kit.Accent) : (c == 0 ? Kit.Fg : Kit.Dim), "Nothing pressed yet.");
    }
}
