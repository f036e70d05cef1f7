using Keystone.Ui;

namespace Keystone;

/// <summary>The program: the database, the engine, the main window, and what joins them.</summary>
public partial class App : Application
{
    public static Db Data { get; private set; } = null!;
    public static Engine Engine { get; private set; } = null!;

    /// <summary>The profile the user chose, which the pages edit.</summary>
    public static long ProfileId { get; private set; }

    /// <summary>Started with --shots, for pictures of the program: the key tester shows examples.</summary>
    public static bool Shots { get; private set; }

    /// <summary>Pictures keep the theme they were started with.</summary>
    public static bool ThemeForced => Shots;

    static MainWindow? _window;
    static Engine? _tester;
    static bool _off;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Shots = e.Args.Contains("--shots");
        _off = e.Args.Contains("--off");
        Data = new Db();
        var settings = Data.LoadSettings();
        Kit.ApplyTheme(settings.Theme);
        var profiles = Data.Profiles();
        ProfileId = profiles.Any(p => p.Id == settings.ProfileId) ? settings.ProfileId : profiles[0].Id;

        Engine = new Engine(Data);
        Engine.ProfileSwitched += (name, auto) => Dispatcher.BeginInvoke(() => Switched(name, auto));
        Engine.ManualPicked += id => Dispatcher.BeginInvoke(() => SelectProfile(id));
        Engine.StateChanged += () => Dispatcher.BeginInvoke(() => _window?.ShowState());
        Engine.Emergency += () => Dispatcher.BeginInvoke(() =>
        {
            Toast.Show("Remapping is off", "The emergency combination switched Keystone off: every key does what Windows " +
                "intends. Turn it on again from the icon near the clock.", alert: true, seconds: 8);
            _window?.ShowState();
        });
        Licensing.Changed += () => Dispatcher.BeginInvoke(Licence);
        Log.Write("Started, version " + Licensing.Version + (_off ? ", with remapping off" : ""));

        _window = new MainWindow();
        bool first = Data.GetState<SettingsPage.Flag>("first_run") is null;
        if (first || !e.Args.Contains("--tray")) _window.Show();
        if (first)
        {
            Data.SetState("first_run", new SettingsPage.Flag { On = true });
            Privacy.ShowFirstRun(_window);
            SettingsPage.AutostartFirstRun();
        }
        Licence();
    }

    /// <summary>Remapping runs only while the trial or a licence allows it; otherwise the window says why.</summary>
    static void Licence()
    {
        bool run = Licensing.Status.CanRun;
        if (!run) { EndTester(); Engine.Stop(); }
        else if (!_off) Engine.Start();
        _window?.ShowLicence(run);
    }

    static void Switched(string name, bool auto)
    {
        if (Data.LoadSettings().ToastOnProfileSwitch)
            Toast.Show("Profile: " + name, auto ? "For the program in front." : "");
        _window?.ShowState();
    }

    /// <summary>Rules, profiles or settings were saved: the engine and the pages catch up.</summary>
    public static void Changed()
    {
        Engine.Reload();
        _tester?.Reload();
        _window?.DataChanged();
    }

    /// <summary>Makes a profile the chosen one, kept in the settings.</summary>
    public static void SelectProfile(long id)
    {
        var s = Data.LoadSettings();
        s.ProfileId = ProfileId = id;
        Data.SaveSettings(s);
        Changed();
    }

    /// <summary>
    /// Saves a profile's rules; a change that could lock the keyboard, or one the editor asked to
    /// try, is put in force unsaved first and kept only if the user clicks to keep it.
    /// </summary>
    public static void Commit(long profileId, List<Rule> rules, bool tryFirst)
    {
        if (!Engine.HookInstalled || !tryFirst && !Analysis.Risky(Data.Rules(profileId), rules))
        {
            Data.SaveRules(profileId, rules);
            Changed();
            return;
        }
        Engine.SetTrial(profileId, rules);
        new KeepDialog("The change touches keys you may need to type or click with, so it is on trial.", keep =>
        {
            if (keep) Data.SaveRules(profileId, rules);
            Engine.SetTrial(0, null);
            Changed();
        }).Show();
    }

    /// <summary>A dry engine for the key tester, which reports and sends nothing.</summary>
    public static Engine? StartTester()
    {
        if (!Licensing.Status.CanRun) return null;
        _tester = new Engine(Data, dry: true);
        _tester.Start();
        return _tester;
    }

    public static void EndTester()
    {
        _tester?.Stop();
        _tester = null;
    }

    /// <summary>Leaves, so the installer can replace the program.</summary>
    public static void QuitForUpdate() => Current.Shutdown();

    protected override void OnExit(ExitEventArgs e)
    {
        EndTester();
        Engine?.Stop();
        _window?.Tray.Dispose();
        base.OnExit(e);
    }
}
