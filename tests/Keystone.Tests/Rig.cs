using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Keystone.Tests;

/// <summary>An engine over a database of its own, fed input through the user32 stand-in.</summary>
sealed unsafe class Rig : IDisposable
{
    [DllImport("user32.dll")] static extern int stub_key(uint vk, uint scan, uint flags);
    [DllImport("user32.dll")] static extern int stub_mouse(uint message, uint mouseData);
    [DllImport("user32.dll")] static extern void stub_set_foreground(nint hwnd, uint pid);
    [DllImport("user32.dll")] static extern int stub_take_sent(Native.INPUT* into, int max);

    static Process? _other;
    public readonly Db Db = Temp.Db();
    public Engine Engine = null!;
    public long ProfileId => Db.Profiles()[0].Id;

    public Rig(params Rule[] rules)
    {
        var s = Db.LoadSettings();
        s.HoldMs = 250;
        Db.SaveSettings(s);
        Db.SaveRules(ProfileId, [.. rules]);
    }

    public Rig Start(bool dry = false)
    {
        Front(0x10, 0);
        Engine = new Engine(Db, dry);
        Engine.Start();
        Sent();
        return this;
    }

    /// <summary>Another program, whose file name is what a rule names it by.</summary>
    public static (uint Pid, string Exe) Other()
    {
        if (_other is null)
        {
            _other = Process.Start(new ProcessStartInfo("sleep", "300") { RedirectStandardOutput = true, RedirectStandardError = true })!;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => _other.Kill();
        }
        return ((uint)_other.Id, AppMatch.Normalise(_other.ProcessName));
    }

    public static void Front(nint hwnd, uint pid) => stub_set_foreground(hwnd, pid);

    /// <summary>A key goes down or up; true when Keystone kept it from Windows.</summary>
    public static bool Key(int code, bool up = false)
    {
        uint vk = Keys.SideBit(code) switch { 1 => 0xA0, 2 => 0xA1, 4 => 0xA2, 8 => 0xA3, 16 => 0xA4, 32 => 0xA5, 64 => 0x5B, 128 => 0x5C, _ => 0 };
        return stub_key(vk, (uint)code & 0xFF, ((code & 0x100) != 0 ? 1u : 0) | (up ? 0x80u : 0)) != 0;
    }

    public static bool Tap(int code) => Key(code) & Key(code, up: true);

    public static bool Mouse(nuint message, int data = 0) => stub_mouse((uint)message, (uint)data << 16) != 0;

    /// <summary>What Keystone sent Windows since last asked, as key names with ↓ and ↑, or the characters typed.</summary>
    public static List<string> Sent()
    {
        var got = new Native.INPUT[256];
        int n;
        fixed (Native.INPUT* p = got) n = stub_take_sent(p, got.Length);
        var list = new List<string>();
        foreach (var i in got.AsSpan(0, n))
        {
            var k = i.ki;
            string arrow = (k.dwFlags & Native.KEYEVENTF_KEYUP) != 0 ? " ↑" : " ↓";
            if (i.type == Native.INPUT_MOUSE) list.Add($"mouse {i.mi.dwFlags:X}");
            else if ((k.dwFlags & Native.KEYEVENTF_UNICODE) != 0) { if (arrow == " ↓") list.Add(((char)k.wScan).ToString()); }
            else if ((k.dwFlags & Native.KEYEVENTF_SCANCODE) != 0)
                list.Add(Keys.Name(k.wScan | ((k.dwFlags & Native.KEYEVENTF_EXTENDEDKEY) != 0 ? 0x100 : 0)) + arrow);
            else list.Add($"vk {k.wVk:X2}" + arrow);
        }
        return list;
    }

    /// <summary>Waits for what the action thread sends.</summary>
    public static List<string> SentWithin(int count, int ms = 3000)
    {
        var all = new List<string>();
        var until = Environment.TickCount64 + ms;
        while (all.Count < count && Environment.TickCount64 < until) { all.AddRange(Sent()); Thread.Sleep(5); }
        return all;
    }

    public static bool Within(Func<bool> condition, int ms = 3000)
    {
        var until = Environment.TickCount64 + ms;
        while (!condition()) { if (Environment.TickCount64 > until) return false; Thread.Sleep(5); }
        return true;
    }

    public void Dispose() => Engine?.Dispose();
}
