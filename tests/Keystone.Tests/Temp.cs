using System.Runtime.CompilerServices;

namespace Keystone.Tests;

/// <summary>Each test run keeps its data in a folder of its own, never the user's.</summary>
static class Temp
{
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("KEYSTONE_DATA", Path.Combine(Path.GetTempPath(), "keystone-tests", Environment.ProcessId.ToString()));

    public static string File(string ext = ".db") => Path.Combine(Path.GetTempPath(), "keystone-tests", Guid.NewGuid() + ext);

    public static Db Db() => new(File());
}
