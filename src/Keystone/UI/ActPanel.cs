/*
 * Edits a private copy of an action: a dropdown picks the kind, and a body below it is rebuilt for
 * that kind whenever the kind changes. Every edit writes straight into the copy and then calls the
 * changed callback, so listeners hear about each keystroke or click. Tap-or-hold and layer bodies
 * nest smaller panels for their parts, and Read pulls those parts back in before returning a
 * clone. The hold timing and the other-key switch are kept in public fields beside the action, not
 * inside it, so callers read them from the panel.
 */
using System.Windows;
using System.Windows.Controls;
using Keystone.Core;

namespace Keystone.Ui;

/// <summary>
/// Edits one action, with every part of it small enough to read. The same panel is used for a
/// key's main action and for its tap and hold parts. Read hands back the finished action.
/// </summary>
public sealed class ActPanel : StackPanel
{
    /// <summary>
    /// Dropdown entries in display order. Panels built with mini set leave out the tap-or-hold,
    /// layer and sequence entries.
    /// </summary>
    static readonly (string Title, ActKind Value)[] Full =
    [
        ("Another key or shortcut", ActKind.Key),
        ("Nothing: switch the key off", ActKind.Disable),
        ("Tap-or-hold: one thing tapped, another held", ActKind.TapHold),
        ("A layer: while held, other keys change", ActKind.Layer),
        ("Open a program, file, folder or web address", ActKind.Open),
        ("Run a command line", ActKind.Command),
        ("Media, volume or brightness", ActKind.Media),
        ("A window action", ActKind.Window),
        ("Lock the PC", ActKind.Lock),
        ("Type a short text", ActKind.Text),
        ("A sequence of key presses", ActKind.Sequence),
    ];

    /// <summary>
    /// Key codes offered in the "A key not on this keyboard" menu, each shown by its Keys.Name.
    /// Picking one replaces the action's key with a chord of that single code.
    /// </summary>
    static readonly int[] MoreKeys = [Keys.Mouse.Left, Keys.Mouse.Right, Keys.Mouse.Middle, Keys.Mouse.Back,
        Keys.Mouse.Forward, Keys.Mouse.WheelUp, Keys.Mouse.WheelDown, 290, 281, 272, 292, 304,
        302, 288, 362, 361, 359, 306, 364, 289, 311, 70, 69, 338, 349, 325, 100, 101, 102, 103,
        104, 105, 106, 107, 108, 109, 110, 118];

    /// <summary>
    /// Set for the nested tap and hold panels: it hides three kinds and the arguments box of the
    /// open body.
    /// </summary>
    readonly bool _mini;
    readonly Action _changed;
    /// <summary>
    /// Gives the code a layer's tap part defaults to; when no function is passed it yields 0.
    /// </summary>
    readonly Func<int> _selfKey;
    readonly Dropdown _kind = new() { MinWidth = 330 };
    readonly StackPanel _body = new() { Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// Working copy that every body edits; a kind change replaces it with a new Act.
    /// </summary>
    Act _act;
    /// <summary>
    /// Nested panels of the current body, or null when that body has none; Read takes the
    /// sub-actions from them.
    /// </summary>
    ActPanel? _tap, _hold;

    /// <summary>How long a held key waits before it counts as held, for the tap or hold kinds.</summary>
    public int TimingMs;

    /// <summary>For tap-or-hold and layer keys: whether holding also switches as soon as another
    /// key is pressed.</summary>
    public bool HoldOnOtherKey = true;

    public ActPanel(Act act, bool mini, Action changed, Func<int>? selfKey = null, int timingMs = 0, bool holdOnOtherKey = true)
    {
        // Cloned so edits never reach the caller's action until Read hands back a copy.
        _act = act.Clone();
        TimingMs = timingMs;
        HoldOnOtherKey = holdOnOtherKey;
        _mini = mini;
        _changed = changed;
        _selfKey = selfKey ?? (static () => 0);

        _kind.SetItems(Full.Where(k => !mini || k.Value is not
            (ActKind.TapHold or ActKind.Layer or ActKind.Sequence)).Select(k => (k.Title, (object)k.Value)), _act.Kind);
        _kind.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        _kind.Changed += () =>
        {
            var kind = (ActKind)_kind.Value;
            // Only Key carries over, plus Target when the chosen kind equals the current one;
            // Args, Op, Steps and the rest start from a new Act. For example, switching from open
            // with Target "notepad" to command starts with an empty line.
            _act = new Act { Kind = kind, Key = _act.Key, Target = kind == _act.Kind ? _act.Target : "" };
            // A new tap-or-hold starts with two key actions for code 0. A new layer gets a name
            // but no Tap, so LayerBody defaults its tap to the key itself.
            if (kind == ActKind.TapHold) { _act.Tap = Act.ToKey(0); _act.Hold = Act.ToKey(0); }
            if (kind == ActKind.Layer) _act.LayerName = "Layer";
            // Rendering before the callback means a listener that calls Read already sees the new
            // nested panels.
            Render();
            _changed();
        };

        Children.Add(_kind);
        Children.Add(_body);
        Render();
    }

    /// <summary>Narrows which kinds are offered, for the sub-actions.</summary>
    public void SetKinds(Func<ActKind, bool> allowed) =>
        _kind.SetItems(Full.Where(k => allowed(k.Value) &&
            (!_mini || k.Value is not (ActKind.TapHold or ActKind.Layer or ActKind.Sequence)))
            .Select(k => (k.Title, (object)k.Value)), _act.Kind);

    public Act Read()
    {
        if (_act.Kind == ActKind.TapHold)
        {
            // Each part comes from its nested panel when one exists, and otherwise keeps the value
            // already stored.
            _act.Tap = _tap?.Read() ?? _act.Tap;
            _act.Hold = _hold?.Read() ?? _act.Hold;
        }
        // A layer has only a tap part; its hold is the layer itself.
        if (_act.Kind == ActKind.Layer && _tap is not null) _act.Tap = _tap.Read();
        return _act.Clone();
    }

    void Render()
    {
        _body.Children.Clear();
        // Cleared so Read cannot pull parts from panels that belonged to an earlier kind's body.
        _tap = _hold = null;
        switch (_act.Kind)
        {
            case ActKind.Key: KeyBody(); break;
            case ActKind.Disable: _body.Children.Add(Kit.T("The key does nothing at all.", 12.5, Kit.Dim)); break;
            case ActKind.TapHold: TapHoldBody(); break;
            case ActKind.Layer: LayerBody(); break;
            case ActKind.Open: OpenBody(); break;
            case ActKind.Command: CommandBody(); break;
            case ActKind.Media: OpBody(Ops.Media); break;
            case ActKind.Window: OpBody(Ops.Window); break;
            case ActKind.Lock: _body.Children.Add(Kit.T("Locks the PC, like Win+L.", 12.5, Kit.Dim)); break;
            case ActKind.Text: TextBody(); break;
            case ActKind.Sequence: SequenceBody(); break;
        }
    }

    void KeyBody()
    {
        var box = new CaptureBox(260) { Value = _act.Key };
        box.Changed += () => { _act.Key = box.Value; _changed(); };
        var more = Kit.Ghost("A key not on this keyboard ▾");
        more.Click += (_, _) => Kit.Menu(more, MoreKeys.Select(code => (Keys.Name(code), (Action)(() =>
        {
            _act.Key = new Chord(code);
            box.Value = _act.Key;
            _changed();
        }))), 240);
        _body.Children.Add(Kit.Inline(10, box, more));
        var hint = Kit.T("Click the box and press the key or shortcut to send, for example Esc or Ctrl+C.",
            12, Kit.Faint, wrap: true);
        hint.Margin = new Thickness(0, 6, 0, 0);
        _body.Children.Add(hint);
    }

    /// <summary>
    /// The box shows TimingMs, or the fallback while TimingMs is 0, which counts as unset.
    /// </summary>
    void Timing(string before, string after, int fallback)
    {
        var ms = Kit.Input(64);
        ms.Text = (TimingMs > 0 ? TimingMs : fallback).ToString();
        ms.TextAlignment = System.Windows.TextAlignment.Center;
        ms.TextChanged += (_, _) =>
        {
            // Anything that is not a whole number from 80 to 5000 is stored as 0, while the box
            // keeps the typed text. For example, "50" gives 0 and "300" gives 300.
            TimingMs = int.TryParse(ms.Text.Trim(), out var v) && v is >= 80 and <= 5000 ? v : 0;
            _changed();
        };
        var row = Kit.Inline(8, Kit.T(before), ms, Kit.T(after, 13, Kit.Dim));
        row.Margin = new Thickness(0, 10, 0, 0);
        _body.Children.Add(row);
    }

    /// <summary>The check that makes a key count as held as soon as another key is pressed.</summary>
    void OtherKeyCheck(string text)
    {
        var check = Kit.Check(text, HoldOnOtherKey);
        check.Margin = new Thickness(0, 8, 0, 0);
        // IsChecked is a nullable bool, so only a real tick counts as on.
        check.Click += (_, _) => { HoldOnOtherKey = check.IsChecked == true; _changed(); };
        _body.Children.Add(check);
        var hint = Kit.T("On: best for a key used like Ctrl or Shift. Off: the key counts as held" +
            " only if the other key is also released first, which suits a key you also type with" +
            " (Space, a letter).", 12, Kit.Faint, wrap: true);
        hint.Margin = new Thickness(27, 2, 0, 0);
        _body.Children.Add(hint);
    }

    void TapHoldBody()
    {
        // Both parts are mini panels that share this panel's callback, so an edit inside them
        // notifies the same listener.
        _tap = new ActPanel(_act.Tap ?? Act.ToKey(0), true, _changed);
        _hold = new ActPanel(_act.Hold ?? Act.ToKey(0), true, _changed);
        _body.Children.Add(Kit.Label("When tapped"));
        _body.Children.Add(_tap);
        var held = Kit.Label("When held");
        held.Margin = new Thickness(0, 12, 0, 5);
        _body.Children.Add(held);
        _body.Children.Add(_hold);
        // The fallback hold time comes from the saved settings, which are loaded again on each
        // render.
        Timing("Held means down for longer than", "milliseconds", App.Data.LoadSettings().HoldMs);
        OtherKeyCheck("Also count it as held as soon as another key is pressed");
    }

    void LayerBody()
    {
        var name = Kit.Input(220);
        name.Text = _act.LayerName;
        // The name is trimmed before it is stored, so surrounding spaces never reach the action.
        name.TextChanged += (_, _) => { _act.LayerName = name.Text.Trim(); _changed(); };
        _body.Children.Add(Kit.Inline(8, Kit.T("Layer name"), name));
        var tapped = Kit.Label("When the key is only tapped");
        tapped.Margin = new Thickness(0, 12, 0, 5);
        _body.Children.Add(tapped);
        // With no tap stored yet, tapping defaults to sending the key's own code, taken from
        // _selfKey.
        _tap = new ActPanel(_act.Tap ?? Act.ToKey(_selfKey()), true, _changed);
        _body.Children.Add(_tap);
        Timing("Held means down for longer than", "milliseconds", App.Data.LoadSettings().HoldMs);
        OtherKeyCheck("Switch the layer on as soon as another key is pressed");
        var hint = Kit.T("After saving, choose this layer above the picture of the keyboard and"
            + " click the keys that should mean something else while it is held.", 12, Kit.Faint, wrap: true);
        hint.Margin = new Thickness(0, 8, 0, 0);
        _body.Children.Add(hint);
    }

    void OpenBody()
    {
        var target = Kit.Input(double.NaN);
        target.Text = _act.Target;
        target.TextChanged += (_, _) => { _act.Target = target.Text; _changed(); };
        var file = Kit.Ghost("Choose a file…", () =>
        {
            var picked = Kit.AskOpenFile("Programs and files (*.*)|*.*");
            // Setting Text raises TextChanged, and that handler stores the picked path in Target.
            if (picked is not null) target.Text = picked;
        });
        var folder = Kit.Ghost("Choose a folder…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog();
            if (dialog.ShowDialog() == true) target.Text = dialog.FolderName;
        });
        // The arguments box is built in every case, but it is only shown when not mini; Args stays
        // as it was either way.
        var args = Kit.Input(double.NaN);
        args.Text = _act.Args;
        args.TextChanged += (_, _) => { _act.Args = args.Text; _changed(); };
        _body.Children.Add(Kit.Label("Program, file, folder or web address (https://…)"));
        _body.Children.Add(target);
        var pickers = Kit.Inline(8, file, folder);
        pickers.Margin = new Thickness(0, 8, 0, 10);
        _body.Children.Add(pickers);
        if (!_mini)
        {
            _body.Children.Add(Kit.Label("Arguments for a program (optional)"));
            _body.Children.Add(args);
        }
    }

    void CommandBody()
    {
        var line = Kit.Input(double.NaN);
        line.Text = _act.Target;
        line.TextChanged += (_, _) => { _act.Target = line.Text; _changed(); };
        var hidden = Kit.Check("Run without showing a window", _act.Hidden);
        hidden.Margin = new Thickness(0, 8, 0, 0);
        hidden.Click += (_, _) => { _act.Hidden = hidden.IsChecked == true; _changed(); };
        _body.Children.Add(Kit.Label("Command line, exactly as you would type it in a Command Prompt"));
        _body.Children.Add(line);
        _body.Children.Add(hidden);
    }

    void OpBody((string Op, string Title, string Hint)[] ops)
    {
        var drop = new Dropdown { MinWidth = 330, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // An Op outside this list, such as one left empty by a kind change, is set to the first
        // entry. The list must therefore hold at least one entry.
        if (ops.All(o => o.Op != _act.Op)) _act.Op = ops[0].Op;
        drop.SetItems(ops.Select(o => (o.Title, (object)o.Op)), _act.Op);
        // The items were set with string values, so the cast holds.
        drop.Changed += () => { _act.Op = (string)drop.Value!; _changed(); };
        _body.Children.Add(drop);
    }

    void TextBody()
    {
        var text = Kit.Input(double.NaN, wide: true);
        text.Height = 84;
        text.Text = _act.Target;
        text.TextChanged += (_, _) => { _act.Target = text.Text; _changed(); };
        _body.Children.Add(Kit.Label("Text to type (it is typed as characters, whatever the keyboard layout)"));
        _body.Children.Add(text);
    }

    void SequenceBody()
    {
        var rows = new StackPanel();

        // Rebuilds every row from Steps, so row numbers and indexes stay in step after each add,
        // remove or move.
        void Update()
        {
            rows.Children.Clear();
            if (_act.Steps.Count == 0)
                rows.Children.Add(Kit.T("No steps yet. Add key presses, delays and text below; they are"
                    + " played in this order.", 12.5, Kit.Faint, wrap: true));
            for (var i = 0; i < _act.Steps.Count; i++)
            {
                // The loop variable is shared by every iteration of a for loop, so each row's
                // buttons need their own copy of the index.
                var index = i;
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var remove = Kit.Ghost("Remove", () => { _act.Steps.RemoveAt(index); Update(); _changed(); });
                var up = Kit.Ghost("↑", () => Move(index, -1));
                var down = Kit.Ghost("↓", () => Move(index, 1));
                // Docked right in this order, the buttons read up, down, remove from left to
                // right, and the text, added last, fills the rest of the row.
                foreach (var b in new[] { remove, down, up })
                {
                    b.Padding = new Thickness(0);
                    b.Margin = new Thickness(6, 0, 0, 0);
                    DockPanel.SetDock(b, Dock.Right);
                    row.Children.Add(b);
                }
                var line = Kit.T($"{i + 1}.  {_act.Steps[i].Describe()}");
                line.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(line);
                rows.Children.Add(row);
            }
        }

        void Move(int index, int by)
        {
            // Moving past either end does nothing. For example, moving the first step up gives j =
            // -1, and the method returns.
            var j = index + by;
            if (j < 0 || j >= _act.Steps.Count) return;
            (_act.Steps[j], _act.Steps[index]) = (_act.Steps[index], _act.Steps[j]);
            Update();
            _changed();
        }

        _body.Children.Add(rows);

        Update();
        var key = new CaptureBox(230) { Placeholder = "Add a key press: click, then press it" };
        key.Changed += () =>
        {
            if (key.Value is { } chord)
            {
                // The chord is cloned so the step does not share an object with the capture box.
                // The box is then cleared for the next key, and a null value adds nothing.
                _act.Steps.Add(new Step { Kind = "tap", Key = chord.Clone() });
                Update();
                _changed();
            }
            key.Value = null;
        };
        var delay = Kit.Input(64);
        delay.Text = "200";
        delay.TextAlignment = System.Windows.TextAlignment.Center;
        var addDelay = Kit.Ghost("Add a delay", () =>
        {
            // Delays from 1 to 10000 ms are added; any other input is ignored. The box keeps its
            // text so the same delay can be added again.
            if (int.TryParse(delay.Text.Trim(), out var ms) && ms is > 0 and <= 10000)
            {
                _act.Steps.Add(new Step { Kind = "wait", Ms = ms });
                Update();
                _changed();
            }
        });
        var text = Kit.Input(230);
        var addText = Kit.Ghost("Add text", () =>
        {
            // Only an empty box is refused, so text made of spaces is still added. The box is
            // cleared after each addition.
            if (text.Text.Length == 0) return;
            _act.Steps.Add(new Step { Kind = "text", Text = text.Text });
            Update();
            _changed();
            text.Text = "";
        });
        var adders = Kit.Stack(8, key,
            Kit.Inline(8, delay, Kit.T("ms", 12.5, Kit.Dim), addDelay),
            Kit.Inline(8, text, addText));
        adders.Margin = new Thickness(0, 12, 0, 0);
        _body.Children.Add(adders);
    }
}
