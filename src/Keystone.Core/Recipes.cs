namespace Keystone.Core;

/// A ready-made set of rules under a plain-language name.
public sealed record Recipe(
    string Name,
    string Description,
    Func<List<Rule>> Build);

public static class Recipes
{
    /// <summary>
    /// Starts at zero, so the first TempId is -1 and each later one is lower. Interlocked keeps the
    /// values distinct even when recipes are built on several threads at once.
    /// </summary>
    private static long _temp;

    // For rules no database has assigned an Id yet. Counting down keeps them
    // distinct from one another and from any saved rule.
    public static long TempId() => Interlocked.Decrement(ref _temp);

    /// <summary>
    /// toMods comes before fromMods, so callers pass modifiers by name. Both default to zero, which
    /// maps a bare key to a bare key.
    /// </summary>
    private static Rule Remap(int from, int to, int toMods = 0, int fromMods = 0) => new()
    {
        Id = TempId(),
        Trigger = new Chord(from, fromMods),
        Action = Act.ToKey(to, toMods)
    };

    /// <summary>
    /// Each Build is a function rather than a list, so applying a recipe twice yields fresh Rule
    /// objects with fresh temporary Ids.
    /// </summary>
    public static readonly Recipe[] All =
    {
        new("Caps Lock: Esc when tapped, Ctrl when held",
            "The favourite of people who use Esc and Ctrl a lot: both move to the home row. " +
            "Tap Caps Lock for Esc; hold it with another key for Ctrl.",
            () => new List<Rule>
            {
                new()
                {
                    Id = TempId(),
                    Trigger = new Chord(58, 0),     // Caps Lock
                    Action = new Act
                    {
                        Kind = ActKind.TapHold,
                        Tap = Act.ToKey(1),         // Esc
                        Hold = Act.ToKey(29),       // left Ctrl
                    },
                },
            }),

        new("Caps Lock as Esc",
            "Caps Lock becomes a second Esc key. Nothing turns capitals on by accident any more.",
            () => new List<Rule> { Remap(58, 1) }),

        new("Arrow-key layer on Space",
            "Hold Space and press I, J, K, L for Up, Left, Down, Right, with U and O for Home and End. " +
            "Tapping Space still types a space.",
            () =>
            {
                // The hold rule is built first so that its Id exists before the layer rules point
                // at it.
                var hold = new Rule
                {
                    Id = TempId(),
                    Trigger = new Chord(57, 0),     // Space
                    HoldOnOtherKey = false,
                    Action = new Act { Kind = ActKind.Layer, LayerName = "Arrows", Tap = Act.ToKey(57) },
                };

                // I, J, K, L to Up, Left, Down, Right; U and O to Home and End.
                var map = new[]
                {
                    (23, 328), (36, 331), (37, 336), (38, 333),
                    (22, 327), (24, 335),
                };

                var list = new List<Rule> { hold };
                foreach (var (k, v) in map)
                {
                    var r = Remap(k, v);
                    // This ties each remap to the Space layer through the hold rule's temporary
                    // Id, so both must come from the same Build call.
                    r.LayerId = hold.Id;
                    list.Add(r);
                }
                return list;
            }),

        new("Swap Ctrl and Alt",
            "The left Ctrl and left Alt keys change places, as on a Mac keyboard.",
            () => new List<Rule>
            {
                Remap(29, 56),
                Remap(56, 29),
            }),

        new("Windows key off in full-screen apps",
            "While a game or video fills the screen, both Windows keys do nothing, so a stray " +
            "press does not throw you out to the Start menu.",
            () => new List<Rule>
            {
                new() { Id = TempId(), Trigger = new Chord(347, 0), Action = Act.Nothing(), FullScreenOnly = true },
                new() { Id = TempId(), Trigger = new Chord(348, 0), Action = Act.Nothing(), FullScreenOnly = true },
            }),

        new("Mouse side buttons as copy and paste",
            "The Back side button copies (Ctrl+C) and the Forward side button pastes (Ctrl+V).",
            () => new List<Rule>
            {
                Remap(Keys.Mouse.Back, 46, toMods: 1),
                Remap(Keys.Mouse.Forward, 47, toMods: 1),
            }),

        new("Insert key off",
            "The Insert key does nothing, so typing never switches to overwrite by accident.",
            () => new List<Rule> { new() { Id = TempId(), Trigger = new Chord(338, 0), Action = Act.Nothing() } }),

        new("Right Alt as copy",
            "Right Alt sends Ctrl+C.",
            () => new List<Rule> { Remap(312, 46, toMods: 1) }),
    };
}
