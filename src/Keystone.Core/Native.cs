using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Keystone.Core;

/// <summary>The Windows calls, structures and constants Keystone uses, and small helpers over them.</summary>
public static unsafe class Native
{
    const string User32 = "user32.dll", Kernel32 = "kernel32.dll";

    public delegate nint HookProc(int code, nuint wParam, nint lParam);
    public delegate void WinEventProc(nint hook, uint ev, nint hwnd, int idObject, int idChild, uint thread, uint time);
    public delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    public const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    public const uint WM_QUIT = 0x12, WM_CLOSE = 0x10, WM_TIMER = 0x113, WM_SYSCOMMAND = 0x112;
    public const nuint WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204,
        WM_RBUTTONUP = 0x205, WM_MBUTTONDOWN = 0x207, WM_MBUTTONUP = 0x208, WM_MOUSEWHEEL = 0x20A,
        WM_XBUTTONDOWN = 0x20B, WM_XBUTTONUP = 0x20C, WM_MOUSEHWHEEL = 0x20E;
    public const nuint SC_MINIMIZE = 0xF020, SC_MAXIMIZE = 0xF030, SC_RESTORE = 0xF120;
    public const int XBUTTON1 = 1;
    public const uint LLKHF_EXTENDED = 0x01, LLKHF_INJECTED = 0x10, LLKHF_UP = 0x80;
    public const uint EVENT_SYSTEM_FOREGROUND = 3, WINEVENT_OUTOFCONTEXT = 0;
    public const int VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1, VK_LCONTROL = 0xA2,
        VK_RCONTROL = 0xA3, VK_LMENU = 0xA4, VK_RMENU = 0xA5;
    public const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_EXTENDEDKEY = 1, KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4, KEYEVENTF_SCANCODE = 8;
    public const uint MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4, MOUSEEVENTF_RIGHTDOWN = 0x8,
        MOUSEEVENTF_RIGHTUP = 0x10, MOUSEEVENTF_MIDDLEDOWN = 0x20, MOUSEEVENTF_MIDDLEUP = 0x40,
        MOUSEEVENTF_XDOWN = 0x80, MOUSEEVENTF_XUP = 0x100, MOUSEEVENTF_WHEEL = 0x800, MOUSEEVENTF_HWHEEL = 0x1000;
    public const int GWL_EXSTYLE = -20, SW_MAXIMIZE = 3, SW_RESTORE = 9;
    public const nint WS_EX_TOPMOST = 0x8, HWND_TOPMOST = -1, HWND_NOTOPMOST = -2;
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    public const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int x, y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nuint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nuint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public nuint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nuint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nuint dwExtraInfo; }

    /// <summary>One input event; the union starts after the type's padding on 64-bit Windows.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public struct INPUT
    {
        [FieldOffset(0)] public uint type;
        [FieldOffset(8)] public MOUSEINPUT mi;
        [FieldOffset(8)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    [DllImport(User32)] public static extern nint SetWindowsHookExW(int idHook, HookProc proc, nint module, uint threadId);
    [DllImport(User32)] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport(User32)] public static extern nint CallNextHookEx(nint hook, int code, nuint wParam, nint lParam);
    [DllImport(User32)] public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc proc, uint pid, uint thread, uint flags);
    [DllImport(User32)] public static extern bool UnhookWinEvent(nint hook);
    [DllImport(User32)] public static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport(User32)] public static extern bool PeekMessageW(out MSG msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport(User32)] public static extern nint DispatchMessageW(in MSG msg);
    [DllImport(User32)] public static extern bool PostThreadMessageW(uint thread, uint msg, nuint wParam, nint lParam);
    [DllImport(User32)] public static extern bool PostMessageW(nint hwnd, uint msg, nuint wParam, nint lParam);
    [DllImport(User32)] public static extern nuint SetTimer(nint hwnd, nuint id, uint ms, nint proc);
    [DllImport(User32)] public static extern bool KillTimer(nint hwnd, nuint id);
    [DllImport(User32)] public static extern uint SendInput(uint count, INPUT* inputs, int size);
    [DllImport(User32)] public static extern short GetAsyncKeyState(int vk);
    [DllImport(User32)] public static extern uint MapVirtualKeyExW(uint code, uint type, nint hkl);
    [DllImport(User32)] public static extern nint GetKeyboardLayout(uint thread);
    [DllImport(User32)] public static extern nint GetForegroundWindow();
    [DllImport(User32)] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport(User32)] public static extern bool LockWorkStation();
    [DllImport(User32)] public static extern bool IsWindow(nint hwnd);
    [DllImport(User32)] public static extern bool IsZoomed(nint hwnd);
    [DllImport(User32)] public static extern nint GetShellWindow();
    [DllImport(User32)] public static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport(User32)] public static extern nint GetWindowLongPtrW(nint hwnd, int index);
    [DllImport(User32)] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport(User32)] public static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport(User32)] public static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport(User32)] public static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFO info);
    [DllImport(User32)] public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport(User32, CharSet = CharSet.Unicode)] static extern int GetWindowTextW(nint hwnd, char* text, int max);
    [DllImport(User32, CharSet = CharSet.Unicode)] static extern int GetClassNameW(nint hwnd, char* text, int max);
    [DllImport(Kernel32)] public static extern uint GetCurrentThreadId();
    [DllImport(Kernel32, CharSet = CharSet.Unicode)] public static extern nint GetModuleHandleW(string? name);
    [DllImport(Kernel32)] public static extern bool SetProcessWorkingSetSize(nint process, nint min, nint max);
    [DllImport(Kernel32)] static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll")] static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll")] static extern bool GetTokenInformation(nint token, int cls, out int info, int size, out int returned);

    /// <summary>The lower-case file name of a process, as <see cref="AppMatch.Normalise"/> writes it; empty when it cannot be read.</summary>
    public static string ProcessName(uint pid)
    {
        try
        {
            using var p = Process.GetProcessById((int)pid);
            return AppMatch.Normalise(p.ProcessName);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { return ""; }
    }

    /// <summary>Whether this process runs as administrator.</summary>
    public static readonly bool ThisProcessElevated = Environment.IsPrivilegedProcess;

    /// <summary>Whether a process runs as administrator: one whose token a normal process may not read counts as one.</summary>
    public static bool IsElevated(uint pid)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            if (!OpenProcessToken(p.Handle, 0x8 /* TOKEN_QUERY */, out var token)) return true;
            bool ok = GetTokenInformation(token, 20 /* TokenElevation */, out int elevated, 4, out _);
            CloseHandle(token);
            return ok && elevated != 0;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { return true; }
    }

    /// <summary>Whether a window covers the whole of its screen, as a game or a video does.</summary>
    public static bool IsFullScreen(nint hwnd)
    {
        if (hwnd == 0 || hwnd == GetShellWindow() || !GetWindowRect(hwnd, out var r)) return false;
        var info = new MONITORINFO { cbSize = sizeof(MONITORINFO) };
        if (!GetMonitorInfoW(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info)) return false;
        var m = info.rcMonitor;
        return r.left <= m.left && r.top <= m.top && r.right >= m.right && r.bottom >= m.bottom
               && ClassName(hwnd) is not ("Progman" or "WorkerW");
    }

    public static string Title(nint hwnd)
    {
        char* buf = stackalloc char[256];
        return new string(buf, 0, Math.Max(0, GetWindowTextW(hwnd, buf, 256)));
    }

    public static string ClassName(nint hwnd)
    {
        char* buf = stackalloc char[256];
        return new string(buf, 0, Math.Max(0, GetClassNameW(hwnd, buf, 256)));
    }
}
