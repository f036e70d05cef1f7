namespace Keystone.Ui;

/// <summary>Everything the keyboard view needs to paint one key.</summary>
public sealed record KeyLook(string? Result = null, int State = KeyLook.Plain, string? Tip = null)
{
    public const int Plain = 0, Remapped = 1, Off = 2, LayerKey = 3, Dimmed = 4;
}
