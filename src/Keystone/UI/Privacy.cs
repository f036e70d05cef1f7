/*
 * Builds the privacy explanation as WPF elements. Body stacks the Promise sentence and one bullet
 * row per entry of Points, and when asked appends two headed sections built from Safety and
 * Limits. Bullet turns each string into a row with an accent dot beside the text. ShowFirstRun
 * shows the full body, with both sections, in a modal dialog after removing the first child of its
 * button row.
 */
using System.Windows;
using System.Windows.Controls;

namespace Keystone.Ui;

/// <summary>
/// What Keystone actually does with the keys it sees, and what Windows keeps to itself, in plain
/// words. Shown on first run.
/// </summary>
public static class Privacy
{
    public const string Promise = "To change what a key does, Keystone has to see every key you press. It is not a keylogger and never behaves like one.";

    /// <summary>
    /// Without limits the stack holds 1 + 5 = 6 elements. With them it holds 6 + 1 + 3 + 1 + 5 =
    /// 16: the two headings plus the Safety and Limits bullets.
    /// </summary>
    public static UIElement Body(bool withLimits = false)
    {
        var lead = Kit.T(Promise, 13.5, null, true, true);
        var list = new List<UIElement> { lead };
        foreach (var p in Points) list.Add(Bullet(p));
        if (withLimits)
        {
            var heading = Kit.T("If a remap ever goes wrong", 13.5, null, true, true);
            // The top margin sets each heading apart from the bullets above it. The second heading
            // is a new element, so its margin is set again below.
            heading.Margin = new Thickness(0, 8, 0, 0);
            list.Add(heading);
            foreach (var p in Safety) list.Add(Bullet(p));
            heading = Kit.T("What Windows does not allow", 13.5, null, true, true);
            heading.Margin = new Thickness(0, 8, 0, 0);
            list.Add(heading);
            foreach (var p in Limits) list.Add(Bullet(p));
        }
        // The spread copies the list into the array that Kit.Stack takes.
        return Kit.Stack(8, [.. list]);
    }

    public static UIElement Bullet(string text)
    {
        var row = new DockPanel();
        var dot = Kit.T("•", 13, Kit.Accent, true, false);
        dot.Margin = new Thickness(2, 0, 9, 0);
        // The dot is docked left and added first, so the text, as the DockPanel's last child,
        // fills the remaining width by default.
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        row.Children.Add(Kit.T(text, 13, Kit.Dim, false, true));
        return row;
    }

    public static void ShowFirstRun(Window owner)
    {
        var dlg = new Dialog(owner, "Before you start: what Keystone does with your keyboard", Body(true),
            ok: "Start using Keystone", width: 720);
        // RemoveAt(0) throws if the button row is empty, so this relies on the Dialog constructor
        // having added at least one button.
        dlg.Buttons.Children.RemoveAt(0);
        // ShowDialog blocks until the dialog closes, so the caller's first-run flow continues only
        // afterwards.
        dlg.ShowDialog();
    }

    public static readonly string[] Points =
    [
        "Each key press is looked at in memory for one purpose: to decide whether one of your rules applies to it. Then it is forgotten.",
        "Key presses are never written to disk, never logged, never sent anywhere, and never included in crash reports or debug output.",
        "The only thing Keystone records is a number: how many times each rule fired per day (\u201cthis remap fired 312 times this week\u201d). You can switch even that off in Settings.",
        "Your profiles and rules are stored on this PC only. There is no cloud, no sync and no telemetry. The only times Keystone uses the internet are to check its licence and to look for updates.",
        "You can pause Keystone at any time from its icon near the clock or with the pause shortcut. The icon shows when it is paused or off.",
    ];

    public static readonly string[] Limits =
    [
        "Ctrl+Alt+Del and Win+L cannot be changed. Windows handles them itself and does not let any program see them.",
        "The Fn key on most laptops is invisible to software: it is handled inside the keyboard. Keystone cannot see it or remap it (the keys it produces, such as the volume keys, can be remapped).",
        "Programs running as administrator: Windows does not let a normal program see or send keys there, so remaps do not apply inside them unless Keystone itself is run as administrator.",
        "Some games with anti-cheat protection block remappers or object to them. Pause Keystone before playing those; a permanent remap (below) is the alternative for a simple key swap.",
        "The sign-in screen and the lock screen: Keystone is not running there. Only a permanent remap works that early.",
    ];

    public static readonly string[] Safety =
    [
        "Emergency combination: hold both Shift keys and press Esc three times. All remapping switches off at once. Keystone can never remap this combination.",
        "A risky change is tried for 15 seconds and undone by itself unless you click \u201cKeep changes\u201d with the mouse.",
        "\u201cKeystone (start with remapping off)\u201d in the Start menu opens Keystone with nothing remapped, to repair a bad profile.",
    ];
}
