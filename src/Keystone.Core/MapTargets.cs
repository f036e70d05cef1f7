using Microsoft.Win32;

namespace Keystone.Core;

/// One entry of a key map: the key pressed and the key it becomes.
public sealed record MapPair(int From, int To);

/// Where the key map is written, and where its backup is kept.
///
/// The map lives in the computer-wide
/// `HKLM\SYSTEM\CurrentControlSet\Control\Keyboard Layout`; writing there needs
/// administrator rights.
public sealed record MapTarget(RegistryHive Hive, string MapKey, string BackupKey)
{
    public string HiveName => Hive == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";

    public bool NeedsAdmin => Hive == RegistryHive.LocalMachine;

    public static readonly MapTarget Windows = new(
        RegistryHive.LocalMachine,
        @"SYSTEM\CurrentControlSet\Control\Keyboard Layout",
        @"SOFTWARE\Keystone");
}
