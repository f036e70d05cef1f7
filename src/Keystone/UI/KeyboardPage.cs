/*
 * Shows the current profile's key rules on a drawn keyboard (or mouse) and, below it, the rules of
 * whichever key is picked, plus a builder for the compact rule rows used there. The constructor
 * wires the board's pick event, the board-shape pills and the ISO checkbox; each setting change is
 * saved and then triggers Rebuild. Shown compares a shape string of board type, ISO flag and
 * keyboard layout to choose between Rebuild and a cheaper Refresh. Refresh reloads the rules,
 * recreates the layer pills and then calls Paint and ShowDetail, which both read the cached _rules
 * list filtered by _layer. _layer is 0 for the base keyboard, otherwise the Id of a layer rule,
 * matching Rule.LayerId.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Keystone.Core;

namespace Keystone.Ui;

/// <summary>The same rules, but on a picture of the keyboard. Clicking a key shows its rules and lets you
/// change them; highlighted keys show what they are set to. A layer control shows one layer at a time,
/// so each overlaid picture holds only the rules of that layer.</summary>
public sealed class KeyboardPage : PageBase
{
    /// <summary>
    /// The picture control; its Selected holds the picked key code, and 0 means no key is picked,
    /// which ShowDetail turns into a profile summary.
    /// </summary>
    private readonly Board _board = new();
    private readonly StackPanel _views = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _detail = new();
    /// <summary>
    /// Explains the layer view; it is collapsed while the base keyboard is shown.
    /// </summary>
    private readonly TextBlock _viewNote = Kit.T("", 12.5, Kit.Dim, italic: true);
    /// <summary>
    /// All rules of the current profile, reloaded only in Refresh; Paint and ShowDetail work from
    /// this copy.
    /// </summary>
    private List<Rule> _rules = new();
    /// <summary>
    /// Id of the layer rule whose view is shown, or 0 for the base keyboard.
    /// </summary>
    private long _layer;
    /// <summary>
    /// Set once the board has been built; the theme handler does nothing before then.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Board type, ISO flag and layout from the last Rebuild, compared in Shown.
    /// </summary>
    private string _shape = "";

    public override string Title => "Keyboard";
    public override bool Fills => true;

    public KeyboardPage()
    {
        // A code of -1 only shows an explanation and leaves the selection alone; any other code is
        // selected, repainted so the highlight moves, then described.
        _board.Picked += code =>
        {
            if (code == -1)
            {
                Dialog.Inform(Window.GetWindow(this), "The Fn key",
                    "The Fn key on most laptops is handled inside the keyboard itself. Windows never hears about it, " +
                    "so no program - Keystone included - can see it or change what it does. The keys it produces " +
                    "(volume, brightness, Home/End and so on) are ordinary keys and can be remapped.");
                return;
            }
            _board.Selected = code;
            Paint();
            ShowDetail();
        };

        // Read once to seed the pill and checkbox; each handler loads the settings again before
        // saving so it writes over the latest copy.
        var st = App.Data.LoadSettings();
        // Pill value 1 is stored as "laptop" and 0 as "full"; any stored value other than "laptop"
        // starts on Full-size.
        var shape = Kit.Pills(new[] { ("Full-size", 0), ("Laptop", 1) }, st.Board == "laptop" ? 1 : 0, v =>
        {
            var s = App.Data.LoadSettings();
            s.Board = v == 1 ? "laptop" : "full";
            App.Data.SaveSettings(s);
            // The set of keys changes, so the board is rebuilt rather than just refreshed.
            Rebuild();
        });
        var iso = Kit.Check("Extra key beside left Shift (ISO)", st.IsoKey);
        iso.Click += delegate
        {
            var s = App.Data.LoadSettings();
            // A null check state is saved as false.
            s.IsoKey = iso.IsChecked ?? false;
            App.Data.SaveSettings(s);
            Rebuild();
        };

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Added before the scroll viewer so it docks right and the last child, the view pills,
        // fills the width that is left.
        var right = Kit.Inline(14, iso, shape);
        DockPanel.SetDock(right, Dock.Right);
        top.Children.Add(right);
        top.Children.Add(new ScrollViewer
        {
            Content = _views, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        var legend = Kit.Inline(18, Legend(Kit.Selected, Kit.Accent, "changed"), Legend(Kit.Panel2, Kit.Bad, "switched off"),
            Legend(Kit.Accent, Kit.Accent, "layer key"),
            Kit.T("Click a key or mouse button to see or change what it does. Key names follow your keyboard language; " +
                  "rules stay on the physical key.", 12, Kit.Faint));
        legend.Margin = new Thickness(0, 8, 0, 10);

        var scroll = new ScrollViewer { Content = _detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var card = Kit.Card(scroll);

        // Rows are: controls (row 0 by default), layer note, picture, legend, detail card; only
        // the card stretches, down to 150 high.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 150 });

        _board.MaxHeight = 430;
        var pic = new Border
        {
            Child = _board, Background = Kit.Side, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(16)
        };

        Grid.SetRow(_viewNote, 1);
        Grid.SetRow(pic, 2);
        Grid.SetRow(legend, 3);
        Grid.SetRow(card, 4);
        _viewNote.Margin = new Thickness(0, 0, 0, 8);
        grid.Children.Add(top);
        grid.Children.Add(_viewNote);
        grid.Children.Add(pic);
        grid.Children.Add(legend);
        grid.Children.Add(card);
        Content = grid;

        // Theme colours feed the key looks, so keys are repainted.
        Kit.ThemeChanged += () => { if (_built) Paint(); };
    }

    /// <summary>
    /// A small swatch with the same fill and edge brushes as a key of that kind, followed by its
    /// caption.
    /// </summary>
    private static UIElement Legend(Brush fill, Brush edge, string text) =>
        Kit.Inline(6, new Border { Width = 16, Height = 14, CornerRadius = new CornerRadius(3), Background = fill,
            BorderBrush = edge, BorderThickness = new Thickness(1) }, Kit.T(text, 12, Kit.Dim));

    /// <summary>
    /// Key names follow the keyboard language, so a layout change counts as a change of shape just
    /// like the board settings and forces a rebuild.
    /// </summary>
    public override void Shown()
    {
        var s = App.Data.LoadSettings();
        var shape = s.Board + "|" + s.IsoKey + "|" + Keys.CurrentLayout();
        if (!_built || shape != _shape) Rebuild();
        else Refresh();
    }

    /// <summary>Layout and maps changed shape, so build the board again.</summary>
    private void Rebuild()
    {
        var s = App.Data.LoadSettings();
        // Stored here so the next Shown sees no change and only refreshes.
        _shape = s.Board + "|" + s.IsoKey + "|" + Keys.CurrentLayout();
        _board.Build(s.Board == "laptop", s.IsoKey);
        _built = true;
        // If the new board shape has no key with the selected code, the selection falls back to 0,
        // the summary.
        if (!_board.Has(_board.Selected)) _board.Selected = 0;
        Refresh();
    }

    private void Refresh()
    {
        _rules = App.Data.Rules(App.ProfileId);
        // Only layer keys defined on the base keyboard (LayerId 0) become views; a layer key set
        // inside a layer gets no pill.
        var layers = _rules.Where(r => r.Action.Kind == ActKind.Layer && r.LayerId == 0).ToList();
        // Without this the page would show a view no pill matches and RulesFor would find nothing.
        if (_layer != 0 && layers.All(l => l.Id != _layer)) _layer = 0;   // that layer was deleted

        _views.Children.Clear();
        // A fresh group name keeps these pills exclusive only among themselves and apart from
        // radio buttons elsewhere.
        string group = Guid.NewGuid().ToString();
        Pill("Base keyboard", 0);
        var hkl = Keys.CurrentLayout();
        foreach (var l in layers)
            Pill($"Layer: {(l.Action.LayerName.Length > 0 ? l.Action.LayerName : "Layer")} " +
                 $"(hold {Keys.Name(l.Trigger.Code, hkl)})", l.Id);

        var current = layers.FirstOrDefault(l => l.Id == _layer);
        _viewNote.Text = current == null ? ""
            : $"This is the keyboard while {Keys.Name(current.Trigger.Code, hkl)} is held down. " +
              "Keys with no rule here keep their usual meaning." + (current.Enabled ? "" : " The layer is switched off at the moment.");
        _viewNote.Visibility = current == null ? Visibility.Collapsed : Visibility.Visible;

        Paint();
        ShowDetail();

        void Pill(string label, long id)
        {
            // IsChecked is set before the Checked handler is attached, so building the pills does
            // not call Refresh again.
            var r = new RadioButton { Content = label, Style = (Style)Application.Current.FindResource("Pill"), GroupName = group,
                IsChecked = id == _layer };
            // Picking a view rebuilds everything, the pills included, for the new layer.
            r.Checked += delegate { _layer = id; Refresh(); };
            _views.Children.Add(r);
        }
    }

    /// <summary>
    /// A rule belongs to exactly one view: base rules never show in a layer view, and layer rules
    /// never show on the base keyboard.
    /// </summary>
    private IEnumerable<Rule> RulesFor(int code) => _rules.Where(r => r.Trigger.Code == code && r.LayerId == _layer);

    /// <summary>Paint every key with what this view sets it to.</summary>
    private void Paint()
    {
        var hkl = Keys.CurrentLayout();
        // Called by the board for each key code; the returned look carries the label, the kind of
        // highlight and the titles of every rule on the key.
        _board.Paint(code =>
        {
            var rules = RulesFor(code).ToList();

            // The key that holds this layer open reads as the layer, not as nothing.
            if (_layer != 0)
            {
                var l = _rules.FirstOrDefault(x => x.Id == _layer);
                if (l != null && l.Trigger.Code == code)
                    return new KeyLook("held", KeyLook.LayerKey, "The key that switches this layer on while it is held.");
            }
            if (rules.Count == 0) return new KeyLook(null, KeyLook.Plain, null);

            var live = rules.Where(r => r.Enabled).ToList();
            // One line per rule, prefixed "(off) " when switched off, with the scope in brackets
            // unless it applies everywhere and not just in full screen.
            string all = string.Join("\n",
                rules.Select(r => (r.Enabled ? "" : "(off) ") + r.Title(hkl) + (r.Scope != ScopeMode.Everywhere || r.FullScreenOnly ? "  [" + r.ScopeText() + "]" : "")));
            // The first rule's action is still shown, dimmed, so an all-off key remains
            // recognisable.
            if (live.Count == 0)                                            // every rule on this key is switched off
                return new KeyLook(rules[0].Action.Short(hkl), KeyLook.Dimmed, all);

            // The rule that fires when the key is pressed on its own, so a combination does not hide it.
            var main = live.FirstOrDefault(r => r.Trigger.Mods == 0 && r.TriggerKind == TriggerKind.Press) ?? live[0];
            string label = main.Action.Short(hkl);
            if (main.Trigger.Mods != 0) label = Keys.ModsText(main.Trigger.Mods) + "+… " + label;
            else if (main.TriggerKind == TriggerKind.DoubleTap) label = "2× " + label;
            else if (main.TriggerKind == TriggerKind.Hold) label = "hold " + label;
            // Three enabled rules on a key add " +2" to the label.
            if (live.Count > 1) label += $" +{live.Count - 1}";

            // Only a plain press that disables the key shows as switched off; a disabled
            // combination shows as remapped, because the key still works alone.
            int kind = main.Action.Kind == ActKind.Layer ? KeyLook.LayerKey
                     : (main.Action.Kind == ActKind.Disable && main.Trigger.Mods == 0 && main.TriggerKind == TriggerKind.Press) ? KeyLook.Off
                     : KeyLook.Remapped;
            return new KeyLook(label, kind, all);
        });
    }

    private void ShowDetail()
    {
        // The card is rebuilt from scratch on every call.
        _detail.Children.Clear();
        var owner = Window.GetWindow(this);
        var hkl = Keys.CurrentLayout();
        int code = _board.Selected;

        if (code == 0)
        {
            var on = _rules.Count(r => r.Enabled);
            // The count covers the enabled rules of the whole profile, not just the current view.
            _detail.Children.Add(Kit.T(_rules.Count == 0 ? "Nothing is remapped yet" : Fmt.Count(on, "rule") + " switched on in this profile",
                15, null, true));
            var hint = Kit.T(_rules.Count == 0
                ? "Click a key in the picture to change what it does, or start from a ready-made recipe."
                : "Click a highlighted key to see its rule, or any other key to give it one.", 13, Kit.Dim, italic: true);
            hint.Margin = new Thickness(0, 6, 0, 12);
            _detail.Children.Add(hint);
            _detail.Children.Add(Kit.Wrap(8,
                Kit.Primary("New rule…", () => Edits.New(owner, 0, _layer, null)),
                Kit.Ghost("Browse recipes", () => Kit.Navigate?.Invoke("Recipes")),
                Kit.Ghost("See all rules", () => Kit.Navigate?.Invoke("Rules"))));
            return;
        }

        string name = Keys.Name(code, hkl);
        var header = new DockPanel();
        var keyName = Kit.T(name, 17, null, true);
        DockPanel.SetDock(keyName, Dock.Left);
        // The low byte is the scan code and bit 0x100 flags an extended key, so code 0x11C reads
        // "scan code 1C extended".
        var scanText = Keys.IsMouse(code) ? "mouse"
            : $"physical key, scan code {code & 0xFF:X2}" + ((code & 0x100) != 0 ? " extended" : "");
        var scan = Kit.T(scanText, 12, Kit.Faint);
        scan.VerticalAlignment = VerticalAlignment.Bottom;
        scan.Margin = new Thickness(10, 0, 0, 3);
        header.Children.Add(keyName);
        header.Children.Add(scan);
        _detail.Children.Add(header);

        var rules = RulesFor(code).ToList();
        if (rules.Count == 0)
        {
            var none = Kit.T(_layer == 0 ? "This key does what Windows intends." : "In this layer the key keeps its usual meaning.",
                13, Kit.Dim, italic: true);
            none.Margin = new Thickness(0, 6, 0, 0);
            _detail.Children.Add(none);
        }

        // Rules with no usage entry get null, and the row then leaves out the firing count.
        var use = App.Data.Usage();
        foreach (var r in rules) _detail.Children.Add(RuleRow.Build(r, owner, hkl, use.GetValueOrDefault(r.Id), compact: true));

        bool wheel = Keys.IsWheel(code), mouseBtn = Keys.IsMouse(code);
        var actions = new List<UIElement> { Kit.Primary(rules.Count == 0 ? "Change what this does…" : "Add another rule for this…", () => Edits.New(owner, code, _layer, null)) };
        // The wheel and the left mouse button get only the main button, not the quick switch-off
        // or layer options.
        if (!wheel && !(mouseBtn && code == Keys.Mouse.Left))
        {
            // The quick options appear only while no plain-press rule exists for this key in this
            // view.
            if (rules.All(r => r.Trigger.Mods != 0 || r.TriggerKind != TriggerKind.Press))   // already changed otherwise
            {
                // Added at once without a dialog: a plain press with no modifiers that does
                // nothing, under a temporary id, in the current view's layer.
                actions.Add(Kit.Ghost("Switch it off", () => Edits.Add(new Rule
                {
                    Id = Recipes.TempId(), LayerId = _layer,
                    Trigger = new Chord(code, 0), Action = Act.Nothing()
                })));
                // Tap-or-hold and layer keys are offered only for keyboard keys on the base view,
                // and their editors always open on layer 0.
                if (!mouseBtn && _layer == 0)
                {
                    actions.Add(Kit.Ghost("Tap-or-hold…", () => Edits.New(owner, code, 0,
                        new Act { Kind = ActKind.TapHold, Tap = Act.ToKey(0, 0), Hold = Act.ToKey(0, 0) })));
                    actions.Add(Kit.Ghost("Make it a layer key…", () => Edits.New(owner, code, 0, new Act { Kind = ActKind.Layer, LayerName = "Layer" })));
                }
            }
        }
        var makeRow = Kit.Wrap(8, actions.ToArray());
        makeRow.Margin = new Thickness(0, 12, -8, -8);   // the button padding would otherwise push the row in
        _detail.Children.Add(makeRow);
    }
}

/// <summary>One rule as a compact row: switch, "trigger → action", scope, and Edit/•••.</summary>
public static class RuleRow
{
    /// <summary>
    /// Indent moves the row 26 right; compact adds 8 above it.
    /// </summary>
    public static FrameworkElement Build(Rule r, Window owner, nint hkl, UsageRow? use, bool compact = false, bool indent = false)
    {
        var row = new DockPanel { Margin = new Thickness(indent ? 26 : 0, compact ? 8 : 0, 0, 0), Background = Brushes.Transparent };

        var sw = new Switch(r.Enabled) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        // Flipping the switch goes straight to Edits.Toggle with no confirmation.
        sw.Toggled += on => Edits.Toggle(r, on);

        var more = Kit.Ghost("•••", null);
        more.Padding = new Thickness(0);
        more.Margin = new Thickness(8, 0, 0, 0);
        more.VerticalAlignment = VerticalAlignment.Center;
        more.Click += delegate
        {
            // The "-" item carries an action that does nothing; the others open the editor, copy
            // the rule or ask before deleting.
            Kit.Menu(more, new[]
            {
                ("Edit…", new Action(() => Edits.Edit(owner, r))),
                ("Duplicate", new Action(() => Edits.Duplicate(r))),
                ("-", new Action(() => { })),
                ("Delete…", new Action(() => Edits.Delete(owner, r)))
            }, 150);
        };
        var edit = Kit.Ghost("Edit", () => Edits.Edit(owner, r));
        edit.Padding = new Thickness(0);
        edit.Margin = new Thickness(12, 0, 0, 0);
        edit.VerticalAlignment = VerticalAlignment.Center;
        // Docking right in this order puts ••• at the far edge, then Edit, then the switch; the
        // text stack added last fills what is left.
        foreach (FrameworkElement e in new FrameworkElement[] { more, edit, sw })
        {
            DockPanel.SetDock(e, Dock.Right);
            row.Children.Add(e);
        }

        var head = Kit.T(r.TriggerText(hkl), 13.5, null, true);
        var arrow = Kit.T("  →  ", 13.5, Kit.Faint);
        var act = Kit.T(r.Action.Describe(hkl), 13.5, Kit.Accent);
        var inline = new DockPanel();
        DockPanel.SetDock(head, Dock.Left);
        DockPanel.SetDock(arrow, Dock.Left);
        inline.Children.Add(head);
        inline.Children.Add(arrow);
        inline.Children.Add(act);

        // Meta line: the rule's name when it has one, its scope, and its firing count when it has
        // fired at all.
        var meta = new List<string>();
        if (r.Name.Length > 0) meta.Add(r.Name);
        meta.Add(r.ScopeText());
        if (use is { Total: > 0 })
            meta.Add(use.Week == use.Total ? "fired " + Fmt.Count(use.Week, "time") + " this week"
                : $"fired {Fmt.Count(use.Week, "time")} this week, {use.Total:N0} in all");
        // Checked against every rule in the rule's own profile; only serious warnings count, and
        // only the first is shown, and only while the rule is on.
        var warnings = Analysis.ForRule(r, App.Data.Rules(r.ProfileId), hkl).Where(w => w.Serious).ToList();

        var stack = Kit.Stack(2, inline, Kit.T(string.Join("   ·   ", meta), 12, Kit.Dim));
        if (warnings.Count > 0 && r.Enabled) stack.Children.Add(Kit.T("!  " + warnings[0].Text, 12, Kit.Bad, italic: true));
        stack.VerticalAlignment = VerticalAlignment.Center;
        // Switched-off rules are faded so they read as inactive.
        if (!r.Enabled) stack.Opacity = 0.5;
        row.Children.Add(stack);
        return row;
    }
}
