/*
 * Shows each recipe from Recipes.All as a card with its name, its description, a summary of its
 * top-level triggers and actions, and a button that adds it through Edits.AddMany. Shown rebuilds
 * every card. It reads the current keyboard layout to name keys and the in-use profile's rules to
 * warn about clashing triggers.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Keystone.Core;

namespace Keystone.Ui;

/// <summary>One-click starter rules, added to the profile being edited.</summary>
public sealed class RecipesPage : PageBase
{
    public override string Title { get { return "Recipes"; } }

    private readonly StackPanel _list = new StackPanel();

    public RecipesPage()
    {
        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(6,
                Kit.T("Ready-made rules", 15),
                Kit.T("One click adds a recipe to the profile you are editing. It is an ordinary rule afterwards: change it, switch it off or delete it like any other. A recipe that touches keys typing depends on is tried for 15 seconds first.", 13, Kit.Dim, false, true)), 16),
            _list);
    }

    public override void Shown()
    {
        _list.Children.Clear();
        var hkl = Keys.CurrentLayout();
        var existing = App.Data.Rules(App.ProfileId);

        foreach (var recipe in Recipes.All)
        {
            // This list is only for the summary and the clash check; the button calls Build again
            // on each click instead of reusing it.
            var rules = recipe.Build();

            var add = Kit.Primary("Add to this profile", delegate { Edits.AddMany(recipe.Build()); });
            add.VerticalAlignment = VerticalAlignment.Top;

            var head = new DockPanel();
            DockPanel.SetDock(add, Dock.Right);
            head.Children.Add(add);

            var text = Kit.Stack(4,
                Kit.T(recipe.Name, 14.5),
                Kit.T(recipe.Description, 13, Kit.Dim, false, true),
                Kit.T(string.Join("     ", rules.Where(x => x.LayerId == 0).Select(x => x.TriggerText(hkl) + " → " + x.Action.Short(hkl))), 12, Kit.Accent, false, true));

            // Warn when the profile already has a switched-on rule for the same trigger.
            var clash = rules.Where(x => x.LayerId == 0).Select(x => existing.FirstOrDefault(o => o.Enabled && o.LayerId == 0 && o.Trigger.Code == x.Trigger.Code && o.Trigger.Mods == x.Trigger.Mods && o.TriggerKind == x.TriggerKind)).FirstOrDefault(o => o != null);
            // Only rules with LayerId 0 are checked, against switched-on LayerId 0 rules with the
            // same code, modifiers and trigger kind. Only the first clash found is shown.
            if (clash != null)
                text.Children.Add(Kit.T("This profile already has a rule for " + clash.TriggerText(hkl) + "; the one higher in the list would win.", 12, Kit.Watch, false, true));

            text.Margin = new Thickness(0, 0, 16, 0);
            head.Children.Add(text);

            _list.Children.Add(new Border { Margin = new Thickness(0, 0, 0, 12), Child = Kit.Card(head, 16) });
        }
    }
}
