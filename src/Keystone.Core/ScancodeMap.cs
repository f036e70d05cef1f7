using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Microsoft.Win32;

namespace Keystone.Core;

/// <summary>What the Permanent remaps page last wrote, and when.</summary>
public sealed class PermanentState
{
    public bool Applied { get; set; }
    public string When { get; set; } = "";
}

/// <summary>
/// Windows' own key map, the "Scancode Map" value that the keyboard driver applies before any
/// program runs: a version and flags of 0, the number of entries plus one, one entry per key (the
/// new scan code in the low word, the key's own in the high word, 0xE0 in the high byte for an
/// extended key), and a closing zero. Keystone keeps what was there before beside it and puts it
/// back on request; both writes go through Windows' own administrator prompt.
/// </summary>
public static class ScancodeMap
{
    public enum Outcome { Done, Declined, Failed }

    /// <summary>What Keystone kept of the map it replaced: whether it holds a backup, whether a
    /// map was there before (<see cref="Value"/>), and the map it wrote (<see cref="After"/>).</summary>
    public sealed record Backup(bool Had, bool Replaced, byte[]? Value, byte[]? After);

    const string ValueName = "Scancode Map", Saved = "Scancode Map Saved", Before = "Scancode Map Before", After = "Scancode Map After";

    /// <summary>The plain rules of a profile, switched on, one per key, the higher in the list first.</summary>
    public static List<MapPair> Eligible(IEnumerable<Rule> rules)
    {
        var pairs = new List<MapPair>();
        foreach (var r in rules)
            if (r.Enabled && r.PlainKeyToKey && pairs.All(p => p.From != r.Trigger.Code))
                pairs.Add(new MapPair(r.Trigger.Code, r.Action.Kind == ActKind.Disable ? 0 : r.Action.Key!.Code));
        return pairs;
    }

    public static string Describe(MapPair p, nint layout) =>
        Keys.Name(p.From, layout) + " → " + (p.To == 0 ? "nothing (switched off)" : Keys.Name(p.To, layout));

    /// <summary>The entries of a map value; none for no value or one that is not a map.</summary>
    public static List<MapPair> Parse(byte[]? value)
    {
        var pairs = new List<MapPair>();
        if (value is null || value.Length < 16) return pairs;
        int count = BitConverter.ToInt32(value, 8);
        for (int i = 0; i < count - 1 && 16 + i * 4 <= value.Length - 4; i++)
        {
            int to = BitConverter.ToUInt16(value, 12 + i * 4), from = BitConverter.ToUInt16(value, 14 + i * 4);
            if (from != 0) pairs.Add(new MapPair(FromWord(from), to == 0 ? 0 : FromWord(to)));
        }
        return pairs;
    }

    /// <summary>The map value that holds these entries.</summary>
    public static byte[] Value(IReadOnlyCollection<MapPair> pairs)
    {
        var value = new byte[16 + pairs.Count * 4];
        BitConverter.TryWriteBytes(value.AsSpan(8), pairs.Count + 1);
        int at = 12;
        foreach (var p in pairs)
        {
            BitConverter.TryWriteBytes(value.AsSpan(at), (ushort)(p.To == 0 ? 0 : ToWord(p.To)));
            BitConverter.TryWriteBytes(value.AsSpan(at + 2), (ushort)ToWord(p.From));
            at += 4;
        }
        return value;
    }

    // Pause and Num Lock share scan code 0x45: the hook tells Num Lock by the extended flag, the map by 0xE1 0x1D for Pause.
    static int ToWord(int code) => code switch { 0x45 => 0xE11D, 0x145 => 0x45, _ => (code & 0xFF) | ((code & 0x100) != 0 ? 0xE000 : 0) };

    static int FromWord(int word) => word switch { 0xE11D => 0x45, 0x45 => 0x145, _ => (word & 0xFF) | ((word & 0xFF00) == 0xE000 ? 0x100 : 0) };

    public static byte[]? Read(MapTarget target)
    {
        using var key = RegistryKey.OpenBaseKey(target.Hive, RegistryView.Default).OpenSubKey(target.MapKey);
        return key?.GetValue(ValueName) as byte[];
    }

    public static Backup ReadBackup(MapTarget target)
    {
        using var key = RegistryKey.OpenBaseKey(target.Hive, RegistryView.Default).OpenSubKey(target.BackupKey);
        var before = key?.GetValue(Before) as byte[];
        return new Backup(key?.GetValue(Saved) is 1, before is not null, before, key?.GetValue(After) as byte[]);
    }

    /// <summary>Writes these entries over the map that was there before Keystone, keeping that
    /// map's other entries, and keeps the first backup.</summary>
    public static (Outcome, string?) Apply(MapTarget target, IReadOnlyList<MapPair> pairs)
    {
        var backup = ReadBackup(target);
        var current = Read(target);
        var under = backup.Had ? backup.Value : current;
        var map = Value([.. Parse(under).Where(p => pairs.All(q => q.From != p.From)), .. pairs]);
        var reg = new StringBuilder();
        reg.Append(Section(target, target.MapKey)).Append(Line(ValueName, map));
        reg.Append(Section(target, target.BackupKey)).Append(Line(After, map));
        if (!backup.Had) reg.Append(Line(Before, current)).Append($"\"{Saved}\"=dword:00000001\r\n");
        return Elevated(target, reg.ToString());
    }

    /// <summary>Puts back the map that was there before Keystone, or none, and drops the backup.</summary>
    public static (Outcome, string?) Restore(MapTarget target)
    {
        var backup = ReadBackup(target);
        if (!backup.Had) return (Outcome.Failed, "Keystone holds no backup of the map.");
        return Elevated(target, Section(target, target.MapKey) + Line(ValueName, backup.Value)
            + Section(target, target.BackupKey) + Line(Before, null) + Line(After, null) + Line(Saved, null));
    }

    /// <summary>Whether the map was written after Windows last started; the page writes the time in the user's culture.</summary>
    public static bool RestartPending(string when) =>
        DateTime.TryParseExact(when, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
        && at > DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    static string Section(MapTarget target, string key) => $"\r\n[{target.HiveName}\\{key}]\r\n";

    static string Line(string name, byte[]? value) =>
        value is null ? $"\"{name}\"=-\r\n" : $"\"{name}\"=hex:{string.Join(",", value.Select(b => b.ToString("x2")))}\r\n";

    /// <summary>Imports the change with reg.exe, raised through Windows' administrator prompt where the target needs it.</summary>
    static (Outcome, string?) Elevated(MapTarget target, string body)
    {
        var file = Path.Combine(Path.GetTempPath(), $"keystone-map-{Guid.NewGuid():N}.reg");
        try
        {
            File.WriteAllText(file, "Windows Registry Editor Version 5.00\r\n" + body, Encoding.Unicode);
            var start = new ProcessStartInfo("reg.exe", $"import \"{file}\"")
            {
                UseShellExecute = true, Verb = target.NeedsAdmin ? "runas" : "", WindowStyle = ProcessWindowStyle.Hidden
            };
            using var p = Process.Start(start);
            if (p is null) return (Outcome.Failed, "reg.exe did not start.");
            p.WaitForExit();
            return p.ExitCode == 0 ? (Outcome.Done, null) : (Outcome.Failed, $"reg.exe ended with {p.ExitCode}.");
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return (Outcome.Declined, null); } // ERROR_CANCELLED
        catch (Exception e) when (e is Win32Exception or IOException or UnauthorizedAccessException)
        {
            Log.Error("Scancode map", e);
            return (Outcome.Failed, e.Message);
        }
        finally { try { File.Delete(file); } catch (IOException) { } }
    }
}
