using System.Diagnostics;

namespace Keystone.Core;

/// <summary>What is in front: the programs that have a window, and whether Keystone's own is the one.</summary>
public static class Front
{
    /// <summary>The file names of the programs that have a window now, for choosing one by name.</summary>
    public static List<string> RunningApps()
    {
        var names = new SortedSet<string>();
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                try { if (p.MainWindowHandle != 0) names.Add(AppMatch.Normalise(p.ProcessName)); }
                catch (InvalidOperationException) { } // gone meanwhile
            }
        return [.. names];
    }

    /// <summary>Whether Keystone's own window has the keyboard.</summary>
    public static bool Own()
    {
        var w = Native.GetForegroundWindow();
        if (w == 0) return false;
        Native.GetWindowThreadProcessId(w, out var pid);
        return pid == Environment.ProcessId;
    }
}
