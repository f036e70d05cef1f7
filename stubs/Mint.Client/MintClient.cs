// Stand-in for Mint.Client, the maker's licensing and update client, whose licence and update
// servers cannot be had here. It holds only the members Keystone calls. The trial is real: 14 days
// from the first run, kept in this client's own file outside Keystone's data folder, and nothing
// passes it. The licence server always refuses: activation fails, a check finds no licence and
// deactivation fails. The update server cannot be reached.
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { Trial, TrialExpired, Licensed, Superseded }

public enum CheckOutcome { Refreshed, Unreachable, NotLicensed }

/// <summary>A licence as the server issued it.</summary>
public sealed record Licence(DateTimeOffset UpdatesUntil, DateTimeOffset? OfflineUntil);

/// <summary>What the product may do now, and why.</summary>
public sealed record LicenceStatus(LicenceState State, bool CanRun, string Message, int DaysLeft,
    Licence? Licence = null, bool LicenceFileRejected = false);

public sealed record ActivationResult(bool Success, string Error, string Message, LicenceStatus Status);

public sealed record CheckResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

/// <summary>An update that is not the maker's own, signed work.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>The licence or update server could not be reached.</summary>
public sealed class MintUnreachableException(string message) : Exception(message);

public sealed class MintClient
{
    public const int TrialDays = 14;
    readonly string _trialFile;

    /// <summary>A client for one product, keeping its state in <paramref name="stateDir"/> or in
    /// the user's own Mint folder.</summary>
    public MintClient(string product, string? stateDir = null)
    {
        var dir = stateDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mint", product);
        _trialFile = Path.Combine(dir, "trial");
    }

    /// <summary>The status from the trial's first-run date; the first call starts the trial.</summary>
    public LicenceStatus Status
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            if (!File.Exists(_trialFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_trialFile)!);
                File.WriteAllText(_trialFile, now.ToString("o", CultureInfo.InvariantCulture));
            }
            bool read = DateTimeOffset.TryParse(File.ReadAllText(_trialFile).Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var first);
            var left = read && first <= now ? first.AddDays(TrialDays) - now : TimeSpan.Zero;
            return left > TimeSpan.Zero
                ? new(LicenceState.Trial, true, "Free trial.", (int)Math.Ceiling(left.TotalDays))
                : new(LicenceState.TrialExpired, false, "The trial has ended.", 0);
        }
    }

    public Task<ActivationResult> ActivateAsync(string key) => Task.FromResult(new ActivationResult(false, "refused",
        "The licence server did not accept this key. Check it against your purchase email.", Status));

    public Task<CheckResult> RefreshAsync(bool force) => Task.FromResult(new CheckResult(CheckOutcome.NotLicensed,
        Status with { Message = "No licence is activated on this PC." }));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheck>(new MintUnreachableException("The update server could not be reached."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException("The update server could not be reached."));

    /// <summary>No installer can have come from the update server, so none is started.</summary>
    public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool elevate) =>
        throw new UpdateVerificationException("The installer could not be verified. Nothing was installed.");
}
