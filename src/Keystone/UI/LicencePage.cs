using System.Diagnostics;

namespace Keystone.Ui;

/// <summary>
/// Licence state: what the paid build is allowed to do right now, a key box for activation,
/// and update checks. The trial, licensing and update mechanics are Mint.Client.
/// </summary>
public sealed class LicencePage : PageBase {
    public override string  Title => "Licence";

    private readonly TextBlock _state;
    private readonly TextBlock _message;
    private readonly TextBlock _detail;
    private readonly TextBlock _note;
    private readonly TextBox   _key;
    private readonly Button    _activate;
    private readonly Button    _buy;
    private readonly Button    _check;
    private readonly Button    _deactivate;
    private readonly Button    _manage;
    private readonly StackPanel _keyPanel;
    private readonly StackPanel _ownerPanel;
    private readonly TextBlock _updateText;
    private readonly Button    _updateCheck;
    private readonly Button    _install;
    private bool _busy;

    private static Button Btn(string text) => new() { Content = text,
        Margin = new System.Windows.Thickness(0, 0, 10, 0) };

    private static StackPanel Line(params UIElement[] kids) {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids) {
            if (k is FrameworkElement f) { f.VerticalAlignment = VerticalAlignment.Center; }
            s.Children.Add(k);
        }
        return s;
    }

    public LicencePage() {
        _state    = Kit.T("", 24, null, true, false);
        _message  = Kit.T("", 13.5, null, false, true);
        _detail   = Kit.T("", 12.5, Kit.Dim, false, true);
        _note     = Kit.T("", 12.5, Kit.Dim, false, true);
        _key      = new TextBox { Width = 330, TextAlignment = System.Windows.TextAlignment.Left,
                                   CharacterCasing = CharacterCasing.Upper };
        _activate = Btn("Activate");
        _buy      = Btn("Buy a licence");
        _check    = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage   = Btn("Manage licence online");

        _updateText  = Kit.T("", 13, null, false, true);
        _updateCheck = Btn("Check for updates");
        _install     = Btn("Download and install");

        _key.Margin = new System.Windows.Thickness(0, 0, 10, 0);
        _keyPanel = Kit.Stack(12, Kit.T("Enter the licence key from your purchase email to unlock everything " +
                                        "on this PC.", 13, Kit.Dim, false, true),
                              Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        _key.KeyDown    += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { await Activate(); } };
        _buy.Click      += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click   += (_, _) => Open(Licensing.ManageUrl);
        _check.Click      += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click     += async (_, _) => await Install();

        var table = new Table(("", 2.2, false), ("After the trial", 0.8, false), ("Licensed", 0.8, false));
        table.SetRows([
            ["Remapping keys, shortcuts and mouse buttons", "No", "Yes"],
            ["Hotkeys that open things, run commands and type text", "No", "Yes"],
            ["Profiles, automatic switching, the key tester and recipes", "No", "Yes"],
            ["Writing new permanent remaps into Windows", "No", "Yes"],
            ["Removing permanent remaps already written", "Yes", "Yes"],
            ["Exporting your profiles to a file", "Yes", "Yes"],
        ], (r, c) => c switch {
            0 => Kit.Fg,
            2 => Kit.Good,
            _ => r >= 4 ? Kit.Good : Kit.Dim,
        }, "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
            Kit.Titled("What a licence includes", Kit.Stack(12, table, Kit.T(
                "A licence is a one-time purchase for one PC and covers every version released in " +
                "the following 12 months. The version you have keeps working after that. After the " +
                "trial Keystone stops completely - it no longer watches the keyboard or the mouse, and " +
                "every key does what Windows intends - and shows only a screen for entering a key. " +
                "Your profiles are kept, can still be exported, and work again as soon as a key is " +
                "entered. Permanent remaps can always be removed.", 12, Kit.Faint, false, true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        _updateText.Text = $"You have version {Licensing.Version}.";
        _install.Visibility = System.Windows.Visibility.Collapsed;

        Licensing.Changed += Render;
        Render();
    }

    public override void Shown() {
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    private void Render() {
        var s = Licensing.Status;
        _state.Text       = Licensing.ShortLabel(s);
        _state.Foreground = s.State == LicenceState.Licensed ? Kit.Good
                          : s.CanRun                         ? Kit.Accent : Kit.Watch;
        _message.Text = s.State switch {
            LicenceState.Licensed  => s.Message,
            LicenceState.Trial     => "Everything works during the trial. After it ends, Keystone stops " +
                                      "remapping until a licence key is entered. Your profiles are kept and " +
                                      "can still be exported.",
            LicenceState.TrialExpired => "The trial has ended. Enter a licence key to carry on.",
            _                      => s.Message,
        };

        var detail = new List<string>();
        if (s.Licence is { } l) {
            detail.Add($"Covers versions released until {l.UpdatesUntil:d MMM yyyy}.");
            detail.Add(l.OfflineUntil is { } off
                ? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; "
                  + "it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) {
            detail.Add("A licence file on this PC was not genuine and was ignored.");
        }
        _detail.Text = string.Join(" ", detail);
        _detail.Visibility = detail.Count == 0 ? System.Windows.Visibility.Collapsed
                                               : System.Windows.Visibility.Visible;

        var licensed = s.Licence is not null;
        _keyPanel.Visibility   = licensed ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        _ownerPanel.Visibility = licensed ? System.Windows.Visibility.Visible   : System.Windows.Visibility.Collapsed;

        _note.Visibility = _note.Text == "" ? System.Windows.Visibility.Collapsed
                                            : System.Windows.Visibility.Visible;
    }

    private void Say(string text, bool problem = false) {
        _note.Text       = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    private static void Open(string url) {
        try {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        } catch (Exception e) {
            Keystone.Core.Log.Error("Open link", e);
        }
    }

    private async Task Busy(Func<Task> action) {
        if (_busy) { return; }
        _busy = true;
        try {
            await action();
        } catch (Exception e) {
            Keystone.Core.Log.Error("Licence action", e);
            Say("Something went wrong: " + e.Message, problem: true);
        } finally {
            _busy = false;
        }
    }

    private Task Activate() => Busy(async () => {
        var key = _key.Text.Trim();
        if (key == "") { Say("Enter your licence key first.", problem: true); return; }
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        if (result.Success) { _key.Clear(); }
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    private Task Check() => Busy(async () => {
        var r = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(r.Status);
        switch (r.Outcome) {
        case CheckOutcome.Refreshed:   Say("Confirmed with the licence server just now."); break;
        case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.",
                                           problem: true); break;
        case CheckOutcome.NotLicensed: Say(r.Status.Message, problem: true); break;
        }
    });

    private Task Deactivate() => Busy(async () => {
        var confirm = System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
            "Deactivate this PC so the licence can be used on another one?", "Keystone",
            System.Windows.MessageBoxButton.OKCancel);
        if (confirm != System.Windows.MessageBoxResult.OK) { return; }
        var ok = await Licensing.Client.DeactivateAsync();
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(ok ? "This PC is deactivated. The licence can now be used on another PC."
               : "The licence server could not be reached, so this PC is still activated.",
            problem: !ok);
    });

    private void ShowPendingUpdate() {
        if (Licensing.PendingUpdate is not { } u) { return; }
        _updateText.Text = $"Version {u.Version} is available ({u.Size / 1048576.0:0.0} MB). " +
                           $"You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
        _install.Visibility = System.Windows.Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () => {
        _install.Visibility = System.Windows.Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try {
            var info = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = info.Update;
            if (info.Update is not null) {
                ShowPendingUpdate();
                return;
            }
            if (!info.Entitled) {
                _updateText.Text = "Version " + info.LatestVersion + " is out, but your licence's update " +
                    "period has ended. Renew at " + info.RenewUrl + " to get it. Version " +
                    Licensing.Version + " keeps working.";
                return;
            }
            _updateText.Text = "You have the latest version (" + Licensing.Version + ").";
        } catch (UpdateVerificationException e) {
            _updateText.Text = e.Message;
        } catch (MintUnreachableException) {
            _updateText.Text = "The update server could not be reached.";
        }
    });

    private Task Install() => Busy(async () => {
        if (Licensing.PendingUpdate is not { } u) { return; }
        try {
            var progress = new Progress<double>(p =>
                _updateText.Text = $"Downloading version {u.Version}… {p * 100:0}%");
            var path = await Licensing.Client.DownloadUpdateAsync(u, progress);
            _updateText.Text = "Verified. Installing…";
            const string silent = "/SILENT /SUPPRESSMSGBOXES /NORESTART";
            Licensing.Client.LaunchInstaller(path, u, silent, false);
            App.QuitForUpdate();
        } catch (UpdateVerificationException e) {
            _updateText.Text = e.Message;
        } catch (MintUnreachableException) {
            _updateText.Text = "The update could not be downloaded. Nothing was installed.";
        } catch (System.ComponentModel.Win32Exception) {
            _updateText.Text = "The installer could not be started. Nothing was installed.";
        }
    });
}
