using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Keystone.Core;

namespace Keystone.Ui;

/// <summary>
/// Every rule of a profile: searchable, toggled inline, edited in a window.
///
/// The rules of a layer are nested under the rule that opens it. Dragging only
/// reorders top-level rules, and only while the search box is empty.
/// </summary>
public sealed class RulesPage : PageBase
{
    public override string Title { get; } = "Rules";

    private readonly TextBox _search = Kit.Input(280, false);
    private readonly StackPanel _list = new();
    private readonly TextBlock _summary = Kit.T("", 12.5, Kit.Dim, italic: true);

    public RulesPage()
    {
        _search.TextChanged += (_, _) => Refresh();
        _search.ToolTip = "Search by key, result, program or name";

        Button add = Kit.Primary("New rule…", () => Edits.New(Window.GetWindow(this)));
        DockPanel header = new();
        DockPanel.SetDock(add, Dock.Right);
        header.Children.Add(add);
        header.Children.Add(Kit.Inline(10, Kit.T("Search", 13, Kit.Dim), _search));

        Content = Kit.Stack(14,
            header,
            Kit.Card(Kit.Stack(10, _summary, _list), 16),
            Kit.T(
                "Order matters only when two rules could both apply: the one higher in the list "
                + "wins. A shortcut such as Ctrl+H always comes before a rule for the plain H key. "
                + "Drag a rule by its handle to move it.",
                12, Kit.Faint, italic: true));
    }

    public override void Shown() => Refresh();

    private void Refresh()
    {
        _list.Children.Clear();
        Window? owner = Window.GetWindow(this);
        nint hkl = Keys.CurrentLayout();

        List<Rule> rules = App.Data.Rules(App.ProfileId);
        Dictionary<long, UsageRow> usage = App.Data.Usage();
        string q = _search.Text.Trim();

        bool Visible(Rule r) => q.Length == 0 || $"{r.Name} {r.TriggerText(hkl)} {r.Action.Describe(hkl)} {r.ScopeText()}"
            .Contains(q, System.StringComparison.CurrentCultureIgnoreCase);

        int shown = 0;
        foreach (Rule r in rules.Where(r => r.LayerId == 0))
        {
            List<Rule> layer = rules.Where(c => c.LayerId == r.Id).ToList();
            bool self = Visible(r);
            List<Rule> inLayer = layer.Where(c => self || Visible(c)).ToList();
            if (!self && inLayer.Count == 0)
            {
                continue;
            }

            _list.Children.Add(Item(r, owner, hkl, usage, indent: false, draggable: q.Length == 0));
            foreach (Rule c in inLayer)
            {
                _list.Children.Add(Item(c, owner, hkl, usage, indent: true, draggable: false));
            }

            shown += 1 + inLayer.Count;
        }

        string profile = App.Data.Profiles().FirstOrDefault(p => p.Id == App.ProfileId)?.Name ?? "";
        _summary.Text = rules.Count == 0
            ? $"The profile “{profile}” has no rules yet. Add one here, click a key on the Keyboard page, or pick a recipe."
            : q.Length == 0
                ? $"{Fmt.Count(rules.Count, "rule", "rules")} in the profile “{profile}”, {rules.Count(r => r.Enabled)} switched on."
                : $"{shown} of {Fmt.Count(rules.Count, "rule", "rules")} in “{profile}” match.";
    }

    private FrameworkElement Item(Rule r, Window? owner, nint hkl, Dictionary<long, UsageRow> usage, bool indent, bool draggable)
    {
        FrameworkElement row = RuleRow.Build(r, owner, hkl, usage.GetValueOrDefault(r.Id), indent: indent);

        TextBlock grip = Kit.T("⠿", 16, Kit.Faint);
        grip.Width = 24;
        grip.VerticalAlignment = VerticalAlignment.Center;
        grip.Cursor = draggable ? Cursors.SizeNS : Cursors.Arrow;
        grip.Opacity = draggable ? 1 : 0;
        grip.ToolTip = "Drag to move this rule up or down";

        Border item = new()
        {
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 9, 0, 9),
            Background = Brushes.Transparent,
            AllowDrop = draggable,
            Tag = r.Id
        };
        DockPanel inner = new();
        DockPanel.SetDock(grip, Dock.Left);
        inner.Children.Add(grip);
        inner.Children.Add(row);
        item.Child = inner;
        if (!draggable)
        {
            return item;
        }

        grip.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            DataObject data = new("keystone-rule", r.Id);
            DragDrop.DoDragDrop(item, data, DragDropEffects.Move);
        };
        item.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent("keystone-rule") ? DragDropEffects.Move : DragDropEffects.None;
            item.BorderBrush = Kit.Accent;
            e.Handled = true;
        };
        item.DragLeave += (_, _) => item.BorderBrush = Kit.Line;
        item.Drop += (_, e) =>
        {
            item.BorderBrush = Kit.Line;
            if (e.Data.GetData("keystone-rule") is not long id)
            {
                return;
            }

            Edits.Move(id, r.Id);
        };
        return item;
    }
}
