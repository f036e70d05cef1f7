namespace Keystone.Core;

/// <summary>The media and window operations an action can perform.</summary>
public static class Ops
{
    public static readonly (string Op, string Title, string Hint)[] Media =
    [
        ("play", "Play or pause", "play"),
        ("next", "Next track", "next"),
        ("prev", "Previous track", "prev"),
        ("stop", "Stop playing", "stop"),
        ("vol+", "Volume up", "vol +"),
        ("vol-", "Volume down", "vol −"),
        ("mute", "Mute or unmute", "mute"),
        ("bright+", "Screen brighter", "bright +"),
        ("bright-", "Screen darker", "bright −"),
    ];

    public static readonly (string Op, string Title, string Hint)[] Window =
    [
        ("min", "Minimise the window", "min"),
        ("max", "Maximise or restore the window", "max"),
        ("close", "Close the window", "close"),
        ("top", "Keep the window on top, or stop", "on top"),
        ("next-monitor", "Move the window to the next screen", "→ screen"),
    ];

    static (string Op, string Title, string Hint)? Find(string op) =>
        Media.Concat(Window).Where(o => o.Op == op).Select(o => ((string, string, string)?)o).FirstOrDefault();

    public static string Label(string op) => Find(op)?.Title ?? "(no action chosen)";

    /// <summary>The few letters shown on a key cap.</summary>
    public static string Short(string op) => Find(op)?.Hint ?? "?";

    /// <summary>Whether holding the key repeats the operation, as volume and brightness keys do.</summary>
    public static bool Repeats(string op) => op is "vol+" or "vol-" or "bright+" or "bright-";
}
