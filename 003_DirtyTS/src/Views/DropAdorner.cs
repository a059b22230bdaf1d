/*
 * Draws a drop marker over an adorned element. Set stores a row rectangle and a zone and asks for
 * a redraw, and OnRender paints a filled, outlined box for Into, or a line with a dot at the row's
 * top or bottom edge.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DirtyTS.Views;

/// <summary>
/// Drop feedback drawn on the tree itself: a box around the row for a drop into it,
/// or a line at the seam for a drop before or after it.
/// </summary>
public sealed class DropAdorner : Adorner
{
    private static Brush Make(Color c)
    {
        var brush = new SolidColorBrush(c);
        // Frozen brushes are read-only and can be shared by every adorner.
        brush.Freeze();
        return brush;
    }

    private static readonly Brush Accent = Make(Color.FromRgb(0x4C, 0x8D, 0xFF));
    private static readonly Brush Fill = Make(Color.FromArgb(0x33, 0x4C, 0x8D, 0xFF));
    private static readonly Pen LinePen = new(Accent, 2);
    private static readonly Pen BoxPen = new(Accent, 1);

    private Rect _row;
    private DropZone _zone;

    public DropAdorner(UIElement adorned) : base(adorned)
    {
        // Keeps the marker from taking mouse and drag events meant for the tree below it.
        IsHitTestVisible = false;
    }

    /// <summary>Point the adorner at a row, or pass <see cref="Rect.Empty"/> with
    /// <see cref="DropZone.None"/> to erase it.</summary>
    public void Set(Rect row, DropZone zone)
    {
        _row = row;
        _zone = zone;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_row.IsEmpty)
        {
            return;
        }

        if (_zone == DropZone.Into)
        {
            // Inset by half a pixel so the one-pixel outline sits inside the row: a row at (0, 20)
            // sized 200×24 gives a box at (0.5, 20.5) sized 199×23.
            var box = new Rect(_row.X + 0.5, _row.Y + 0.5,
                Math.Max(0, _row.Width - 1), Math.Max(0, _row.Height - 1));
            dc.DrawRoundedRectangle(Fill, BoxPen, box, 3, 3);
            return;
        }

        // A line at the seam between two rows: where Before and After meet.
        var y = _zone == DropZone.Before ? _row.Top : _row.Bottom;
        dc.DrawLine(LinePen, new Point(_row.Left + 4, y), new Point(_row.Right - 2, y));
        dc.DrawEllipse(Accent, null, new Point(_row.Left + 4, y), 3.5, 3.5);
    }
}
