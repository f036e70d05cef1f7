namespace Keystone.Core;

/// <summary>
/// Key codes: a key's scan code, plus 0x100 for an extended key (0x45 is Pause, 0x145 Num Lock),
/// and the mouse from 513 on. Generic modifier bits are Ctrl 1, Alt 2, Shift 4, Win 8; side bits
/// are LShift 1, RShift 2, LCtrl 4, RCtrl 8, LAlt 16, RAlt 32, LWin 64, RWin 128.
/// </summary>
public static class Keys
{
    public static class Mouse
    {
        public const int Left = 513, Right = 514, Middle = 515, Back = 516, Forward = 517,
            WheelUp = 528, WheelDown = 529, WheelLeft = 530, WheelRight = 531;
    }

    static readonly Dictionary<int, string> Names = Build();

    static Dictionary<int, string> Build()
    {
        var n = new Dictionary<int, string>
        {
            [1] = "Esc", [12] = "-", [13] = "=", [14] = "Backspace", [15] = "Tab", [26] = "[", [27] = "]",
            [28] = "Enter", [29] = "Left Ctrl", [39] = ";", [40] = "'", [41] = "`", [42] = "Left Shift", [43] = "\\",
            [51] = ",", [52] = ".", [53] = "/", [54] = "Right Shift", [55] = "Num *", [56] = "Left Alt",
            [57] = "Space", [58] = "Caps Lock", [69] = "Pause", [70] = "Scroll Lock", [71] = "Num 7", [72] = "Num 8",
            [73] = "Num 9", [74] = "Num -", [75] = "Num 4", [76] = "Num 5", [77] = "Num 6", [78] = "Num +",
            [79] = "Num 1", [80] = "Num 2", [81] = "Num 3", [82] = "Num 0", [83] = "Num .", [86] = "ISO \\",
            [87] = "F11", [88] = "F12", [118] = "F24",
            [272] = "Previous Track", [281] = "Next Track", [284] = "Num Enter", [285] = "Right Ctrl", [288] = "Mute",
            [289] = "Calculator", [290] = "Play/Pause", [292] = "Stop Media", [302] = "Volume Down", [304] = "Volume Up",
            [306] = "Browser Home", [309] = "Num /", [311] = "Print Screen", [312] = "Right Alt", [325] = "Num Lock",
            [327] = "Home", [328] = "Up", [329] = "Page Up", [331] = "Left", [333] = "Right", [335] = "End",
            [336] = "Down", [337] = "Page Down", [338] = "Insert", [339] = "Delete", [347] = "Left Win",
            [348] = "Right Win", [349] = "Menu", [357] = "Browser Search", [358] = "Favourites",
            [359] = "Browser Refresh", [360] = "Browser Stop", [361] = "Browser Forward", [362] = "Browser Back",
            [363] = "This PC", [364] = "Mail",
            [Mouse.Left] = "Left Button", [Mouse.Right] = "Right Button", [Mouse.Middle] = "Middle Button",
            [Mouse.Back] = "Back Button (side)", [Mouse.Forward] = "Forward Button (side)",
            [Mouse.WheelUp] = "Wheel Up", [Mouse.WheelDown] = "Wheel Down",
            [Mouse.WheelLeft] = "Wheel Left", [Mouse.WheelRight] = "Wheel Right",
        };
        for (int i = 0; i < 10; i++) n[2 + i] = ((i + 1) % 10).ToString();
        foreach (var (start, row) in new[] { (16, "QWERTYUIOP"), (30, "ASDFGHJKL"), (44, "ZXCVBNM") })
            for (int i = 0; i < row.Length; i++) n[start + i] = row[i].ToString();
        for (int i = 0; i < 10; i++) n[59 + i] = "F" + (i + 1);
        for (int i = 0; i < 11; i++) n[100 + i] = "F" + (13 + i);
        return n;
    }

    /// <summary>Every key code that has a name, keyboard and mouse.</summary>
    public static readonly int[] All = [.. Names.Keys.Order()];

    public static readonly int[] LetterKeys = [.. All.Where(c => Names[c] is [>= 'A' and <= 'Z'])];

    /// <summary>The key's name; with a keyboard layout, a character key is named by what it types there.</summary>
    public static string Name(int code, nint hkl = 0)
    {
        if (hkl != 0 && code < 0x100 && Typed(code, hkl) is { } ch) return ch;
        return Names.TryGetValue(code, out var name) ? name : $"Key {code & 0xFF:X2}" + (code > 0xFF ? " extended" : "");
    }

    /// <summary>The short name for a key cap.</summary>
    public static string Label(int code, nint hkl = 0) => code switch
    {
        29 or 285 => "Ctrl",
        42 or 54 => "Shift",
        56 or 312 => "Alt",
        347 or 348 => "Win",
        _ => Name(code, hkl)
    };

    static string? Typed(int code, nint hkl)
    {
        if (!Names.TryGetValue(code, out var plain) || plain.Length != 1) return null;
        uint vk = Native.MapVirtualKeyExW((uint)code, 3, hkl);
        uint ch = vk == 0 ? 0 : Native.MapVirtualKeyExW(vk, 2, hkl) & 0x7FFF_FFFF;
        return ch > 32 ? char.ToUpperInvariant((char)ch).ToString() : null;
    }

    /// <summary>The layout of the keyboard as the user types with it now.</summary>
    public static nint CurrentLayout() => Native.GetKeyboardLayout(0);

    public static string ModsText(int mods)
    {
        var parts = new List<string>(4);
        if ((mods & 1) != 0) parts.Add("Ctrl");
        if ((mods & 2) != 0) parts.Add("Alt");
        if ((mods & 4) != 0) parts.Add("Shift");
        if ((mods & 8) != 0) parts.Add("Win");
        return string.Join("+", parts);
    }

    public static bool IsMouse(int code) => code > 512;
    public static bool IsWheel(int code) => code is >= Mouse.WheelUp and <= Mouse.WheelRight;
    public static bool IsModifier(int code) => SideBit(code) != 0;

    /// <summary>The side bit of a modifier key, or 0 for any other key.</summary>
    public static int SideBit(int code) => code switch
    {
        42 => 1, 54 => 2, 29 => 4, 285 => 8, 56 => 16, 312 => 32, 347 => 64, 348 => 128, _ => 0
    };

    public static int CodeOfSide(int side) => side switch
    {
        1 => 42, 2 => 54, 4 => 29, 8 => 285, 16 => 56, 32 => 312, 64 => 347, 128 => 348, _ => 0
    };

    /// <summary>Both side bits of the generic modifiers given.</summary>
    public static int Sides(int generic) =>
        ((generic & 1) != 0 ? 12 : 0) | ((generic & 2) != 0 ? 48 : 0) | ((generic & 4) != 0 ? 3 : 0) | ((generic & 8) != 0 ? 192 : 0);

    /// <summary>The left side bit of one generic modifier bit.</summary>
    public static int LeftSideOf(int generic) => generic switch { 1 => 4, 2 => 16, 4 => 1, 8 => 64, _ => 0 };

    /// <summary>The generic modifiers held, from side bits.</summary>
    public static int Generic(int sides) =>
        ((sides & 12) != 0 ? 1 : 0) | ((sides & 48) != 0 ? 2 : 0) | ((sides & 3) != 0 ? 4 : 0) | ((sides & 192) != 0 ? 8 : 0);

    /// <summary>The key code of a low-level keyboard event, or 0 for one that is no physical key
    /// (a typed character, or the left Ctrl that Windows adds to AltGr).</summary>
    public static int FromEvent(uint vk, uint scan, uint flags)
    {
        if (vk == 0xE7 || scan == 0 || scan > 0xFF) return 0;
        return (int)scan | ((flags & Native.LLKHF_EXTENDED) != 0 ? 0x100 : 0);
    }
}
