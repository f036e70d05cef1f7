using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Keystone.Core;

namespace Keystone.Ui;

/// <summary>
/// A corner notice that closes by itself after a few seconds, or when it is clicked. It never
/// takes the keyboard.
/// </summary>
public sealed class Toast : Window
{
    /// <summary>
    /// At most one toast is on screen; a new one replaces it.
    /// </summary>
    private static Toast? _current;

    private Toast(string title, string text, bool alert)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Focusable = false;
        Width = 380;
        SizeToContent = SizeToContent.Height;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        UseLayoutRounding = true;
        System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);

        var head = Kit.Inline(9, MainWindow.Logo(18), Kit.T(title, 13.5, alert ? Kit.Watch : null, true, false));
        var card = new Border
        {
            Background = Kit.Panel,
            BorderBrush = alert ? Kit.Watch : Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 13, 16, 14),
            Margin = new Thickness(12),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.35 },
        };
        // With no body text, the card holds only the header row.
        card.Child = text.Length == 0 ? head : Kit.Stack(6, head, Kit.T(text, 12.5, Kit.Dim, false, true));
        Content = card;

        // A click anywhere on the card dismisses it.
        MouseLeftButtonUp += (_, _) => Close();

        // With SizeToContent, the real height is known only after layout, so the position is set
        // here rather than in the constructor.
        Loaded += (_, _) =>
        {
            // Bottom right of the work area, above the taskbar.
            var wa = SystemParameters.WorkArea;
            Left = wa.Right - ActualWidth - 6;
            Top = wa.Bottom - ActualHeight - 6;
        };
    }

    /// <summary>
    /// Replaces the one showing, if any, and closes it again after <paramref name="seconds"/>.
    /// </summary>
    public static void Show(string title, string text = "", bool alert = false, double seconds = 4)
    {
        try
        {
            _current?.Close();
            var w = new Toast(title, text, alert);
            _current = w;
            // A replaced toast closing late must not clear the slot that now holds a newer one.
            w.Closed += (_, _) => { if (_current == w) _current = null; };
            w.Show();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (_, _) => { timer.Stop(); w.Close(); };
            timer.Start();
        }
        catch (Exception ex)
        {
            // A failed notice is logged and never thrown to the caller.
            Log.Error("Toast", ex);
        }
    }
}
