using System.Drawing;
using System.Windows.Forms;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace NorriNia.Tray;

/// <summary>Полноэкранное выделение фрагмента мышью; возвращает прямоугольник в экранных координатах.</summary>
internal sealed class RegionSelectOverlay : Form
{
    private Point _start;
    private Rectangle _current;
    private bool _dragging;

    private RegionSelectOverlay()
    {
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        BackColor = System.Drawing.Color.Black;
        // At 25% black the screen stays visible underneath while selecting.
        Opacity = 0.25;
        Cursor = Cursors.Cross;
        // Key events reach the form first, so Escape always cancels.
        KeyPreview = true;
    }

    public static bool TrySelect(out Rectangle bounds)
    {
        bounds = Rectangle.Empty;
        using var dlg = new RegionSelectOverlay();
        var dr = dlg.ShowDialog();
        // Read after the dialog closes. On OK it already holds screen coordinates.
        var selected = dlg._current;
        // Selections under 2 px in either direction are rejected.
        if (dr != DialogResult.OK || selected.Width < 2 || selected.Height < 2)
        {
            return false;
        }

        bounds = selected;
        return true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }

        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        _dragging = true;
        _start = e.Location;
        _current = new Rectangle(e.Location, System.Drawing.Size.Empty);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _current = Normalize(_start, e.Location);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (!_dragging || e.Button != MouseButtons.Left)
        {
            return;
        }

        _dragging = false;
        _current = Normalize(_start, e.Location);
        if (_current.Width >= 2 && _current.Height >= 2)
        {
            // Converted from client to screen coordinates, only for an accepted selection.
            _current = RectangleToScreen(_current);
            DialogResult = DialogResult.OK;
        }
        else
        {
            // A click or tiny drag closes the whole overlay instead of waiting for another try.
            DialogResult = DialogResult.Cancel;
        }

        Close();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!_dragging || _current.Width <= 0 || _current.Height <= 0)
        {
            return;
        }

        using var pen = new Pen(System.Drawing.Color.FromArgb(55, 98, 123), 2f);
        using var brush = new SolidBrush(System.Drawing.Color.FromArgb(60, 55, 98, 123));
        e.Graphics.FillRectangle(brush, _current);
        e.Graphics.DrawRectangle(pen, _current);
    }

    private static Rectangle Normalize(Point a, Point b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        var w = Math.Abs(a.X - b.X);
        var h = Math.Abs(a.Y - b.Y);
        return new Rectangle(x, y, w, h);
    }
}
