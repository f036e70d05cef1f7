using System.Reflection;
using Mint.Client;

namespace Keystone.Core;

/// <summary>Whether Keystone may run now: its trial or licence, through the Mint client.</summary>
public static class Licensing
{
    public static readonly MintClient Client = new("Keystone");

    static LicenceStatus? _status;

    public static LicenceStatus Status => _status ??= Client.Status;

    /// <summary>Raised when the status changes, so the program can start or stop remapping.</summary>
    public static event Action? Changed;

    /// <summary>An update found by the last check, waiting to be installed.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }

    public const string StoreUrl = "https://keystone.invalid/buy", ManageUrl = "https://keystone.invalid/licence";

    public static string Version { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(Licensing).Assembly).GetName().Version?.ToString(3) ?? "1.0.0";

    public static void Set(LicenceStatus status)
    {
        _status = status;
        Changed?.Invoke();
    }

    /// <summary>Reads the status afresh from the client.</summary>
    public static void Reload() => _status = Client.Status;

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => "Free trial: " + Fmt.Count(s.DaysLeft, "day") + " left",
        LicenceState.TrialExpired => "Free trial ended",
        _ => "Licence does not cover this version"
    };
}
