using System.Text.Json.Serialization;

namespace Keystone.Core;

/// <summary>What a rule makes its key do.</summary>
public enum ActKind { Key, Disable, TapHold, Layer, Open, Command, Media, Window, Lock, Text, Sequence }

/// <summary>How the trigger key is pressed: once, twice quickly, or held down.</summary>
public enum TriggerKind { Press, DoubleTap, Hold }

/// <summary>Where a rule applies: everywhere, only in the chosen programs, or everywhere but them.</summary>
public enum ScopeMode { Everywhere = 0, Only, Except }

/// <summary>One rule of a profile: a trigger, what it does, and where.</summary>
public sealed class Rule
{
    public long Id { get; set; }
    public long ProfileId { get; set; }
    public int Sort { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>The layer rule this rule belongs to, or 0 for the base keyboard.</summary>
    public long LayerId { get; set; }
    public Chord Trigger { get; set; } = new();
    public TriggerKind TriggerKind { get; set; }
    public Act Action { get; set; } = new();
    public ScopeMode Scope { get; set; }
    public List<AppMatch> Apps { get; set; } = [];
    public bool FullScreenOnly { get; set; }
    /// <summary>The rule's own timing in milliseconds, or 0 for the setting.</summary>
    public int TimingMs { get; set; }
    public bool HoldOnOtherKey { get; set; } = true;

    public Rule Clone() => new()
    {
        Id = Id, ProfileId = ProfileId, Sort = Sort, Name = Name, Enabled = Enabled, LayerId = LayerId,
        Trigger = Trigger.Clone(), TriggerKind = TriggerKind, Action = Action.Clone(), Scope = Scope,
        Apps = [.. Apps.Select(a => new AppMatch { Exe = a.Exe, Title = a.Title })],
        FullScreenOnly = FullScreenOnly, TimingMs = TimingMs, HoldOnOtherKey = HoldOnOtherKey
    };

    public string Title(nint hkl = 0) => Name.Length > 0 ? Name : TriggerText(hkl) + " → " + Action.Describe(hkl);

    public string TriggerText(nint hkl = 0) => TriggerKind switch
    {
        TriggerKind.DoubleTap => "Double-tap " + Trigger.Text(hkl),
        TriggerKind.Hold => "Hold " + Trigger.Text(hkl),
        _ => Trigger.Text(hkl)
    };

    public string ScopeText()
    {
        var apps = string.Join(", ", Apps.Select(a => a.ToString()));
        var text = Scope switch
        {
            ScopeMode.Only => "only in " + (apps.Length > 0 ? apps : "(no program chosen)"),
            ScopeMode.Except => "everywhere except " + (apps.Length > 0 ? apps : "(no program chosen)"),
            _ => "everywhere"
        };
        return FullScreenOnly ? text + ", full screen only" : text;
    }

    /// <summary>One plain key becomes another plain key, or nothing, everywhere: what Windows' own scancode map can hold.</summary>
    [JsonIgnore]
    public bool PlainKeyToKey => LayerId == 0 && TriggerKind == TriggerKind.Press && Scope == ScopeMode.Everywhere
        && !FullScreenOnly && Trigger is { Code: > 0, Mods: 0 } && !Keys.IsMouse(Trigger.Code)
        && (Action.Kind == ActKind.Disable
            || Action is { Kind: ActKind.Key, Key: { Code: > 0, Mods: 0 } k } && !Keys.IsMouse(k.Code));
}

/// <summary>A named set of rules, with its own shortcut and the programs that switch to it.</summary>
public sealed class Profile
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int Sort { get; set; }
    public Chord? Hotkey { get; set; }
    public List<AppMatch> AutoApps { get; set; } = [];
}

/// <summary>A program by its file name, optionally narrowed to windows whose title contains some text.</summary>
public sealed class AppMatch
{
    public string Exe { get; set; } = "";
    public string Title { get; set; } = "";

    /// <summary>A path or a bare name as the lower-case file name with .exe, the form the engine compares.</summary>
    public static string Normalise(string name)
    {
        var file = Path.GetFileName(name.Trim().Trim('"').Replace('\\', '/')).ToLowerInvariant();
        return file.Length == 0 || file.EndsWith(".exe") ? file : file + ".exe";
    }

    public override string ToString() => Title.Length > 0 ? $"{Exe} (title contains “{Title}”)" : Exe;
}

/// <summary>The program-wide settings, kept as one record in the database.</summary>
public sealed class Settings
{
    /// <summary>The profile the user chose, used whenever no program switches to another.</summary>
    public long ProfileId { get; set; }
    public int HoldMs { get; set; } = 200;
    public int DoubleTapMs { get; set; } = 300;
    public Chord? PauseHotkey { get; set; }
    public bool CountUse { get; set; } = true;
    public bool ToastOnProfileSwitch { get; set; } = true;
    public string Theme { get; set; } = "system";
    public string Board { get; set; } = "full";
    public bool IsoKey { get; set; }
}

/// <summary>How often a rule fired in the last seven days and in all.</summary>
public sealed record UsageRow(long RuleId, long Week, long Total);
