using System.Runtime.InteropServices;
using static Keystone.Core.Native;

namespace Keystone.Core;

/// <summary>Emits keystrokes, mouse clicks and wheel steps as ordinary input events, each stamped with our tag so every hook passes them through rather than acting on them.</summary>
internal static class Injector
{
    public const nuint Tag = 0x4B59_5354;

    static INPUT KeyInput(int code, bool down)
    {
        var f = down ? 0u : KEYEVENTF_KEYUP;
        if (code == 0x45)
            return new INPUT { type = INPUT_KEYBOARD, ki = new KEYBDINPUT { wVk = 0x13, wScan = 0x45, dwFlags = f, dwExtraInfo = Tag } };
        bool extended = (code & 0x100) != 0 && code != 0x145;
        return new INPUT { type = INPUT_KEYBOARD, ki = new KEYBDINPUT { wScan = (ushort)(code & 0xFF), dwFlags = KEYEVENTF_SCANCODE | f | (extended ? KEYEVENTF_EXTENDEDKEY : 0), dwExtraInfo = Tag } };
    }

    static INPUT MouseInput(int code, bool down)
    {
        uint flags = 0, data = 0;
        switch (code)
        {
            case Keys.Mouse.Left: flags = down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP; break;
            case Keys.Mouse.Right: flags = down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP; break;
            case Keys.Mouse.Middle: flags = down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP; break;
            case Keys.Mouse.Back: flags = down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP; data = 1; break;
            case Keys.Mouse.Forward: flags = down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP; data = 2; break;
            case Keys.Mouse.WheelUp: flags = MOUSEEVENTF_WHEEL; data = 120; break;
            case Keys.Mouse.WheelDown: flags = MOUSEEVENTF_WHEEL; data = unchecked((uint)-120); break;
            case Keys.Mouse.WheelLeft: flags = MOUSEEVENTF_HWHEEL; data = unchecked((uint)-120); break;
            case Keys.Mouse.WheelRight: flags = MOUSEEVENTF_HWHEEL; data = 120; break;
        }
        return new INPUT { type = INPUT_MOUSE, mi = new MOUSEINPUT { dwFlags = flags, mouseData = data, dwExtraInfo = Tag } };
    }

    public static unsafe void Key(int code, bool down)
    {
        if (code <= 0) return;
        if (Keys.IsWheel(code)) { if (!down) return; } // a notch is a moment, never a state
        var input = Keys.IsMouse(code) ? MouseInput(code, down) : KeyInput(code, down);
        if (!Keys.IsWheel(code)) Guard.Mark(code, down);
        SendInput(1, &input, sizeof(INPUT));
    }

    /// <summary>Punch a key quickly: down then up.</summary>
    public static unsafe void TapVk(ushort vk)
    {
        INPUT* p = stackalloc INPUT[2];
        p[0] = new INPUT { type = INPUT_KEYBOARD, ki = new KEYBDINPUT { wVk = vk, dwExtraInfo = Tag } };
        p[1] = new INPUT { type = INPUT_KEYBOARD, ki = new KEYBDINPUT { wVk = vk, dwFlags = KEYEVENTF_KEYUP, dwExtraInfo = Tag } };
        SendInput(2, p, sizeof(INPUT));
    }

    /// <summary>A neutral, harmless key that stops a Windows key's press from looking like a bare, collapsing tap.</summary>
    public static void Mask() => TapVk(0xE8);

    /// <summary>Type an arbitrary string as its UTF-16 units, with no keyboard layout in the way. Characters the keyboard types through Return and Tab are sent that way instead, so they land as keystrokes rather than as text.</summary>
    public static unsafe void Text(string text)
    {
        // A long burst goes out in pieces, with a short pause between them.
        const int Chunk = 40;
        var inputs = new List<INPUT>(text.Length * 2);
        foreach (char c in text)
        {
            if (c == '\r') continue;
            if (c is '\t' or '\n')
            {
                // Press the physical key, still carrying our tag so it is recognised and passed through.
                int k = c == '\n' ? 0x1C : 0x0F;
                inputs.Add(KeyInput(k, true));
                inputs.Add(KeyInput(k, false));
            }
            else
            {
                inputs.Add(new INPUT { type = INPUT_KEYBOARD, ki = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE, dwExtraInfo = Tag } });
                inputs.Add(new INPUT { type = INPUT_KEYBOARD, ki = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE | KEYEVENTF_KEYUP, dwExtraInfo = Tag } });
            }
        }
        var all = CollectionsMarshal.AsSpan(inputs);
        for (int i = 0; i < all.Length; i += Chunk)
        {
            var part = all.Slice(i, Math.Min(Chunk, all.Length - i));
            fixed (INPUT* p = &part.GetPinnableReference()) SendInput((uint)part.Length, p, sizeof(INPUT));
            if (i + Chunk < all.Length) Thread.Sleep(2);
        }
    }

    public static ushort MediaVk(string op) => op switch
    {
        "play" => 0xB3,
        "next" => 0xB0,
        "prev" => 0xB1,
        "stop" => 0xB2,
        "vol+" => 0xAF,
        "vol-" => 0xAE,
        "mute" => 0xAD,
        _ => 0
    };
}
