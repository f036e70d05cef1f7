using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Windows.Media;

namespace Keystone.Ui;

/// <summary>The colours of both themes, and the small builders every page is made of.</summary>
public static partial class Kit
{
    // One brush per role, recoloured in place by ApplyTheme, so whatever uses one follows the theme.
    public static readonly SolidColorBrush Bg = new(), Fg = new(), Dim = new(), Faint = new(), Accent = new(),
        Good = new(), Bad = new(), Watch = new(), Line = new(), Panel = new(), Panel2 = new(), Side = new(), Selected = new();

    static readonly (SolidColorBrush Brush, uint Light, uint Dark)[] Palette =
    [
        (Bg, 0xF5F6F8, 0x1B1D22), (Fg, 0x1D2026, 0xE8EAEE), (Dim, 0x5A606B, 0xA9AFB9), (Faint, 0x8A909A, 0x767C87),
        (Accent, 0x2F6FDB, 0x6FA0F5), (Good, 0x1E8A4C, 0x5CC98A), (Bad, 0xC53030, 0xF07272), (Watch, 0xB7700C, 0xE8A94A),
        (Line, 0xDDE0E6, 0x34373F), (Panel, 0xFFFFFF, 0x24272E), (Panel2, 0xE8EBF0, 0x30343C), (Side, 0xECEEF2, 0x202328),
        (Selected, 0xDCE7FB, 0x2B3A55),
    ];

    /// <summary>Raised after the colours change.</summary>
    public static event Action? ThemeChanged;

    /// <summary>Opens a page by its title; the main window sets it.</summary>
    public static Action<string>? Navigate;

    public static bool Dark { get; private set; }

    static Kit() => ApplyTheme("light");

    /// <summary>"light", "dark", or "system" for what Windows' apps use.</summary>
    public static void ApplyTheme(string theme)
    {
        Dark = theme == "dark" || theme != "light" && SystemDark();
        foreach (var (brush, light, dark) in Palette)
        {
            var c = Dark ? dark : light;
            brush.Color = Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c);
        }
        ThemeChanged?.Invoke();
    }

    static bool SystemDark()
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        return k?.GetValue("AppsUseLightTheme") is 0;
    }

    public static T Also<T>(this T item, Action<T> change)
    {
        change(item);
        return item;
    }

    /// <summary>A text; with <paramref name="href"/>, web addresses in it can be clicked.</summary>
    public static TextBlock T(string text, double size = 13, Brush? colour = null, bool bold = false, bool wrap = false,
        bool italic = false, bool href = false)
    {
        var t = new TextBlock
        {
            FontSize = size, Foreground = colour ?? Fg, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = wrap || href ? TextWrapping.Wrap : TextWrapping.NoWrap, FontStyle = italic ? FontStyles.Italic : FontStyles.Normal
        };
        if (!href) { t.Text = text; return t; }
        int at = 0;
        foreach (Match m in Url().Matches(text))
        {
            t.Inlines.Add(new Run(text[at..m.Index]));
            var link = new Hyperlink(new Run(m.Value)) { Foreground = Accent };
            link.Click += (_, _) => Open(m.Value);
            t.Inlines.Add(link);
            at = m.Index + m.Length;
        }
        t.Inlines.Add(new Run(text[at..]));
        return t;
    }

    [GeneratedRegex(@"https?://[^\s)]+")]
    private static partial Regex Url();

    /// <summary>The small caption above a field.</summary>
    public static TextBlock Label(string text) => T(text, 12.5, Dim, bold: true).Also(t => t.Margin = new Thickness(0, 0, 0, 5));

    public static Button Primary(string text, Action? click = null) => Clicks(new Button { Content = text }, click);

    public static Button Ghost(string text, Action? click = null) =>
        Clicks(new Button { Content = text, Style = (Style)Application.Current.FindResource("Ghost") }, click);

    static Button Clicks(Button b, Action? click)
    {
        if (click is not null) b.Click += (_, _) => click();
        return b;
    }

    public static TextBox Input(double width, bool wide = false) => new()
    {
        Width = width, Padding = new Thickness(6, 4, 6, 4), Background = Panel, Foreground = Fg, BorderBrush = Line,
        CaretBrush = Fg, AcceptsReturn = wide, TextWrapping = wide ? TextWrapping.Wrap : TextWrapping.NoWrap,
        VerticalContentAlignment = VerticalAlignment.Center
    };

    public static CheckBox Check(string text, bool on = false) => new() { Content = text, IsChecked = on, Foreground = Fg };

    public static StackPanel Stack(double gap, params UIElement[] items) => Spaced(new StackPanel(), gap, 0, items);

    public static StackPanel Inline(double gap, params UIElement[] items) =>
        Spaced(new StackPanel { Orientation = Orientation.Horizontal }, 0, gap, items);

    /// <summary>Items that wrap onto further lines, each with a gap right and below.</summary>
    public static WrapPanel Wrap(double gap, params UIElement[] items)
    {
        var w = new WrapPanel();
        foreach (var item in items)
        {
            if (item is FrameworkElement f) f.Margin = new Thickness(0, 0, gap, gap);
            w.Children.Add(item);
        }
        return w;
    }

    static T Spaced<T>(T panel, double below, double right, UIElement[] items) where T : Panel
    {
        for (int i = 0; i < items.Length; i++)
        {
            if (i < items.Length - 1 && items[i] is FrameworkElement f)
                f.Margin = new Thickness(f.Margin.Left, f.Margin.Top, Math.Max(f.Margin.Right, right), Math.Max(f.Margin.Bottom, below));
            if (items[i] is FrameworkElement { VerticalAlignment: VerticalAlignment.Stretch } v && right > 0)
                v.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(items[i]);
        }
        return panel;
    }

    public static Border Card(UIElement child, double padding = 16) => new()
    {
        Child = child, Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(padding)
    };

    /// <summary>A card under a heading.</summary>
    public static StackPanel Titled(string title, UIElement body) =>
        Stack(8, T(title, 15, bold: true), Card(body));

    /// <summary>A row of choices of which one is on.</summary>
    public static StackPanel Pills((string Text, int Value)[] items, int selected, Action<int> changed)
    {
        var group = Guid.NewGuid().ToString();
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (text, value) in items)
        {
            var pill = new RadioButton { Content = text, GroupName = group, IsChecked = value == selected,
                Style = (Style)Application.Current.FindResource("Pill") };
            pill.Checked += (_, _) => changed(value);
            row.Children.Add(pill);
        }
        return row;
    }

    /// <summary>A menu under a control; "-" makes a separator.</summary>
    public static void Menu(FrameworkElement under, IEnumerable<(string Text, Action Do)> items, double width)
    {
        var menu = new ContextMenu { PlacementTarget = under, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, MinWidth = width };
        foreach (var (text, act) in items)
        {
            if (text == "-") { menu.Items.Add(new Separator()); continue; }
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "(none)", IsEnabled = false });
        menu.IsOpen = true;
    }

    public static string? AskOpenFile(string filter)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = filter };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public static string? AskSaveFile(string name, string filter, string extension)
    {
        var d = new Microsoft.Win32.SaveFileDialog { FileName = name, Filter = filter, DefaultExt = extension };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    /// <summary>Opens a folder, file or web address the way Windows would.</summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { Log.Error("Open", e); }
    }
}
