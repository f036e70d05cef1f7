namespace Keystone.Core;

/// A warning is one plain line a person could act on (legacy warnings,
/// absorbed into spec/keystone.md — server error lines are data, not warnings).
public sealed record Warning(bool Serious, string Text);
