namespace Keystone.Core;

/// <summary>The log beside the database: starts, licence checks and errors by type. Never a key.</summary>
public static class Log
{
    static readonly object Gate = new();

    /// <summary>One line to the log file and to standard output.</summary>
    public static void Write(string line)
    {
        var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}";
        Console.WriteLine(line);
        lock (Gate)
        {
            try { File.AppendAllText(Path.Combine(Paths.DataDir, "keystone.log"), text + Environment.NewLine); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The type and message of an error, never what was being typed.</summary>
    public static void Error(string where, Exception ex) => Write($"{where}: {ex.GetType().Name}: {ex.Message}");
}

/// <summary>Where Keystone keeps its data: KEYSTONE_DATA when it is set, else the user's local app data.</summary>
public static class Paths
{
    static readonly string? Set = Environment.GetEnvironmentVariable("KEYSTONE_DATA") is { Length: > 0 } d ? d : null;

    public static string DataDir { get; } = Set ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Keystone");

    public static string DbFile => Path.Combine(DataDir, "keystone.db");

    /// <summary>Whether the data folder was moved, as for a test or a rehearsal.</summary>
    public static bool Overridden => Set is not null;

    /// <summary>Makes the data folder ready before anything is logged or opened.</summary>
    public static void Init(string[] args) => EnsureDataDir();

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
