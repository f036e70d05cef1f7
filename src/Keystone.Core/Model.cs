using System.Text.Json.Serialization;

namespace Keystone.Core;

/// <summary>A key combination: the key that makes it, and the modifiers that must be held with it.</summary>
public sealed class Chord
{
    public int Code { get; set; }
    public int Mods { get; set; }

    public Chord() { }
    public Chord(int code, int mods = 0) { Code = code; Mods = mods; }

    public Chord Clone() => new(Code, Mods);

    public string Text(nint hkl = 0)
    {
        if (Code == 0) return "(none)";
        var prefix = Keys.ModsText(Mods);
        string name = Keys.Name(Code, hkl);
        return prefix.Length > 0 ? prefix + "+" + name : name;
    }
}

/// <summary>One step of a sequence: a key tapped, held or released, a pause, or some text typed.</summary>
public sealed class Step
{
    public string Kind { get; set; } = "tap"; // tap | down | up | wait | text
    public Chord? Key { get; set; }
    public int Ms { get; set; }
    public string Text { get; set; } = "";

    public Step Clone() => new() { Kind = Kind, Key = Key?.Clone(), Ms = Ms, Text = Text };

    public string Describe() => Kind switch
    {
        "wait" => $"wait {Ms} ms",
        "text" => "type “" + (Text.Length > 24 ? Text[..24] + "…" : Text) + "”",
        "down" => "hold " + (Key?.Text() ?? "?"),
        "up" => "release " + (Key?.Text() ?? "?"),
        _ => Key?.Text() ?? "?"
    };
}

/// <summary>
/// One thing a key does: send a key, nothing, tap or hold, a layer while held, or one of the one-shot actions.
/// </summary>
public sealed class Act
{
    public ActKind Kind { get; set; }

    public Chord? Key { get; set; }
    public Act? Tap { get; set; }
    public Act? Hold { get; set; }
    public string Target { get; set; } = "";
    public string Args { get; set; } = "";
    public string Op { get; set; } = "";
    public List<Step> Steps { get; set; } = new();
    public string LayerName { get; set; } = "";

    public bool Hidden { get; set; }

    public Act Clone() => new()
    {
        Kind = Kind,
        Key = Key?.Clone(),
        Tap = Tap?.Clone(),
        Hold = Hold?.Clone(),
        Target = Target,
        Args = Args,
        Hidden = Hidden,
        Op = Op,
        Steps = Steps.Select(s => s.Clone()).ToList(),
        LayerName = LayerName
    };

    public static Act ToKey(int code = 0, int mods = 0) => new() { Kind = ActKind.Key, Key = new Chord(code, mods) };
    public static Act Nothing() => new() { Kind = ActKind.Disable };

    /// <summary>An action performed once, rather than a key held down.</summary>
    [JsonIgnore]
    public bool OneShot => Kind is ActKind.Media or ActKind.Window or ActKind.Lock or ActKind.Text or ActKind.Open or ActKind.Command or ActKind.Sequence;

    public string Describe(nint hkl = 0) => Kind switch
    {
        ActKind.Key => Key?.Text(hkl) ?? "(no key chosen)",
        ActKind.Disable => "Nothing (switched off)",
        ActKind.TapHold => $"Tap: {Tap?.Describe(hkl) ?? "?"}  ·  Hold: {Hold?.Describe(hkl) ?? "?"}",
        ActKind.Layer => $"Layer “{(LayerName.Length > 0 ? LayerName : "Layer")}” while held" + (Tap != null && Tap.Kind != ActKind.Disable ? $"  ·  Tap: {Tap.Describe(hkl)}" : ""),
        ActKind.Open => $"Open {(Target.Length > 0 ? Target : "…")}",
        ActKind.Command => $"Run {(Target.Length > 0 ? Target : "…")}",
        ActKind.Media => Ops.Label(Op),
        ActKind.Window => Ops.Label(Op),
        ActKind.Lock => "Lock the PC",
        ActKind.Text => "Type “" + (Target.Length > 40 ? Target[..40] + "…" : Target) + "”",
        ActKind.Sequence => "Sequence: " + (Steps.Count == 0 ? "(empty)" : string.Join(", ", Steps.Take(4).Select(s => s.Describe())) + (Steps.Count > 4 ? ", …" : "")),
        _ => Kind.ToString()
    };

    public string Short(nint hkl = 0) => Kind switch
    {
        ActKind.Key => Key == null ? "?" : (Key.Mods != 0 ? Keys.ModsText(Key.Mods) + "+" : "") + Keys.Label(Key.Code, hkl),
        ActKind.Disable => "off",
        ActKind.TapHold => $"{Tap?.Short(hkl) ?? "?"} / {Hold?.Short(hkl) ?? "?"}",
        ActKind.Layer => LayerName.Length > 0 ? LayerName : "Layer",
        ActKind.Open => "open",
        ActKind.Command => "run",
        ActKind.Media => Ops.Short(Op),
        ActKind.Window => Ops.Short(Op),
        ActKind.Lock => "lock",
        ActKind.Text => "text",
        ActKind.Sequence => "keys",
        _ => ""
    };
}
