namespace Keystone.Ui;

/// <summary>The rule editor's controls, loaded from the rule; its trigger, scope, update and accept parts are in RuleEditor.cs.</summary>
public sealed partial class RuleEditor
{
    public RuleEditor(Window owner, Rule rule, IReadOnlyList<Rule> all, bool isNew, string? layerName)
        : base(owner, isNew ? "New rule" : "Edit rule", ok: isNew ? "Add rule" : "Save", width: 660)
    {
        _rule = rule;
        _all = all;
        _loading = true;
        var t = rule.Trigger;
        _triggerType = Keys.IsWheel(t.Code) ? 4 : Keys.IsMouse(t.Code) ? 3
            : rule.TriggerKind == TriggerKind.DoubleTap ? 1 : rule.TriggerKind == TriggerKind.Hold ? 2 : 0;

        _name = Kit.Input(double.NaN);
        _name.Text = rule.Name;
        _name.TextChanged += (_, _) => Update();
        _key = new CaptureBox(260) { Value = Keys.IsMouse(t.Code) ? null : t.Clone() };
        _key.Changed += Update;
        _button = Choice([Keys.Mouse.Left, Keys.Mouse.Right, Keys.Mouse.Middle, Keys.Mouse.Back, Keys.Mouse.Forward], t.Code);
        _wheel = Choice([Keys.Mouse.WheelUp, Keys.Mouse.WheelDown, Keys.Mouse.WheelLeft, Keys.Mouse.WheelRight], t.Code);
        string[] names = ["Ctrl", "Alt", "Shift", "Win"];
        _mods = [.. names.Select((n, i) => Kit.Check(n, (t.Mods & (1 << i)) != 0).Also(c => { c.Margin = new Thickness(0, 0, 12, 0); c.Click += (_, _) => Update(); }))];
        _timing = Kit.Input(64);
        _timing.Text = rule.TimingMs > 0 && rule.Action.Kind is not (ActKind.TapHold or ActKind.Layer) ? rule.TimingMs.ToString() : "";
        _timing.TextAlignment = TextAlignment.Center;
        _timing.TextChanged += (_, _) => Update();
        _action = new ActPanel(rule.Action, false, Update, () => _key.Value?.Code ?? 0, rule.TimingMs, rule.HoldOnOtherKey);
        _fullScreen = Kit.Check("Only while a program fills the whole screen (a game or a video)", rule.FullScreenOnly);
        _fullScreen.Click += (_, _) => Update();
        _triggerBody = new StackPanel();
        _apps = new StackPanel();
        _warnings = new StackPanel();
        _scopeBody = new StackPanel();
        var tryFirst = Kit.Check($"Try it for {KeepDialog.Seconds} seconds first, and keep it only if I say so");
        tryFirst.Click += (_, _) => TryFirst = tryFirst.IsChecked == true;

        var kinds = Kit.Pills([("Key or shortcut", 0), ("Double-tap", 1), ("Held down", 2), ("Mouse button", 3), ("Wheel", 4)], _triggerType, v =>
        {
            _triggerType = v;
            ShowTrigger();
            Update();
        });
        var scope = Kit.Pills([("Everywhere", 0), ("Only in…", 1), ("Everywhere except…", 2)], (int)rule.Scope, v =>
        {
            _rule.Scope = (ScopeMode)v;
            ShowScope();
            Update();
        });

        var body = Kit.Stack(12,
            Kit.Label("Name (optional)"), _name,
            Kit.Label("When"), kinds, _triggerBody,
            Kit.Label("Do this instead"), _action,
            Kit.Label("Where"), scope, _scopeBody, _fullScreen,
            _warnings, tryFirst);
        if (layerName is not null) body.Children.Insert(0, Kit.T($"In the layer “{layerName}”: the rule works while its key is held.", 13, Kit.Accent, wrap: true));
        Body = body;

        ShowTrigger();
        ShowScope();
        _loading = false;
        Update();
    }

    Dropdown Choice(int[] codes, int code)
    {
        var d = new Dropdown { MinWidth = 200 };
        d.SetItems(codes.Select(c => (Keys.Name(c), (object)c)), code);
        d.Changed += Update;
        return d;
    }
}
