using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Keystone.Core;

/// Carries out a one-shot action on the worker thread. The user names
/// exactly which program, address or file: nothing here guesses.
static class Actions
{
    public static void Run(Act act, nint window)
    {
        switch (act.Kind)
        {
            case ActKind.Open:
                Open(act);
                break;
            case ActKind.Command:
                Command(act);
                break;
            case ActKind.Media:
                Brightness(act.Op == "bright+" ? 10 : -10);
                break;
            case ActKind.Window:
                Window(act.Op, window);
                break;
            case ActKind.Lock:
                Lock();
                break;
            case ActKind.Text:
                Injector.Text(act.Target); // exactly the text the user wrote
                break;
            case ActKind.Sequence:
                Sequence(act.Steps); // the steps, in order, in one job
                break;
        }
    }

    static void Open(Act act)
    {
        var target = Environment.ExpandEnvironmentVariables(act.Target.Trim().Trim('"'));
        if (target.Length == 0) return;
        try
        {
            var psi = new ProcessStartInfo(target)
            {
                UseShellExecute = true,
                Arguments = Environment.ExpandEnvironmentVariables(act.Args),
            };
            if (File.Exists(target))
            {
                // a relative path in the program (a .bat's %~dp0) only works
                // when it starts in the program's own folder.
                var dir = Path.GetDirectoryName(target);
                if (dir is { Length: > 0 }) psi.WorkingDirectory = dir;
            }
            Process.Start(psi)?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Log.Error(nameof(Open), e);
        }
    }

    /// Through cmd.exe /c — commands, pipes, builtins, and .bat files all work.
    static void Command(Act act)
    {
        var script = act.Target.Trim();
        if (script.Length == 0) return;
        try
        {
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe")
            {
                // `/d /s /c "<script>"`: /s strips the outer quotes, so the
                // script runs exactly as it was authored.
                Arguments = "/d /s /c \"" + script + "\"",
                UseShellExecute = false,
                CreateNoWindow = act.Hidden,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            };
            Process.Start(psi)?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Log.Error(nameof(Command), e);
        }
    }

    /// Under a data folder set for a test (KEYSTONE_DATA) with
    /// KEYSTONE_TEST_NOLOCK=1, a lock does nothing, so a rehearsal can try
    /// the Lock action without locking the PC.
    internal static bool LockIsRehearsal =>
        Paths.Overridden && Environment.GetEnvironmentVariable("KEYSTONE_TEST_NOLOCK") == "1";

    static void Lock()
    {
        if (LockIsRehearsal) return;
        Native.LockWorkStation();
    }

    /// The window operations: minimise, maximise or restore, close, keep on
    /// top, and move to the next screen.
    static void Window(string op, nint hwnd)
    {
        if (hwnd == 0 || !Native.IsWindow(hwnd)) return;
        var cls = Native.ClassName(hwnd);
        if (hwnd == Native.GetShellWindow() || cls is "Progman" or "WorkerW" or "Shell_TrayWnd") return;
        switch (op)
        {
            case "min":
                Native.PostMessageW(hwnd, Native.WM_SYSCOMMAND, Native.SC_MINIMIZE, 0);
                break;
            case "max":
                Native.PostMessageW(hwnd, Native.WM_SYSCOMMAND,
                    Native.IsZoomed(hwnd) ? Native.SC_RESTORE : Native.SC_MAXIMIZE, 0);
                break;
            case "close":
                Native.PostMessageW(hwnd, Native.WM_CLOSE, 0, 0);
                break;
            case "top":
                bool onTop = (Native.GetWindowLongPtrW(hwnd, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) != 0;
                Native.SetWindowPos(hwnd, onTop ? Native.HWND_NOTOPMOST : Native.HWND_TOPMOST, 0, 0, 0, 0,
                    Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
                break;
            case "next-monitor":
                NextMonitor(hwnd);
                break;
        }
    }

    /// Keep the relative position and (downscaled to fit) size on the next
    /// monitor over; restored windows stay restored — `ShowWindow(SW_RESTORE)`
    /// would ignore where SetWindowPlacement put them.
    static unsafe void NextMonitor(nint hwnd)
    {
        var monitors = new List<nint>();
        Native.EnumDisplayMonitors(0, 0,
            (m, _, _, _) => { monitors.Add(m); return true; }, 0);
        if (monitors.Count < 2) return;
        nint m1 = Native.MonitorFromWindow(hwnd, Native.MONITOR_DEFAULTTONEAREST);
        int i = monitors.IndexOf(m1);
        nint m2 = monitors[(i + 1) % monitors.Count];
        var info1 = new Native.MONITORINFO { cbSize = sizeof(Native.MONITORINFO) };
        var info2 = new Native.MONITORINFO { cbSize = sizeof(Native.MONITORINFO) };
        if (!Native.GetMonitorInfoW(m1, ref info1) || !Native.GetMonitorInfoW(m2, ref info2)) return;

        bool zoomed = Native.IsZoomed(hwnd);
        if (zoomed) Native.ShowWindow(hwnd, Native.SW_RESTORE);
        if (!Native.GetWindowRect(hwnd, out Native.RECT rw)) return;
        Native.RECT w1 = info1.rcWork, w2 = info2.rcWork;
        double sx = (double)(w2.right - w2.left) / Math.Max(1, w1.right - w1.left);
        double sy = (double)(w2.bottom - w2.top) / Math.Max(1, w1.bottom - w1.top);
        int w = (int)Math.Min((rw.right - rw.left) * sx, w2.right - w2.left);
        int h = (int)Math.Min((rw.bottom - rw.top) * sy, w2.bottom - w2.top);
        int x = w2.left + (int)((rw.left - w1.left) * sx);
        int y = w2.top + (int)((rw.top - w1.top) * sy);
        x = Math.Clamp(x, w2.left, Math.Max(w2.left, w2.right - w));
        y = Math.Clamp(y, w2.top, Math.Max(w2.top, w2.bottom - h));
        Native.SetWindowPos(hwnd, 0, x, y, w, h,
            Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
        if (zoomed) Native.ShowWindow(hwnd, Native.SW_MAXIMIZE);
    }

    /// ±step%, clamped at both ends, through WMI's brightness methods.
    static void Brightness(int step)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
            if (type is null) return;
            dynamic locator = Activator.CreateInstance(type)!;
            dynamic service = locator.ConnectServer(".", @"root\wmi");
            int now = -1;
            foreach (dynamic b in service.ExecQuery(
                "SELECT CurrentBrightness FROM WmiMonitorBrightness WHERE Active=TRUE"))
            {
                now = (int)b.CurrentBrightness;
                break;
            }
            if (now < 0) return;
            int want = Math.Clamp(now + step, 0, 100);
            foreach (dynamic m in service.ExecQuery(
                "SELECT * FROM WmiMonitorBrightnessMethods WHERE Active=TRUE"))
                m.WmiSetBrightness(1, want); // Timeout = 1
        }
        catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
            or UnauthorizedAccessException or InvalidCastException)
        {
            // no backlight control (desktop/external monitor) — a quiet no-op.
        }
    }

    /// A sequence walks its steps in order, in one worker job. Everything it
    /// holds is released on the way out, however the walk ended.
    static void Sequence(List<Step> steps)
    {
        var held = new List<int>();
        try
        {
            foreach (var step in steps)
                switch (step.Kind)
                {
                    case "wait":
                        Thread.Sleep(Math.Clamp(step.Ms, 0, 10000));
                        break;
                    case "text":
                        Injector.Text(step.Text);
                        Thread.Sleep(5); // let the text land before the next step
                        break;
                    case "down":
                        if (step.Key is { Code: > 0 } d)
                            foreach (var m in ModCodes(d.Mods).Append(d.Code))
                            {
                                Injector.Key(m, true);
                                if (!Keys.IsWheel(m) && !held.Contains(m)) held.Add(m); // a repetition clicks again
                            }
                        break;
                    case "up":
                        if (step.Key is { Code: > 0 } u)
                            foreach (var m in ModCodes(u.Mods).Prepend(u.Code))
                            {
                                Injector.Key(m, false); // releasing a key that is not down is a no-op
                                held.Remove(m);
                            }
                        break;
                    case "tap":
                        if (step.Key is { Code: > 0 } tp)
                        {
                            // each modifier the key needs is pressed around it alone
                            // and released after it, in the reverse order.
                            var mods = ModCodes(tp.Mods).Where(m => !held.Contains(m)).ToList(); // a held binding keeps them
                            foreach (var m in mods) Injector.Key(m, true);
                            Injector.Key(tp.Code, true);
                            Injector.Key(tp.Code, false);
                            for (int i = mods.Count - 1; i >= 0; i--) Injector.Key(mods[i], false);
                            Thread.Sleep(8); // back-to-back taps can lose one
                        }
                        break;
                }
        }
        finally
        {
            for (int i = held.Count - 1; i >= 0; i--) Injector.Key(held[i], false);
        }
    }

    /// generic modifier bits → the left key of each, Ctrl, Alt, Shift, Win.
    static IEnumerable<int> ModCodes(int generic)
    {
        if ((generic & 1) != 0) yield return 0x1d; // Ctrl
        if ((generic & 2) != 0) yield return 0x38; // Alt
        if ((generic & 4) != 0) yield return 0x2a; // Shift
        if ((generic & 8) != 0) yield return 0x15b; // Win
    }
}
