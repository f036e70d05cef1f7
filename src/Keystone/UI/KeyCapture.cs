using System.Threading;
using System.Windows.Threading;
using Keystone.Core;

namespace Keystone.Ui;

/// <summary>
/// Records a key combination for a shortcut or a rule's trigger. The low-level keyboard hook is
/// installed briefly, on one dedicated thread, and only while a capture box is listening; the keys
/// it takes go nowhere else and nothing is logged or kept (see <see cref="Privacy"/>).
///
/// <para>A capture ends on the first key that is not a modifier, together with the modifiers held
/// at that moment, or on the release of a modifier that was pressed on its own. It gives up after
/// ten seconds, or as soon as Keystone no longer owns the foreground. Keys it took stay hooked
/// until they are released (at most a second and a half longer), so their releases do not reach
/// the window behind on their own.</para>
/// </summary>
public sealed class KeyCapture
{
    /// <summary>
    /// Only one capture runs at a time; starting another ends this one with null.
    /// </summary>
    private static KeyCapture? _active;

    private readonly Action<Chord?> _done;
    private readonly bool _mods;
    private Native.HookProc? _proc;                 // kept alive: GC must not collect the delegate
    private nint _hook;
    private uint _thread;
    private int _sides;                             // side bits of the modifiers currently down
    private int _lastMod;                           // last modifier pressed
    private bool _bare;                             // only modifiers pressed since the first went down
    private bool _finished;
    private long _started;
    private long _finishedAt;
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private readonly HashSet<int> _swallowed = [];  // keys whose press was kept from other programs

    private KeyCapture(Action<Chord?> done, bool mods) { _done = done; _mods = mods; }

    /// <summary>
    /// Begin recording on its own thread. <paramref name="done"/> runs on the UI thread with the
    /// chord, or null if the capture was cancelled or gave up. <paramref name="allowModifiers"/> is
    /// false for fields that take a single key, so held modifiers are not made part of the chord.
    /// </summary>
    public static void Start(Action<Chord?> done, bool allowModifiers = true)
    {
        _active?.Finish(null);
        var capture = new KeyCapture(done, allowModifiers);
        _active = capture;
        var worker = new Thread(capture.Loop)
        {
            IsBackground = true,                    // never keeps the process alive
            Name = "Keystone key capture",
        };
        worker.Start();
    }

    /// <summary>Abort any in-progress capture.</summary>
    public static void CancelAll() => _active?.Finish(null);

    private void Loop()
    {
        _thread = Native.GetCurrentThreadId();
        _started = Environment.TickCount64;
        _proc = Proc;
        _hook = Native.SetWindowsHookExW(Native.WH_KEYBOARD_LL, _proc, Native.GetModuleHandleW(null), 0);
        // If the hook cannot be installed, the caller gets null and the loop never starts, so
        // there is nothing to unhook.
        if (_hook == 0) { Finish(null); return; }

        // A thread timer that enforces the timeout and the foreground check.
        nuint watchdog = Native.SetTimer(0, 0, 200, 0);
        // The low-level hook's callbacks run on this thread, and only while it waits here for
        // messages. The timer's WM_TIMER is handled inline rather than dispatched.
        while (Native.GetMessageW(out var msg, 0, 0, 0) > 0)
        {
            if (msg.message == Native.WM_TIMER)
            {
                var now = Environment.TickCount64;
                if (!_finished && (now - _started > 10_000 || !Front.Own())) Finish(null);
                // After the answer, stay hooked until every key taken has been released, or for
                // 1.5 s at most.
                if (_finished && (_swallowed.Count == 0 || now - _finishedAt > 1_500)) break;
            }
            else
            {
                Native.DispatchMessageW(in msg);
            }
        }

        Native.KillTimer(0, watchdog);
        Native.UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    private unsafe nint Proc(int code, nuint wParam, nint lParam)
    {
        // Negative codes must be passed on untouched.
        if (code < 0) return Native.CallNextHookEx(0, code, wParam, lParam);
        var k = (Native.KBDLLHOOKSTRUCT*)lParam;
        // Input that Keystone injected itself carries this marker.
        if (k->dwExtraInfo == Injector.Tag)
            return Native.CallNextHookEx(0, code, wParam, lParam);

        var key = Keys.FromEvent(k->vkCode, k->scanCode, k->flags);
        // Events that map to no key pass through.
        if (key == 0) return Native.CallNextHookEx(0, code, wParam, lParam);

        if ((k->flags & Native.LLKHF_UP) != 0)
        {
            var swallowed = _swallowed.Remove(key);
            var side = Keys.SideBit(key);
            if (side != 0)
            {
                _sides &= ~side;
                // A modifier pressed and released on its own is the chord.
                if (!_finished && _bare && _sides == 0 && key == _lastMod) Finish(new Chord(key, 0));
            }
            // A key this hook never took the press of goes through.
            return swallowed ? 1 : Native.CallNextHookEx(0, code, wParam, lParam);
        }

        if (_finished)
            return _swallowed.Contains(key) ? 1 : Native.CallNextHookEx(0, code, wParam, lParam);

        // Every press taken is recorded, so that its release is blocked too.
        _swallowed.Add(key);
        var bit = Keys.SideBit(key);
        if (bit != 0)
        {
            // A run of modifiers counts as bare only if it starts with no modifier already held.
            if (_sides == 0) _bare = true;
            _sides |= bit;
            _lastMod = key;
            return 1;
        }

        _bare = false;
        // Single-key fields drop the held modifiers.
        Finish(new Chord(key, _mods ? Keys.Generic(_sides) : 0));
        return 1;
    }

    private void Finish(Chord? chord)
    {
        // Called from both the hook thread and the UI thread. The exchange lets only the first
        // caller deliver.
        if (Interlocked.Exchange(ref _finished, true)) return;
        // Starts the 1.5-second window in which held keys stay blocked.
        _finishedAt = Environment.TickCount64;
        // Clear the slot only if it still holds this capture, so a newer capture is left in place.
        Interlocked.CompareExchange(ref _active, null, this);

        // Deliver on the UI thread, which is what a capture button's click handler runs on.
        _ui.BeginInvoke(() => _done(chord));
    }
}
