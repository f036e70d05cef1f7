using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Keystone.Core;

namespace Keystone.Ui;

/// <summary>
/// Asks whether to keep a change that is already in force. If a remap breaks the keyboard, the
/// keyboard cannot be trusted to answer, so only a mouse click on "Keep changes" keeps it; the
/// dialog never takes the keyboard, ignores every key, and undoes the change by itself once
/// <see cref="Seconds"/> have passed without an answer.
/// </summary>
public sealed class KeepDialog : Window
{
    public const int Seconds = 15;

    private readonly TextBlock _count;
    /// <summary>
    /// A quarter-second tick keeps the shown count within 250 ms of the real deadline.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// The deadline is fixed when the dialog is constructed, not when it is shown, so any delay
    /// before showing comes out of the 15 seconds.
    /// </summary>
    private readonly DateTime _until = DateTime.UtcNow.AddSeconds(Seconds);
    private readonly Action<bool> _done;
    private bool _answered;

    /// <summary>The button that keeps the change; it answers the mouse only.</summary>
    public readonly Button Keep;

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtrW(nint hwnd, int index, nint value);

    public KeepDialog(string what, Action<bool> done)
    {
        _count = Kit.T("", 13.5, null, false, true);
        _done = done;
        Title = "Keystone: keep these changes?";
        Width = 470;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.SingleBorderWindow;
        Topmost = true;
        // It never takes the keyboard: the answer has to come from the mouse.
        ShowActivated = false;
        ShowInTaskbar = true;
        // Together with ShowActivated and the unfocusable buttons, nothing in the window can hold
        // keyboard focus.
        Focusable = false;
        Background = Kit.Bg;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        UseLayoutRounding = true;
        System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);
        var desk = SystemParameters.WorkArea;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // High up, so the row it just changed is still visible behind the question.
        Left = desk.Left + (desk.Width - Width) / 2;
        // Example: a 1000-pixel-high work area puts the top edge 200 pixels below its top.
        Top = desk.Top + desk.Height * 0.2;

        var undo = Kit.Ghost("Undo now", () => Finish(false));
        undo.Focusable = false;
        undo.IsTabStop = false;
        undo.Margin = new Thickness(0, 0, 10, 0);
        Keep = new Button { Content = "Keep changes" };
        Keep.Focusable = false;
        Keep.IsTabStop = false;
        Keep.Click += (_, _) => Finish(true);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        row.Children.Add(undo);
        row.Children.Add(Keep);

        var box = new Border { Background = Kit.Bg, Padding = new Thickness(22) };
        box.Child = Kit.Stack(10,
            Kit.T("Keep these changes?", 17, null, true, false),
            Kit.T(what, 13, Kit.Dim, false, true),
            Kit.T("The change is in force now. Try your keyboard. Click \u201cKeep changes\u201d with the mouse if all is well; keys cannot answer this box.", 13, Kit.Dim, false, true),
            _count,
            row);
        Content = box;
        // No key reaches the buttons, so no key press can answer the question.
        PreviewKeyDown += (_, e) => e.Handled = true;
        PreviewKeyUp += (_, e) => e.Handled = true;

        SourceInitialized += (_, _) =>
        {
            MainWindow.TitleBar(this);
            // The extended style gains WS_EX_NOACTIVATE, so a click answers without taking the
            // keyboard from the window behind.
            var h = new WindowInteropHelper(this).Handle;
            SetWindowLongPtrW(h, Native.GWL_EXSTYLE, (nint)(Native.GetWindowLongPtrW(h, Native.GWL_EXSTYLE) | 0x08000000L));
        };
        // Closing from the title bar counts as "undo". Passing closing: true stops Finish from
        // calling Close on a window that is already closing.
        Closing += (_, _) => { if (!_answered) Finish(false, closing: true); };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        // Fill in the count at once instead of leaving it blank for the first 250 ms.
        Tick();
    }

    public bool Answered => _answered;

    private void Tick()
    {
        var left = _until - DateTime.UtcNow;
        if (left.TotalSeconds <= 0) { Finish(false); return; }
        // Rounding up shows 15 for 14.2 s left, and "1 second" until the deadline has actually
        // passed.
        var s = (int)Math.Ceiling(left.TotalSeconds);
        _count.Text = s == 1 ? "Undoing in 1 second\u2026" : $"Undoing in {s} seconds\u2026";
    }

    /// <summary>
    /// Every path ends here: either button, the timer, Cancel and closing. Only the first call
    /// counts, and _answered is set before _done runs, so a re-entrant call returns at once.
    /// </summary>
    private void Finish(bool keep, bool closing = false)
    {
        if (_answered) return;
        _answered = true;
        _timer.Stop();
        // The window closes even if the callback throws; the exception still propagates.
        try { _done(keep); }
        finally { if (!closing) Close(); }
    }

    /// <summary>Undo the change and close.</summary>
    public void Cancel() => Finish(false);
}
