using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using Keystone.Ui;
using Forms = System.Windows.Forms;

namespace Keystone;

/// <summary>The pages in a side list, the chosen profile at the top right, and the icon near the clock.</summary>
public sealed class MainWindow : Window
{
    readonly PageBase[] _pages = [new KeyboardPage(), new RulesPage(), new ProfilesPage(), new RecipesPage(), new TesterPage(),
        new PermanentPage(), new SettingsPage(), new LicencePage(), new AboutPage()];
    readonly Dictionary<PageBase, FrameworkElement> _hosts = [];
    readonly ListBox _nav = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    readonly ContentControl _host = new();
    readonly TextBlock _heading = Kit.T("", 22, null, true);
    readonly Dropdown _profiles = new() { MinWidth = 200 };
    readonly Grid _main = new();
    TrialEndedScreen? _ended;
    PageBase? _current;

    /// <summary>The icon near the clock: open, pause, the profiles, quit.</summary>
    public readonly Forms.NotifyIcon Tray = new() { Visible = true };

    static readonly System.Drawing.Icon? OwnIcon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public MainWindow()
    {
        Title = "Keystone";
        Width = 1180;
        Height = 820;
        MinWidth = 900;
        MinHeight = 600;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;

        foreach (var page in _pages)
        {
            _hosts[page] = page.Fills ? page : new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _nav.Items.Add(new ListBoxItem { Content = page.Title, Padding = new Thickness(12, 8, 12, 8), Foreground = Kit.Fg, Tag = page });
        }
        _nav.SelectionChanged += (_, _) => { if (_nav.SelectedItem is ListBoxItem { Tag: PageBase p }) Open(p); };
        _profiles.Changed += () => { if (_profiles.Value is long id && id != App.ProfileId) App.SelectProfile(id); };

        var side = new DockPanel { Background = Kit.Side, Width = 210 };
        var brand = Kit.Inline(10, Logo(30), Kit.T("Keystone", 17, null, true));
        brand.Margin = new Thickness(16, 18, 16, 18);
        DockPanel.SetDock(brand, Dock.Top);
        side.Children.Add(brand);
        side.Children.Add(_nav);

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        var pick = Kit.Inline(8, Kit.T("Profile", 13, Kit.Dim), _profiles);
        DockPanel.SetDock(pick, Dock.Right);
        top.Children.Add(pick);
        top.Children.Add(_heading);
        var content = new DockPanel { Margin = new Thickness(26, 20, 26, 20) };
        DockPanel.SetDock(top, Dock.Top);
        content.Children.Add(top);
        content.Children.Add(_host);

        _main.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _main.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(content, 1);
        _main.Children.Add(side);
        _main.Children.Add(content);
        Content = _main;

        Kit.Navigate = title => _nav.SelectedItem = _nav.Items.Cast<ListBoxItem>().FirstOrDefault(i => (string)i.Content == title) ?? _nav.SelectedItem;
        _nav.SelectedIndex = 0;
        Activated += (_, _) => _current?.Focused(true);
        Deactivated += (_, _) => _current?.Focused(false);
        // Closing the window leaves Keystone running near the clock.
        Closing += (_, e) => { e.Cancel = true; _current?.Focused(false); Hide(); };
        SourceInitialized += (_, _) => TitleBar(this);
        Kit.ThemeChanged += () => TitleBar(this);

        Tray.DoubleClick += (_, _) => Bring();
        Tray.ContextMenuStrip = new Forms.ContextMenuStrip();
        // WinForms opens an empty menu already cancelled; it is filled here, so it may open.
        Tray.ContextMenuStrip.Opening += (_, e) => { TrayMenu(); e.Cancel = false; };
        RefreshProfiles();
        ShowState();
    }

    void Open(PageBase page)
    {
        if (page == _current) return;
        _current?.Focused(false);
        _current?.Hidden();
        _current = page;
        _heading.Text = page.Title;
        _host.Content = _hosts[page];
        page.Shown();
        if (IsActive) page.Focused(true);
    }

    void Bring()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>The pages, or the trial-ended screen in their place while Keystone may not run.</summary>
    public void ShowLicence(bool run)
    {
        // The pages are shown afresh only when the trial-ended screen stood in their place.
        if (run) { if (Content != _main) { Content = _main; _current?.Shown(); } }
        else
        {
            _ended ??= new TrialEndedScreen();
            _ended.Render();
            Content = _ended;
            Bring();
        }
        ShowState();
    }

    public void DataChanged()
    {
        RefreshProfiles();
        _current?.DataChanged();
        ShowState();
    }

    void RefreshProfiles() => _profiles.SetItems(App.Data.Profiles().Select(p => (p.Name, (object)p.Id)), App.ProfileId);

    /// <summary>The icon shows whether remapping is on, paused or off, and which profile is in use.</summary>
    public void ShowState()
    {
        var e = App.Engine;
        bool on = e.HookInstalled && !e.Paused;
        var text = !e.HookInstalled ? "Keystone: remapping is off" : e.Paused ? "Keystone: paused" : "Keystone: " + e.ActiveProfileName;
        Tray.Text = text.Length > 63 ? text[..63] : text;
        Tray.Icon = on ? OwnIcon : System.Drawing.SystemIcons.Warning;
    }

    void TrayMenu()
    {
        var menu = Tray.ContextMenuStrip!;
        menu.Items.Clear();
        var e = App.Engine;
        menu.Items.Add("Open Keystone", null, (_, _) => Bring());
        if (e.HookInstalled)
            menu.Items.Add(e.Paused ? "Resume remapping" : "Pause remapping", null, (_, _) => e.Paused = !e.Paused);
        else if (Licensing.Status.CanRun)
            menu.Items.Add("Turn remapping on", null, (_, _) => { e.Stop(); e.Start(); });
        menu.Items.Add(new Forms.ToolStripSeparator());
        foreach (var p in App.Data.Profiles())
        {
            long id = p.Id;
            var item = new Forms.ToolStripMenuItem(p.Name) { Checked = id == App.ProfileId };
            item.Click += (_, _) => App.SelectProfile(id);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Quit Keystone", null, (_, _) => Application.Current.Shutdown());
    }

    /// <summary>Keystone's mark: a key cap with a K on it.</summary>
    public static UIElement Logo(double size) => new Border
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 4), Background = Kit.Accent,
        Child = new TextBlock
        {
            Text = "K", FontSize = size * 0.58, FontWeight = FontWeights.Bold, Foreground = (Brush)Application.Current.Resources["OnAccent"],
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        }
    };

    /// <summary>Gives a window's title bar the theme's darkness.</summary>
    public static void TitleBar(Window w)
    {
        var h = new WindowInteropHelper(w).Handle;
        int dark = Kit.Dark ? 1 : 0;
        if (h != 0) DwmSetWindowAttribute(h, 20, ref dark, sizeof(int)); // DWMWA_USE_IMMERSIVE_DARK_MODE
    }
}
