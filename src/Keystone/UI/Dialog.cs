using System.Windows.Input;

namespace Keystone.Ui;

/// <summary>A small modal window: a title, a body, and a row of buttons (Cancel, then OK).</summary>
public class Dialog : Window
{
    readonly ContentControl _body = new();

    /// <summary>The buttons at the bottom; the first is Cancel.</summary>
    public readonly StackPanel Buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

    public Dialog(Window? owner, string title, UIElement? body = null, string ok = "OK", double width = 520)
    {
        Title = title;
        Width = width;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Kit.Bg;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        UseLayoutRounding = true;
        if (owner is { IsLoaded: true }) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var cancel = Kit.Ghost("Cancel", () => DialogResult = false);
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 0, 10, 0);
        var accept = new Button { Content = ok, IsDefault = true };
        accept.Click += (_, _) => { if (Accept()) DialogResult = true; };
        Buttons.Children.Add(cancel);
        Buttons.Children.Add(accept);
        Buttons.Margin = new Thickness(0, 18, 0, 0);

        _body.Content = body;
        var all = new DockPanel { Margin = new Thickness(22) };
        DockPanel.SetDock(Buttons, Dock.Bottom);
        all.Children.Add(Buttons);
        all.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = SystemParameters.WorkArea.Height * 0.75 });
        Content = all;
        SourceInitialized += (_, _) => MainWindow.TitleBar(this);
    }

    /// <summary>What the dialog shows above its buttons.</summary>
    protected UIElement? Body { get => _body.Content as UIElement; set => _body.Content = value; }

    /// <summary>Whether OK may close the dialog.</summary>
    protected virtual bool Accept() => true;

    public static void Inform(Window? owner, string title, string text)
    {
        var d = new Dialog(owner, title, Kit.T(text, 13, Kit.Fg, wrap: true));
        d.Buttons.Children.RemoveAt(0);
        d.ShowDialog();
    }

    public static bool Confirm(Window? owner, string title, string text, string ok) =>
        new Dialog(owner, title, Kit.T(text, 13, Kit.Fg, wrap: true), ok).ShowDialog() == true;

    /// <summary>Asks for one line of text; null when cancelled.</summary>
    public static string? Ask(Window? owner, string title, string prompt, string initial, string ok)
    {
        var box = Kit.Input(double.NaN);
        box.Text = initial;
        var d = new Dialog(owner, title, Kit.Stack(8, Kit.T(prompt, 13, Kit.Dim, wrap: true), box), ok);
        d.Loaded += (_, _) => { box.Focus(); box.SelectAll(); Keyboard.Focus(box); };
        return d.ShowDialog() == true ? box.Text.Trim() : null;
    }
}
