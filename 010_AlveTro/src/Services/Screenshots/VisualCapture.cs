using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlveTro.Services.Screenshots;

/// <summary>
/// Produces the screenshot flavours of the manifest. A view capture renders the window's own
/// visual tree to a PNG (WPF composites only the window's visible content, so other always-on-top
/// windows cannot intrude); a screen capture grabs the window's rectangle off the screen,
/// which shows a window as the operator actually sees it (backdrop blur, effects).
/// Both flavours honour the manifest's redaction and highlight rectangles and crop.
/// </summary>
public static class VisualCapture
{
    /// <summary>WPF's default sans typeface.</summary>
    private const string AnnotationFont = "Segoe UI";

    /// <summary>The redaction label's size at 100% UI scale.</summary>
    private const double RedactionFontSize = 12;

    /// <summary>Highlight outline width at 100% UI scale.</summary>
    private const double HighlightStroke = 3;

    /// <summary>Highlight outline corner radius at 100% UI scale.</summary>
    private const double HighlightRadius = 4;

    /// <summary>The numbered highlight badge's diameter at 100% UI scale.</summary>
    private const double BadgeDiameter = 20;

    /// <summary>The numbered highlight badge's digit size at 100% UI scale.</summary>
    private const double BadgeFontSize = 12;

    /// <summary>
    /// Renders the window to a high-resolution PNG. Pixel coordinates in the PNG are
    /// DIPs * <paramref name="scale"/>, so pen coordinates scale the same way they do on screen.
    /// </summary>
    public static void SaveVisual(Window window, string path, double scale, ScreenshotShot shot)
    {
        var width = (int)Math.Ceiling(window.ActualWidth * scale);
        var height = (int)Math.Ceiling(window.ActualHeight * scale);
        // Rendering at 96 * scale DPI makes one DIP cover scale pixels, so at scale 2 an 800x600
        // window yields a 1600x1200 bitmap while drawing code still works in DIPs.
        var target = new RenderTargetBitmap(width, height, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        target.Render(window);
        BitmapSource output = target;

        if (shot.Redact is { Count: > 0 } || shot.Highlight is { Count: > 0 })
        {
            var visual = new DrawingVisual();
            using (var ctx = visual.RenderOpen())
            {
                // The captured frame is drawn back at its DIP size, not its pixel size, so the
                // overlays below share the window's coordinate space.
                ctx.DrawImage(target, new Rect(0, 0, window.ActualWidth, window.ActualHeight));
                foreach (var r in shot.Redact ?? [])
                {
                    ctx.DrawRectangle(Brush(r.Fill), null, new Rect(r.X, r.Y, r.Width, r.Height));
                    if (string.IsNullOrEmpty(r.Text)) continue;
                    var text = Text(r.Text, RedactionFontSize, Brushes.Black, scale);
                    // The label sits 3 DIPs in from the left edge and is centred vertically on the
                    // redaction box.
                    ctx.DrawText(text, new Point(r.X + 3, r.Y + (r.Height - text.Height) / 2));
                }
                foreach (var h in shot.Highlight ?? [])
                {
                    var pen = Brush(h.Color);
                    ctx.DrawRoundedRectangle(null, new Pen(pen, HighlightStroke), new Rect(h.X, h.Y, h.Width, h.Height), HighlightRadius, HighlightRadius);
                    if (string.IsNullOrEmpty(h.Label)) continue;
                    // The numbered badge is centred on the rectangle's top-left corner.
                    // White ring + white digit keeps it readable over any fill colour.
                    var anchor = new Point(h.X, h.Y);
                    ctx.DrawEllipse(pen, new Pen(Brushes.White, 1.5), anchor, BadgeDiameter / 2, BadgeDiameter / 2);
                    var badge = Text(h.Label, BadgeFontSize, Brushes.White, scale, bold: true);
                    ctx.DrawText(badge, new Point(anchor.X - badge.Width / 2, anchor.Y - badge.Height / 2));
                }
            }
            // The overlay pass is rendered into a second bitmap of the same size and DPI, so the
            // crop rectangle maps the same way whether or not overlays were drawn.
            var withOverlays = new RenderTargetBitmap(width, height, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            withOverlays.Render(visual);
            output = withOverlays;
        }

        // The same scale is passed for both axes because the render DPI is uniform.
        WritePng(Crop(output, shot.Crop, scale, scale), path);
    }

    /// <summary>
    /// Captures the window's rectangle directly off the screen at the monitor's native pixel
    /// density, downscaled to <paramref name="targetHeight"/> when it is positive and smaller.
    /// </summary>
    public static void SaveScreenFrame(Window window, string path, int targetHeight = 0)
    {
        // TransformToDevice gives the monitor's DIP-to-pixel factor; at 150% it is 1.5, so a
        // window at Left 100 starts at screen pixel 150.
        var matrix = (PresentationSource.FromVisual(window)
            ?? throw new InvalidOperationException("The window is not on screen.")).CompositionTarget.TransformToDevice;
        var scaleX = matrix.M11;
        var scaleY = matrix.M22;
        var x = (int)Math.Round(window.Left * scaleX);
        var y = (int)Math.Round(window.Top * scaleY);
        var width = (int)Math.Round(window.ActualWidth * scaleX);
        var height = (int)Math.Round(window.ActualHeight * scaleY);
        // CopyFromScreen copies whatever is on screen in that rectangle, including any window
        // overlapping this one.
        using var bounds = new System.Drawing.Bitmap(width, height);
        using (var graphics = System.Drawing.Graphics.FromImage(bounds))
            graphics.CopyFromScreen(x, y, 0, 0, bounds.Size);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Without a smaller target height, save at native resolution.
        if (targetHeight <= 0 || height <= targetHeight)
        {
            bounds.Save(path, ImageFormat.Png);
            return;
        }

        // Width keeps the aspect ratio: a 1920x1080 frame with target 540 becomes 960x540.
        var scaledWidth = (int)Math.Round(width * ((double)targetHeight / height));
        using var scaled = new System.Drawing.Bitmap(scaledWidth, targetHeight);
        using (var graphics = System.Drawing.Graphics.FromImage(scaled))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.DrawImage(bounds, 0, 0, scaledWidth, targetHeight);
        }
        scaled.Save(path, ImageFormat.Png);
    }

    public static void SaveScreen(Window window, string path, ScreenshotShot shot)
    {
        var matrix = (PresentationSource.FromVisual(window)
            ?? throw new InvalidOperationException("The window is not on screen.")).CompositionTarget.TransformToDevice;
        var scaleX = matrix.M11;
        var scaleY = matrix.M22;
        var x = (int)Math.Round(window.Left * scaleX);
        var y = (int)Math.Round(window.Top * scaleY);
        var width = (int)Math.Round(window.ActualWidth * scaleX);
        var height = (int)Math.Round(window.ActualHeight * scaleY);
        using var bitmap = new System.Drawing.Bitmap(width, height);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(x, y, 0, 0, bitmap.Size);
            // Anti-aliasing is set after the copy, so it affects only the overlays drawn below.
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            foreach (var r in shot.Redact ?? [])
            {
                // Manifest rectangles are in DIPs and are converted to screen pixels with the same
                // factors used for the capture.
                var rect = Scale(r.X, r.Y, r.Width, r.Height, scaleX, scaleY);
                using var fill = new System.Drawing.SolidBrush(System.Drawing.ColorTranslator.FromHtml(r.Fill));
                graphics.FillRectangle(fill, rect);
                if (!string.IsNullOrEmpty(r.Text))
                    using (var font = new System.Drawing.Font(AnnotationFont, (float)(RedactionFontSize * 0.75 * scaleY), System.Drawing.GraphicsUnit.Point))
                        graphics.DrawString(r.Text, font, System.Drawing.Brushes.Black, rect.X + 3 * (float)scaleX, rect.Y + (rect.Height - font.Height) / 2f);
            }
            foreach (var h in shot.Highlight ?? [])
            {
                var rect = Scale(h.X, h.Y, h.Width, h.Height, scaleX, scaleY);
                var pen = System.Drawing.ColorTranslator.FromHtml(h.Color);
                using var pen2 = new System.Drawing.Pen(pen, (float)(HighlightStroke * scaleX));
                // Unlike the rendered capture, this outline has square corners.
                graphics.DrawRectangle(pen2, rect);
                if (string.IsNullOrEmpty(h.Label)) continue;

                // A filled circle centred on the rectangle's top-left corner carrying the label.
                var diameterPx = (float)(BadgeDiameter * scaleX);
                // The circle's bounding box is offset by half the diameter so it is centred on the
                // highlight's top-left corner.
                var circle = new System.Drawing.RectangleF(rect.X - diameterPx / 2f, rect.Y - diameterPx / 2f, diameterPx, diameterPx);
                using var fillBrush = new System.Drawing.SolidBrush(pen);
                using var ringPen = new System.Drawing.Pen(System.Drawing.Color.White, 1.5f * (float)scaleX);
                graphics.FillEllipse(fillBrush, circle);
                graphics.DrawEllipse(ringPen, circle);
                using var font = new System.Drawing.Font(AnnotationFont, (float)(BadgeFontSize * 0.75 * scaleY), System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
                using var format = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                graphics.DrawString(h.Label, font, System.Drawing.Brushes.White, circle, format);
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (shot.Crop is null)
        {
            bitmap.Save(path, ImageFormat.Png);
            return;
        }
        // Crop coordinates are in DIPs and are scaled to device pixels before clamping.
        var cropRect = ClampToBitmap(Scale(shot.Crop.X, shot.Crop.Y, shot.Crop.Width, shot.Crop.Height, scaleX, scaleY), bitmap.Width, bitmap.Height);
        using var cropped = bitmap.Clone(cropRect, bitmap.PixelFormat);
        cropped.Save(path, ImageFormat.Png);
    }

    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// The last argument is pixels per DIP, so text is laid out for the render scale.
    /// </summary>
    private static FormattedText Text(string text, double size, Brush brush, double scale, bool bold = false) =>
        new(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(AnnotationFont), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, brush, scale);

    /// <summary>
    /// Each value is rounded separately, so a scaled right edge can be off by one pixel from the
    /// scaled left edge plus width.
    /// </summary>
    private static System.Drawing.Rectangle Scale(int x, int y, int width, int height, double sx, double sy) =>
        new((int)Math.Round(x * sx), (int)Math.Round(y * sy), (int)Math.Round(width * sx), (int)Math.Round(height * sy));

    private static BitmapSource Crop(BitmapSource source, ScreenshotCrop? crop, double scaleX, double scaleY)
    {
        if (crop is null) return source;
        var rect = ClampToBitmap(Scale(crop.X, crop.Y, crop.Width, crop.Height, scaleX, scaleY), source.PixelWidth, source.PixelHeight);
        return new CroppedBitmap(source, new Int32Rect(rect.X, rect.Y, rect.Width, rect.Height));
    }

    private static System.Drawing.Rectangle ClampToBitmap(System.Drawing.Rectangle r, int maxWidth, int maxHeight)
    {
        // Empty or out-of-bounds crop rectangles are rejected by the bitmap APIs.
        // Clamp into bounds and keep at least one pixel.
        var x = Math.Clamp(r.X, 0, Math.Max(0, maxWidth - 1));
        var y = Math.Clamp(r.Y, 0, Math.Max(0, maxHeight - 1));
        // Width is clamped to what remains to the right of x, so the rectangle never extends past
        // the bitmap. The minimum of one still holds because x is at most maxWidth - 1.
        var width = Math.Clamp(r.Width, 1, maxWidth - x);
        var height = Math.Clamp(r.Height, 1, maxHeight - y);
        return new System.Drawing.Rectangle(x, y, width, height);
    }

    private static void WritePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The output directory is created when missing; GetDirectoryName returns null for a bare
        // root, which the null-forgiving operator does not guard against.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
