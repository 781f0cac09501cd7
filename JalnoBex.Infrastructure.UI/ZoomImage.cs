/*
 * The paint handler clears to the background color, draws an optional one-pixel border, then
 * scales the image to the largest size that fits the client area and centers it. Setting Picture
 * only swaps the reference and repaints, while ReleaseImage also disposes the image it held.
 * Double buffering and ResizeRedraw repaint the whole control after every resize, so the fit is
 * recalculated each time.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// Draws a decoded bitmap scaled into the control while preserving its aspect ratio.
/// </summary>
internal sealed class ZoomImage : Control
{
    private Image? _image;

    public ZoomImage()
    {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.UserPaint,
            true);
        BackColor = Color.White;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowBorder { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Image? Picture
    {
        get => _image;
        set
        {
            // The previous image is not disposed here; the caller keeps ownership of it.
            _image = value;
            Invalidate();
        }
    }

    public void ReleaseImage()
    {
        // The field is cleared before Dispose, so a repaint can never draw the disposed image.
        var old = _image;
        _image = null;
        old?.Dispose();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (ShowBorder)
        {
            using var borderPen = new Pen(SystemColors.ControlDark);
            e.Graphics.DrawRectangle(
                borderPen,
                0,
                0,
                Math.Max(0, Width - 1),
                Math.Max(0, Height - 1));
        }

        // The field is read once, so the whole paint uses a single image reference.
        var image = _image;
        if (image is null || ClientSize.Width < 1 || ClientSize.Height < 1)
            return;

        try
        {
            var imgWidth = image.Width;
            var imgHeight = image.Height;
            if (imgWidth < 1 || imgHeight < 1)
                return;

            // The smaller ratio keeps the whole image visible, e.g. a 400×400 image in a 200×100
            // control gives min(0.5, 0.25) = 0.25, so it is drawn 100×100 at x = 50, y = 0.
            var scale = Math.Min(
                ClientSize.Width / (float)imgWidth,
                ClientSize.Height / (float)imgHeight);
            // Rounding never drops a side below one pixel.
            var scaledWidth = Math.Max(1, (int)(imgWidth * scale));
            var scaledHeight = Math.Max(1, (int)(imgHeight * scale));
            var drawRect = new Rectangle(
                (ClientSize.Width - scaledWidth) / 2,
                (ClientSize.Height - scaledHeight) / 2,
                scaledWidth,
                scaledHeight);
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            e.Graphics.DrawImage(image, drawRect);
        }
        catch (ArgumentException)
        {
        }
    }
}
