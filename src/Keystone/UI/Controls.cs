using System.Windows.Media;

namespace Keystone.Ui;

/// <summary>A page of the main window.</summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    /// <summary>Whether the page fills the window rather than scrolling.</summary>
    public virtual bool Fills => false;

    /// <summary>The page comes into view.</summary>
    public virtual void Shown() { }

    /// <summary>The page goes out of view.</summary>
    public virtual void Hidden() { }

    /// <summary>The window gains or loses the keyboard while the page is in view.</summary>
    public virtual void Focused(bool front) { }

    /// <summary>Rules, profiles or settings changed while the page is in view.</summary>
    public virtual void DataChanged() => Shown();
}

/// <summary>A drop-down list of labelled values.</summary>
public sealed class Dropdown : ComboBox
{
    bool _setting;

    public event Action? Changed;

    public Dropdown() => SelectionChanged += (_, _) => { if (!_setting) Changed?.Invoke(); };

    public object? Value => (SelectedItem as ComboBoxItem)?.Tag;

    public void SetItems(IEnumerable<(string Text, object Value)> items, object? selected)
    {
        _setting = true;
        Items.Clear();
        foreach (var (text, value) in items)
        {
            var item = new ComboBoxItem { Content = text, Tag = value };
            Items.Add(item);
            if (Equals(value, selected)) SelectedItem = item;
        }
        if (SelectedItem is null && Items.Count > 0) SelectedIndex = 0;
        _setting = false;
    }
}

/// <summary>A plain table of text: columns with their share of the width, one colour per cell.</summary>
public sealed class Table : Grid
{
    readonly (string Title, double Width, bool Wrap)[] _columns;

    public Table(params (string Title, double Width, bool Wrap)[] columns)
    {
        _columns = columns;
        foreach (var c in columns) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
        SetRows([], (_, _) => Kit.Fg, "");
    }

    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush> colour, string empty)
    {
        Children.Clear();
        RowDefinitions.Clear();
        Add(0, _columns.Select(c => c.Title).ToArray(), (_, _) => Kit.Faint, bold: true);
        for (int r = 0; r < rows.Count; r++) Add(r + 1, rows[r], (_, c) => colour(r, c), bold: false);
        if (rows.Count == 0 && empty.Length > 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var none = Kit.T(empty, 12.5, Kit.Faint, italic: true);
            SetRow(none, 1);
            SetColumnSpan(none, Math.Max(1, _columns.Length));
            Children.Add(none);
        }
    }

    void Add(int row, string[] cells, Func<int, int, Brush> colour, bool bold)
    {
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < cells.Length && c < _columns.Length; c++)
        {
            var t = Kit.T(cells[c], 12.5, colour(row, c), bold, _columns[c].Wrap);
            t.Margin = new Thickness(0, 4, 10, 4);
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            SetRow(t, row);
            SetColumn(t, c);
            Children.Add(t);
        }
    }
}
