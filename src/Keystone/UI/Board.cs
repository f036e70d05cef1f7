using System.Windows.Input;
using System.Windows.Media;

namespace Keystone.Ui;

/// <summary>The picture of the keyboard and the mouse on the Keyboard page: every key a cap with its
/// name in the current layout and what it is set to, coloured by its <see cref="KeyLook"/>.</summary>
public sealed class Board : Viewbox
{
    const double Unit = 44;
    readonly Canvas _canvas = new();
    readonly Dictionary<int, (Border Cap, TextBlock Result)> _keys = [];
    int _selected;

    /// <summary>A key or button was clicked: its code, or -1 for Fn.</summary>
    public event Action<int>? Picked;

    public Board()
    {
        Child = _canvas;
        Stretch = Stretch.Uniform;
    }

    public int Selected { get => _selected; set { _selected = value; Outline(); } }

    public bool Has(int code) => code == 0 || _keys.ContainsKey(code);

    // Each row: (code, width in keys); 0 is a gap, -1 is Fn.
    static readonly (int Code, double Width)[] Fkeys =
        [(1, 1), (0, 1), (59, 1), (60, 1), (61, 1), (62, 1), (0, .5), (63, 1), (64, 1), (65, 1), (66, 1), (0, .5), (67, 1), (68, 1), (87, 1), (88, 1)];
    static readonly (int, double)[] Digits =
        [(41, 1), (2, 1), (3, 1), (4, 1), (5, 1), (6, 1), (7, 1), (8, 1), (9, 1), (10, 1), (11, 1), (12, 1), (13, 1), (14, 2)];
    static readonly (int, double)[] Top =
        [(15, 1.5), (16, 1), (17, 1), (18, 1), (19, 1), (20, 1), (21, 1), (22, 1), (23, 1), (24, 1), (25, 1), (26, 1), (27, 1), (43, 1.5)];
    static readonly (int, double)[] Home =
        [(58, 1.75), (30, 1), (31, 1), (32, 1), (33, 1), (34, 1), (35, 1), (36, 1), (37, 1), (38, 1), (39, 1), (40, 1), (28, 2.25)];
    static readonly (int, double)[] Bottom = [(44, 1), (45, 1), (46, 1), (47, 1), (48, 1), (49, 1), (50, 1), (51, 1), (52, 1), (53, 1), (54, 2.75)];

    public void Build(bool laptop, bool iso)
    {
        _canvas.Children.Clear();
        _keys.Clear();
        var hkl = Keys.CurrentLayout();
        (int, double)[] shift = iso ? [(42, 1.25), (86, 1)] : [(42, 2.25)];
        (int, double)[] space = laptop
            ? [(29, 1.25), (-1, 1), (347, 1.25), (56, 1.25), (57, 5.25), (312, 1.25), (285, 1.25)]
            : [(29, 1.25), (347, 1.25), (56, 1.25), (57, 6.25), (312, 1.25), (348, 1.25), (349, 1.25), (285, 1.25)];
        Row(hkl, 0, 0, laptop ? [.. Fkeys, (0, .5), (338, 1), (339, 1)] : Fkeys);
        Row(hkl, 0, 1.25, Digits);
        Row(hkl, 0, 2.25, Top);
        Row(hkl, 0, 3.25, Home);
        Row(hkl, 0, 4.25, [.. shift, .. Bottom]);
        Row(hkl, 0, 5.25, space);

        double x = 15.25;
        if (laptop)
        {
            Row(hkl, x, 5.25, [(331, 1)]);
            Key(hkl, 328, x + 1, 5.25, 1, .5);
            Key(hkl, 336, x + 1, 5.75, 1, .5);
            Row(hkl, x + 2, 5.25, [(333, 1)]);
            x += 3.5;
        }
        else
        {
            Row(hkl, x, 0, [(311, 1), (70, 1), (69, 1)]);
            Row(hkl, x, 1.25, [(338, 1), (327, 1), (329, 1)]);
            Row(hkl, x, 2.25, [(339, 1), (335, 1), (337, 1)]);
            Row(hkl, x + 1, 4.25, [(328, 1)]);
            Row(hkl, x, 5.25, [(331, 1), (336, 1), (333, 1)]);
            x += 3.5;
            Row(hkl, x, 1.25, [(325, 1), (309, 1), (55, 1), (74, 1)]);
            Row(hkl, x, 2.25, [(71, 1), (72, 1), (73, 1)]);
            Row(hkl, x, 3.25, [(75, 1), (76, 1), (77, 1)]);
            Row(hkl, x, 4.25, [(79, 1), (80, 1), (81, 1)]);
            Row(hkl, x, 5.25, [(82, 2), (83, 1)]);
            Key(hkl, 78, x + 3, 2.25, 1, 2);
            Key(hkl, 284, x + 3, 4.25, 1, 2);
            x += 4.5;
        }
        Row(hkl, x, 1.25, [(Keys.Mouse.Left, 1.25), (Keys.Mouse.Middle, 1), (Keys.Mouse.Right, 1.25)]);
        Row(hkl, x, 2.25, [(Keys.Mouse.WheelUp, 1.75), (Keys.Mouse.WheelDown, 1.75)]);
        Row(hkl, x, 3.25, [(Keys.Mouse.WheelLeft, 1.75), (Keys.Mouse.WheelRight, 1.75)]);
        Row(hkl, x, 4.25, [(Keys.Mouse.Back, 1.75), (Keys.Mouse.Forward, 1.75)]);
        _canvas.Width = (x + 3.5) * Unit;
        _canvas.Height = 6.25 * Unit;
        Outline();
    }

    void Row(nint hkl, double x, double y, (int Code, double Width)[] keys)
    {
        foreach (var (code, width) in keys)
        {
            if (code != 0) Key(hkl, code, x, y, width, 1);
            x += width;
        }
    }

    void Key(nint hkl, int code, double x, double y, double w, double h)
    {
        var label = Kit.T(code == -1 ? "Fn" : Keys.IsMouse(code) ? Keys.Name(code, hkl) : Keys.Label(code, hkl), 11, Kit.Fg, wrap: true);
        var result = Kit.T("", 10, Kit.Accent, bold: true);
        result.TextTrimming = TextTrimming.CharacterEllipsis;
        var cap = new Border
        {
            Width = w * Unit - 4, Height = h * Unit - 4, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1),
            Padding = new Thickness(4, 2, 3, 2), Cursor = Cursors.Hand, Background = Kit.Panel, BorderBrush = Kit.Line,
            Child = Kit.Stack(0, label, result)
        };
        if (code == -1) cap.Opacity = 0.55;
        cap.MouseLeftButtonUp += (_, e) => { e.Handled = true; Picked?.Invoke(code); };
        Canvas.SetLeft(cap, x * Unit + 2);
        Canvas.SetTop(cap, y * Unit + 2);
        _canvas.Children.Add(cap);
        if (code != -1) _keys[code] = (cap, result);
    }

    /// <summary>Colours every key as the page's legend says: changed, switched off, a layer key, or a rule that is off.</summary>
    public void Paint(Func<int, KeyLook> look)
    {
        foreach (var (code, (cap, result)) in _keys)
        {
            var l = look(code);
            result.Text = l.Result ?? "";
            cap.ToolTip = l.Tip;
            (cap.Background, cap.BorderBrush, result.Foreground) = l.State switch
            {
                KeyLook.Remapped => (Kit.Selected, Kit.Accent, Kit.Accent),
                KeyLook.Off => (Kit.Panel2, Kit.Bad, Kit.Bad),
                KeyLook.LayerKey => (Kit.Accent, Kit.Accent, (Brush)Application.Current.Resources["OnAccent"]),
                _ => ((Brush)Kit.Panel, (Brush)Kit.Line, (Brush)Kit.Faint)
            };
            cap.Opacity = l.State == KeyLook.Dimmed ? 0.6 : 1;
        }
        Outline();
    }

    void Outline()
    {
        foreach (var (code, (cap, _)) in _keys) cap.BorderThickness = new Thickness(code == _selected ? 2.5 : 1);
    }
}
