using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace Keystone.Core;

/// <summary>
/// What is still held down.
///
/// Every key our injected input presses is recorded in a shared segment. If this process dies while something is still held,
/// a small watcher process of its own releases it.
/// </summary>
internal static class Guard
{
    const int Count = 768;
    const int Bytes = Count / 8;

    static MemoryMappedFile? _map;
    static MemoryMappedViewAccessor? _view;
    static unsafe byte* _bits;
    static EventWaitHandle? _stop;
    static Process? _watcher;
    static readonly object _gate = new();

    /// <summary>Records a key going down or up, under the lock Stop takes before it unmaps the segment.</summary>
    public static unsafe void Mark(int code, bool down)
    {
        lock (_gate)
        {
            var b = _bits;
            if (b == null || code >= Count) return;

            ref int word = ref Unsafe.AsRef<int>(b + (code >> 5) * 4);
            if (down) Interlocked.Or(ref word, 1 << (code & 31));
            else Interlocked.And(ref word, ~(1 << (code & 31)));
        }
    }

    public static unsafe void Start()
    {
        if (_map != null) return;
        try
        {
            string name = $"Keystone.Held.{Environment.ProcessId}.{Environment.TickCount64:x}";
            _map = MemoryMappedFile.CreateNew(name, Bytes);
            _view = _map.CreateViewAccessor(0, Bytes);
            byte* p = null;
            _view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
            new Span<byte>(p, Bytes).Clear();
            _bits = p;

            _stop = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".stop");

            string? path = Environment.ProcessPath;
            if (path != null)
            {
                var watch = new ProcessStartInfo(path)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                watch.ArgumentList.Add("--guard");
                watch.ArgumentList.Add(Environment.ProcessId.ToString());
                watch.ArgumentList.Add(name);
                _watcher = Process.Start(watch);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Guard", ex);
        }
    }

    public static unsafe void Stop()
    {
        byte* b;
        lock (_gate)
        {
            b = _bits;
            _bits = null;
        }

        try
        {
            if (b != null)
            {
                // Cleared before the watcher is signalled, so nothing is left for it to release.
                new Span<byte>(b, Bytes).Clear();
            }
            _stop?.Set();
            if (_watcher != null && !_watcher.WaitForExit(2_000)) _watcher.Kill();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // The watcher is already gone.
        }
        finally
        {
            _watcher?.Dispose();
            _watcher = null;
            _stop?.Dispose();
            _stop = null;
            if (b != null) _view?.SafeMemoryMappedViewHandle.ReleasePointer();
            _view?.Dispose();
            _view = null;
            _map?.Dispose();
            _map = null;
        }
    }

    public static bool WatcherAlive => _watcher is { HasExited: false };

    // ----- the watcher's side ---------------------------------------------------------------------------------------------------------

    /// <summary>Entered when the process is started with --guard: waits for the given process to exit, then releases whatever it left held. Returns 1 when the process or its segment cannot be reached.</summary>
    public static int Watch(string pidText, string name)
    {
        try
        {
            using var map = MemoryMappedFile.OpenExisting(name);
            using var view = map.CreateViewAccessor(0, Bytes);
            using var stop = EventWaitHandle.OpenExisting(name + ".stop");
            using var target = Process.GetProcessById(int.Parse(pidText));
            using var gone = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(target.Handle, ownsHandle: false) };
            using var us = Process.GetCurrentProcess();

            // Trim the working set; this process only waits.
            Native.SetProcessWorkingSetSize(us.Handle, -1, -1);

            if (WaitHandle.WaitAny([gone, stop]) != 0) return 0; // Asked to stop; nothing to release.

            Thread.Sleep(30);

            for (int code = 1; code < Count; code++)
            {
                if ((view.ReadByte(code >> 3) & (1 << (code & 7))) != 0) Injector.Key(code, false);
            }
            return 0;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or FormatException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException or InvalidOperationException)
        {
            return 1; // Our process is gone, or the segment with it.
        }
    }
}
