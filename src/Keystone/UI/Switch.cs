using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Keystone.Ui;

public sealed class Switch : Border
{
    private bool _on;
    public event Action<bool>? Toggled;

    public bool On
    {
        get => _on;
        set
        {
            _on = value;
            Background = value ? Kit.Accent : Kit.Panel2;
            _knob.Background = value ? (Brush)Application.Current.Resources["OnAccent"] : Kit.Faint;
            _knob.HorizontalAlignment = value ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }
    }

    public Switch(bool on)
    {
        Width = 38; Height = 20; CornerRadius = new CornerRadius(10); Cursor = Cursors.Hand;
        Child = _knob;
        ToolTip = "Switch this rule on or off";
        // Marking the click handled keeps it from bubbling to parent elements, and Toggled fires
        // only on user clicks, never when code assigns On.
        MouseLeftButtonUp += (_, e) => { e.Handled = true; On = !_on; Toggled?.Invoke(_on); };
        // Going through the setter paints the initial colours and knob position without raising
        // Toggled.
        On = on;
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the knob already exists when the
    /// constructor sets On.
    /// </summary>
    private readonly Border _knob = new() { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 3, 0) };
}
