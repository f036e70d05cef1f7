namespace Keystone.Core;

/// A warning is one plain line a person could act on.
public sealed record Warning(bool Serious, string Text);
