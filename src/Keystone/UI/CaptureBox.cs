using System.Windows;
using System.Windows.Controls;
using Keystone.Core;

namespace Keystone.Ui;

/// <summary>
/// A button that, when clicked, listens for the next key chord and shows it.
/// </summary>
public sealed class CaptureBox : Button
{
    private Chord? _value;
    private bool _listening;

    /// <summary>Whether held modifiers become part of the chord; false for fields that take a single key.</summary>
    public bool AllowModifiers { get; set; } = true;

    /// <summary>What to show when no key is set.</summary>
    public string Placeholder { get; set { field = value; Show(); } } = "Click, then press the key";

    public CaptureBox(double width = 250)
    {
        Style = (Style)Application.Current.FindResource("Ghost");
        Width = width;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        Focusable = true;
        Click += (_, _) => Listen();
        Unloaded += (_, _) => { if (_listening) KeyCapture.CancelAll(); };
        Show();
    }

    /// <summary>The captured chord, or null if none has been set.</summary>
    public Chord? Value
    {
        get => _value;
        set { _value = value is { Code: > 0 } ? value : null; Show(); }
    }

    /// <summary>Fires when the value changes by capture.</summary>
    public event Action? Changed;

    private void Listen()
    {
        if (_listening) { KeyCapture.CancelAll(); return; }

        _listening = true;
        Show();
        KeyCapture.Start(chord =>
        {
            _listening = false;
            if (chord is not null)
            {
                _value = chord;
                Show();
                Changed?.Invoke();
            }
            else Show();            // cancelled or gave up
        }, AllowModifiers);
    }

    private void Show()
    {
        Content = _listening
            ? "Press the key now…  (click to cancel)"
            : _value is { } v ? v.Text(Keys.CurrentLayout()) : Placeholder;
        Foreground = _listening ? Kit.Accent : _value is not null ? Kit.Fg : Kit.Faint;
        FontWeight = _value is not null && !_listening ? FontWeights.SemiBold : FontWeights.Normal;
    }
}
