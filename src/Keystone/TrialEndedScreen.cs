using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Keystone.Core;
using Mint.Client;

namespace Keystone;

/// <summary>
/// Shown where the main window would be when Keystone will run nothing - a trial that has run
/// its course, or a licence that no longer allows running.
/// </summary>
public sealed class TrialEndedScreen : Grid
{
    private readonly TextBlock _title;
    private readonly TextBlock _message;
    private readonly TextBlock _note;
    private readonly TextBox _key;
    private readonly Button _activate, _buy, _check, _export, _permanent;
    private bool _busy;

    public TrialEndedScreen()
    {
        Background = Ui.Kit.Bg;

        _title = Ui.Kit.T("", 24, null, true);
        _message = Ui.Kit.T("", 14, Ui.Kit.Dim);
        _note = Ui.Kit.T("", 13, Ui.Kit.Bad);
        _message.TextAlignment = _note.TextAlignment = _title.TextAlignment = TextAlignment.Center;

        _key = new TextBox { Width = 340, TextAlignment = TextAlignment.Left,
                             CharacterCasing = CharacterCasing.Upper, FontSize = 14 };
        _note.Visibility = Visibility.Collapsed;
        _activate = new Button { Content = "Enter licence key", Margin = new Thickness(10, 0, 0, 0) };
        _buy = Ui.Kit.Ghost("Buy a licence");
        _buy.Margin = new Thickness(10, 0, 0, 0);
        _buy.FontSize = 13;
        _check = Ui.Kit.Ghost("Check my licence again");
        _export = Ui.Kit.Ghost("Export my profiles…");
        _permanent = Ui.Kit.Ghost("Remove permanent remaps…");

        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box is the same as the button.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(Licensing.StoreUrl) { UseShellExecute = true })?.Dispose(); }
            catch (Exception e) { Log.Error("Open store", e); }
        };
        _check.Click += async (_, _) => await Check();
        _export.Click += (_, _) => Export();
        _permanent.Click += (_, _) =>
        {
            var (status, ok) = Ui.PermanentPage.RemoveInteractive(Window.GetWindow(this));
            if (status.Length > 0) Say(status, ok);
        };

        var logo = MainWindow.Logo(56);
        ((FrameworkElement)logo).HorizontalAlignment = HorizontalAlignment.Center;
        var keyRow = Ui.Kit.Inline(0, _key, _activate, _buy);
        keyRow.HorizontalAlignment = HorizontalAlignment.Center;
        var actionRow = Ui.Kit.Inline(10, _permanent, _export, _check);
        actionRow.HorizontalAlignment = HorizontalAlignment.Center;
        var footer = Ui.Kit.T("Keystone is no longer watching the keyboard or the mouse: every key and button " +
            "does what Windows intends, and Keystone's own shortcuts and profile switching are off. " +
            "Your profiles are kept on this PC and work again as soon as a key is entered. " +
            "Permanent remaps written into Windows are not Keystone running; if you made any, you " +
            "can remove them here.", 12.5, Ui.Kit.Faint);
        footer.TextAlignment = TextAlignment.Center;

        var card = Ui.Kit.Card(
            Ui.Kit.Stack(16, logo,
                _title, _message,
                keyRow,
                _note,
                actionRow,
                footer),
            36);
        card.MaxWidth = 800;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Margin = new Thickness(30);
        Children.Add(card);
    }

    /// <summary>Refresh the wording for the current status.</summary>
    public void Render()
    {
        var status = Licensing.Status;
        _title.Text = status.State == LicenceState.TrialExpired
            ? "Your free trial has ended" : Licensing.ShortLabel(status);
        _message.Text = status.State == LicenceState.TrialExpired
            ? "The 14-day trial of Keystone is over. Enter a licence key to carry on, " +
              "or buy one from the store."
            : status.Message;
        _check.Visibility = status.Licence != null || status.State == LicenceState.Superseded
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Say(string text, bool good = false)
    {
        _note.Text = text;
        _note.Foreground = good ? Ui.Kit.Good : Ui.Kit.Bad;
        _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Export()
    {
        var path = Ui.Kit.AskSaveFile("Keystone profiles.keystone", Portability.FileFilter, ".keystone");
        if (path == null) return;
        try
        {
            var n = Portability.Export(App.Data, path);
            Say($"{Fmt.Count(n, "profile", "profiles")} saved to {path}.", true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Say("The file could not be saved: " + e.Message);
        }
    }

    private async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception e)
        {
            Log.Error("Licence action", e);
            Say("Something went wrong: " + e.Message);
        }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        if (key.Length == 0)
        {
            Say("Type or paste the licence key from your purchase email first.");
            return;
        }
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        if (result.Success) _key.Clear();
        else Say(result.Message);
        Licensing.Set(result.Status);
    });

    private Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(true);
        if (result.Outcome == CheckOutcome.Unreachable)
            Say("The licence server could not be reached, so nothing changed.");
        Licensing.Set(result.Status);
    });
}
