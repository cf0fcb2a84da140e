using System.Drawing;
using System.Windows.Forms;

namespace NorriNia.Tray;

/// <summary>Область закрашивается непрозрачной заливкой только в итоговом изображении — без возможности восстановления.</summary>
internal sealed class ScreenshotRedactWindow : Form
{
    private readonly Bitmap _bitmap;
    private Point _start;
    private Rectangle _current;
    private bool _dragging;
    private byte[]? _resultPng;

    private ScreenshotRedactWindow(Bitmap bitmap)
    {
        _bitmap = bitmap;
        Text = "Закрасить данные";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(247, 249, 250);
        // The window follows the image size plus chrome, clamped to 480–960 by 360–720. Larger
        // images are shrunk by Zoom.
        Width = Math.Min(960, Math.Max(480, bitmap.Width + 40));
        Height = Math.Min(720, Math.Max(360, bitmap.Height + 120));

        var canvas = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = _bitmap,
            Cursor = Cursors.Cross,
        };
        canvas.MouseDown += OnCanvasMouseDown;
        canvas.MouseMove += OnCanvasMouseMove;
        canvas.MouseUp += OnCanvasMouseUp;
        canvas.Paint += OnCanvasPaint;

        var hint = new Label
        {
            Dock = DockStyle.Top,
            Height = 32,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 12, 0),
            Text = "Выделите области для необратимого закрашивания.",
            ForeColor = Color.FromArgb(102, 119, 132),
            Font = new System.Drawing.Font("Segoe UI", 9f),
        };

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 8, 12, 8),
        };
        var ok = new Button
        {
            Text = "Сохранить",
            Width = 120,
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(55, 98, 123),
            ForeColor = Color.White,
            Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
        };
        ok.FlatAppearance.BorderSize = 0;
        ok.Click += (_, _) =>
        {
            using var ms = new MemoryStream();
            _bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            _resultPng = ms.ToArray();
            DialogResult = DialogResult.OK;
            Close();
        };
        var cancel = new Button
        {
            Text = "Отмена",
            Width = 120,
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            DialogResult = DialogResult.Cancel,
        };
        footer.Controls.Add(ok);
        footer.Controls.Add(cancel);

        Controls.Add(canvas);
        Controls.Add(footer);
        Controls.Add(hint);
        AcceptButton = ok;
        CancelButton = cancel;
        // The canvas is kept in Tag so the mouse handlers can reach it.
        Tag = canvas;
    }

    public static bool TryRedact(byte[] sourcePng, out byte[] redactedPng)
    {
        redactedPng = [];
        using var ms = new MemoryStream(sourcePng);
        using var original = new Bitmap(ms);
        // Edits go into this copy; the decoded original is left untouched.
        using var working = new Bitmap(original);
        using var dlg = new ScreenshotRedactWindow(working);
        // Cancel, or closing without Save, leaves _resultPng null, so the result is false with an
        // empty array.
        if (dlg.ShowDialog() != DialogResult.OK || dlg._resultPng is not { Length: > 0 })
        {
            return false;
        }

        redactedPng = dlg._resultPng;
        return true;
    }

    private void OnCanvasMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        _dragging = true;
        _start = e.Location;
        _current = new Rectangle(e.Location, System.Drawing.Size.Empty);
        ((PictureBox)Tag!).Invalidate();
    }

    private void OnCanvasMouseMove(object? sender, MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _current = Normalize(_start, e.Location);
        ((PictureBox)Tag!).Invalidate();
    }

    private void OnCanvasMouseUp(object? sender, MouseEventArgs e)
    {
        if (!_dragging || e.Button != MouseButtons.Left)
        {
            return;
        }

        _dragging = false;
        _current = Normalize(_start, e.Location);
        // Drags under 2 px in either direction count as clicks and paint nothing.
        if (_current.Width >= 2 && _current.Height >= 2)
        {
            ApplyOpaqueRect((PictureBox)Tag!, _current);
        }

        _current = Rectangle.Empty;
        ((PictureBox)Tag!).Invalidate();
    }

    private void OnCanvasPaint(object? sender, PaintEventArgs e)
    {
        if (!_dragging || _current.Width <= 0 || _current.Height <= 0)
        {
            return;
        }

        // The preview is semi-transparent and drawn only on the control. Pixels change on
        // mouse-up.
        using var brush = new SolidBrush(Color.FromArgb(180, 31, 41, 51));
        e.Graphics.FillRectangle(brush, _current);
    }

    private void ApplyOpaqueRect(PictureBox canvas, Rectangle clientRect)
    {
        var disp = GetImageDisplayRectangle(canvas, _bitmap);
        if (disp.Width <= 0 || disp.Height <= 0)
        {
            return;
        }

        // The selection is clipped to the letterboxed image area; bars around the image are
        // ignored.
        var inset = Rectangle.Intersect(clientRect, disp);
        if (inset.Width < 1 || inset.Height < 1)
        {
            return;
        }

        // Example: a 1920×1080 image in a 960×600 canvas shows at (0,30,960,540), so sx = sy = 2.
        // A drag at (100,50) sized 40×20 fills source (200,40,80,40).
        var sx = _bitmap.Width / (double)disp.Width;
        var sy = _bitmap.Height / (double)disp.Height;
        // Start is rounded down and size up. Max(1, …) keeps at least one pixel.
        var src = new Rectangle(
            (int)Math.Floor((inset.Left - disp.Left) * sx),
            (int)Math.Floor((inset.Top - disp.Top) * sy),
            Math.Max(1, (int)Math.Ceiling(inset.Width * sx)),
            Math.Max(1, (int)Math.Ceiling(inset.Height * sy)));
        // Clamp to the bitmap so rounding cannot reach past its edges.
        src.Intersect(new Rectangle(0, 0, _bitmap.Width, _bitmap.Height));
        if (src.Width < 1 || src.Height < 1)
        {
            return;
        }

        using var g = Graphics.FromImage(_bitmap);
        using var fill = new SolidBrush(Color.FromArgb(31, 41, 51));
        g.FillRectangle(fill, src);
        canvas.Image = _bitmap;
    }

    private static Rectangle GetImageDisplayRectangle(PictureBox box, System.Drawing.Image img)
    {
        var cw = box.ClientSize.Width;
        var ch = box.ClientSize.Height;
        if (cw <= 0 || ch <= 0 || img.Width <= 0 || img.Height <= 0)
        {
            return Rectangle.Empty;
        }

        // Mirrors Zoom layout: uniform scale, centred. Example: 1920×1080 in 960×600 gives scale
        // 0.5 and (0,30,960,540).
        var scale = Math.Min(cw / (double)img.Width, ch / (double)img.Height);
        var w = (int)Math.Round(img.Width * scale);
        var h = (int)Math.Round(img.Height * scale);
        var x = (cw - w) / 2;
        var y = (ch - h) / 2;
        return new Rectangle(x, y, w, h);
    }

    private static Rectangle Normalize(Point a, Point b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        return new Rectangle(x, y, Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
    }
}
