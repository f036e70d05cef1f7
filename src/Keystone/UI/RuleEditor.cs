using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Keystone.Core;

namespace Keystone.Ui;

public sealed partial class RuleEditor : Dialog
{
    private readonly Rule _rule;
    private readonly IReadOnlyList<Rule> _all;
    private readonly TextBox _name;
    private readonly CaptureBox _key;
    private readonly Dropdown _button, _wheel;
    private readonly CheckBox[] _mods;
    private readonly StackPanel _triggerBody, _apps, _warnings;
    private readonly TextBox _timing;
    private readonly ActPanel _action;
    private readonly CheckBox _fullScreen;
    private readonly StackPanel _scopeBody;
    private int _triggerType;
    private bool _loading;

    public Rule Result => _rule;
    public bool TryFirst { get; private set; }

    private static void Detach(FrameworkElement e) { if (e.Parent is Panel p) p.Children.Remove(e); }

    private void ShowTrigger()
    {
        var parts = new List<FrameworkElement> { _key, _button, _wheel, _timing };
        parts.AddRange(_mods);
        foreach (var e in parts) Detach(e);
        _triggerBody.Children.Clear();
        var inline = Kit.Inline(0, new UIElement[] { Kit.T("with  ", 13, Kit.Dim) }.Concat(_mods).ToArray());

        switch (_triggerType)
        {
            case 0:
                _key.AllowModifiers = true;
                _triggerBody.Children.Add(_key);
                _triggerBody.Children.Add(Hint("Click the box and press the key, or hold Ctrl, Alt, Shift or Win and press a key for a shortcut. Left and right Ctrl, Alt, Shift and Win are different keys when pressed by themselves."));
                break;
            case 1:
            case 2:
                _key.AllowModifiers = false;
                if (_key.Value is { Mods: not 0 } held) _key.Value = new Chord(held.Code, 0);
                _triggerBody.Children.Add(_key);
                _triggerBody.Children.Add((_triggerType == 1
                    ? Kit.Inline(8, Kit.T("The second tap must follow within", 13), _timing,
                        Kit.T($"milliseconds (empty = {App.Data.LoadSettings().DoubleTapMs})", 13, Kit.Dim))
                    : Kit.Inline(8, Kit.T("Held means down for longer than", 13), _timing,
                        Kit.T($"milliseconds (empty = {Math.Max(App.Data.LoadSettings().HoldMs, 350)})", 13, Kit.Dim)))
                    .Also(p => p.Margin = new Thickness(0, 10, 0, 0)));
                break;
            case 3:
                _triggerBody.Children.Add(Kit.Inline(14, _button, inline));
                break;
            case 4:
                _triggerBody.Children.Add(Kit.Inline(14, _wheel, inline));
                _triggerBody.Children.Add(Hint("The wheel needs at least one of Ctrl, Alt, Shift or Win held with it."));
                break;
        }
    }

    private static TextBlock Hint(string text) => Kit.T(text, 12, Kit.Faint, wrap: true).Also(t => t.Margin = new Thickness(0, 6, 0, 0));

    private void ShowScope()
    {
        _scopeBody.Children.Clear();
        if (_rule.Scope == ScopeMode.Everywhere) return;
        _apps.Children.Clear();
        foreach (var app in _rule.Apps.ToList())
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(Kit.Ghost("Remove", () => { _rule.Apps.Remove(app); ShowScope(); Update(); })
                           .Also(b => { b.Padding = new Thickness(0); DockPanel.SetDock(b, Dock.Right); }));
            var title = Kit.Input(220);
            title.Text = app.Title; title.Margin = new Thickness(10, 0, 10, 0);
            title.ToolTip = "Optional: only windows whose title contains this text";
            title.TextChanged += (_, _) => { app.Title = title.Text.Trim(); Update(); };
            DockPanel.SetDock(title, Dock.Right);
            row.Children.Add(title);
            var label = Kit.T("title contains", 12, Kit.Faint).Also(t => t.VerticalAlignment = VerticalAlignment.Center);
            DockPanel.SetDock(label, Dock.Right);
            row.Children.Add(label);
            row.Children.Add(Kit.T(app.Exe, 13).Also(t => t.VerticalAlignment = VerticalAlignment.Center));
            _apps.Children.Add(row);
        }
        if (_rule.Apps.Count == 0) _apps.Children.Add(Kit.T("No program chosen yet.", 12.5, Kit.Faint));

        void Add(string name)
        {
            var exe = AppMatch.Normalise(name);
            if (exe.Length == 0 || _rule.Apps.Any(a => a.Exe == exe && a.Title.Length == 0)) return;
            _rule.Apps.Add(new AppMatch { Exe = exe });
            ShowScope(); Update();
        }

        var add = Kit.Input(220);
        add.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Add(add.Text); } };
        var addButton = Kit.Ghost("Add", () => Add(add.Text));
        var running = Kit.Ghost("A program that is open now ▾");
        running.Click += (_, _) => Kit.Menu(running, Front.RunningApps().Select(a => (a, (Action)(() => Add(a)))), 240);
        _scopeBody.Children.Add(_apps);
        _scopeBody.Children.Add(Kit.Wrap(8, add, addButton, running).Also(p => p.Margin = new Thickness(0, 10, -8, -8)));
        _scopeBody.Children.Add(Hint("Type the program's file name (chrome.exe) or pick one that is open. The optional title text narrows it to some of that program's windows."));
    }

    private void Update()
    {
        if (_loading) return;

        var mods = 0;
        var bits = new[] { 1, 2, 4, 8 };
        for (var i = 0; i < 4; i++) if (_mods[i].IsChecked == true) mods |= bits[i];

        _rule.TriggerKind = _triggerType switch { 1 => TriggerKind.DoubleTap, 2 => TriggerKind.Hold, _ => TriggerKind.Press };
        _rule.Trigger = _triggerType switch
        {
            3 => new Chord((int)(_button.Value ?? 0), mods),
            4 => new Chord((int)(_wheel.Value ?? 0), mods),
            _ => _key.Value?.Clone() ?? new Chord(),
        };

        _rule.Action = _action.Read();
        if (_rule.Action is { Kind: ActKind.Layer, Tap: { Kind: ActKind.Key, Key: null or { Code: 0 } } }) _rule.Action.Tap = null;
        _rule.Name = _name.Text.Trim();
        _rule.FullScreenOnly = _fullScreen.IsChecked == true;
        var pairing = _rule.Action.Kind is ActKind.TapHold or ActKind.Layer;
        _rule.TimingMs = pairing ? _action.TimingMs : int.TryParse(_timing.Text.Trim(), out var ms) && ms is >= 80 and <= 5000 ? ms : 0;
        _rule.HoldOnOtherKey = !pairing || _action.HoldOnOtherKey;

        _warnings.Children.Clear();
        var warnings = Analysis.ForRule(_rule, _all, Keys.CurrentLayout());
        if (_rule.PlainKeyToKey && warnings.All(w => !w.Serious))
            warnings.Add(new Warning(false, "This is a simple key-to-key rule. If it must also work at the sign-in screen, in administrator windows and in games, it can be made permanent on the Permanent remaps page."));
        foreach (var w in warnings)
        {
            var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var mark = Kit.T(w.Serious ? "!" : "i", 12, w.Serious ? Kit.Bad : Kit.Watch, bold: true);
            mark.Width = 18; DockPanel.SetDock(mark, Dock.Left);
            line.Children.Add(mark);
            line.Children.Add(Kit.T(w.Text, 12.5, w.Serious ? Kit.Bad : Kit.Dim, wrap: true));
            _warnings.Children.Add(line);
        }
    }

    protected override bool Accept()
    {
        Update();
        var problem = Analysis.Invalid(_rule);
        if (problem is null) return true;
        Dialog.Inform(this, "This rule is not complete", problem);
        return false;
    }
}

public static class Edits
{
    private static List<Rule> Current() => App.Data.Rules(App.ProfileId);

    public static void New(Window owner, int code = 0, long layerId = 0, Act? action = null)
    {
        var all = Current();
        var rule = new Rule { Id = Recipes.TempId(), LayerId = layerId, Trigger = new Chord(code, 0), Action = action ?? Act.ToKey() };
        var editor = new RuleEditor(owner, rule, all, true, LayerName(all, layerId));
        if (editor.ShowDialog() != true) return;
        all.Add(editor.Result);
        App.Commit(App.ProfileId, all, editor.TryFirst);
    }

    private static string? LayerName(List<Rule> all, long layerId) =>
        layerId == 0 ? null : all.FirstOrDefault(r => r.Id == layerId)?.Action.LayerName is { Length: > 0 } n ? n : "Layer";

    public static void Edit(Window owner, Rule rule)
    {
        var all = Current();
        var i = all.FindIndex(r => r.Id == rule.Id);
        if (i < 0) return;
        var editor = new RuleEditor(owner, all[i].Clone(), all, false, LayerName(all, rule.LayerId));
        if (editor.ShowDialog() != true) return;
        all[i] = editor.Result;
        App.Commit(App.ProfileId, all, editor.TryFirst);
    }

    public static void Add(Rule rule)
    {
        var all = Current();
        all.Add(rule);
        App.Commit(App.ProfileId, all, false);
    }

    public static void AddMany(List<Rule> rules)
    {
        var all = Current();
        all.AddRange(rules);
        App.Commit(App.ProfileId, all, false);
    }

    public static void Delete(Window owner, Rule rule)
    {
        var all = Current();
        var inside = all.Count(r => r.LayerId == rule.Id);
        var note = inside > 0 ? $"The layer and the {Fmt.Count(inside, "rule", "rules")} inside it are removed." : "The rule is removed. Its use count goes with it.";
        if (!Dialog.Confirm(owner, "Delete this rule?", rule.Title(Keys.CurrentLayout()) + "\n\n" + note, "Delete")) return;
        all.RemoveAll(r => r.Id == rule.Id || r.LayerId == rule.Id);
        App.Commit(App.ProfileId, all, false);
    }

    public static void Toggle(Rule rule, bool on)
    {
        var all = Current();
        var target = all.FirstOrDefault(r => r.Id == rule.Id);
        if (target is null || target.Enabled == on) return;
        target.Enabled = on;
        App.Commit(App.ProfileId, all, false);
    }

    public static void Move(long ruleId, long beforeId)
    {
        var all = Current();
        var rule = all.FirstOrDefault(r => r.Id == ruleId);
        if (rule is null || ruleId == beforeId) return;
        all.Remove(rule);
        var index = beforeId == 0 ? all.Count : all.FindIndex(r => r.Id == beforeId);
        all.Insert(index < 0 ? all.Count : index, rule);
        App.Commit(App.ProfileId, all, false);
    }

    public static void Duplicate(Rule rule)
    {
        var all = Current();
        var copy = rule.Clone();
        copy.Id = Recipes.TempId();
        copy.Enabled = false;
        copy.Name = (rule.Name.Length > 0 ? rule.Name : rule.Title(Keys.CurrentLayout())) + " (copy)";
        var i = all.FindIndex(r => r.Id == rule.Id);
        all.Insert(i + 1, copy);
        App.Commit(App.ProfileId, all, false);
    }
}
