/*
 * Shows a centered overlay window with a title, a row of color dots, the image loaded from path
 * fitted into a box, and a polyline drawn over it. Callers pass screen-pixel points to Ink, which
 * turns them into canvas units. PictureCenter and CircleSize go the other way, from canvas units
 * to screen pixels. Save redraws the image at full resolution together with the stroke, scaled
 * from canvas units to image pixels, and writes the result as a PNG over the file at path.
 */
namespace Hangshot;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

/// <summary>
/// The tour's Paint window: titlebar, tools and the demo picture on the desktop.
/// Ink strokes are kept in picture pixels and baked in when the tour saves.
/// </summary>
internal sealed class DemoPaint
{
    private readonly Overlay window = new();
    private readonly Screen screen;
    private readonly string path;
    private readonly BitmapSource image;
    /// <summary>
    /// Rectangle the image fills on the canvas, in device-independent units, after fitting it to
    /// the box while keeping its aspect ratio.
    /// </summary>
    private readonly Rect picture;
    /// <summary>
    /// The polyline's points are in canvas units, so it sits directly over the image on screen.
    /// </summary>
    private readonly Polyline ink = new()
    {
        Stroke = new SolidColorBrush(Color.FromRgb(0xE5, 0x38, 0x3B)), StrokeThickness = 5,
        StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
    };

    private readonly double left;
    private readonly double top;

    public DemoPaint(Screen screen, string path)
    {
        this.screen = screen;
        this.path = path;
        image = Images.Full(path);
        var k = screen.Scale;
        // The window is half the screen width wide, 0.68 of that tall, centered, and raised by 10
        // units.
        var width = screen.Bounds.Width / k * .5;
        var height = width * .68;
        left = (screen.Bounds.Width / k - width) / 2;
        top = (screen.Bounds.Height / k - height) / 2 - 10;

        // Inset 18 on the left, right and bottom, and 58 from the top to leave room for the title
        // and the dots.
        var box = new Rect(18, 58, width - 36, height - 76);
        var ratio = (double)image.PixelWidth / image.PixelHeight;
        // room is the fitted width: the box width, or the width the box height allows, whichever
        // is smaller; for a 600 by 300 box and a 1600 by 1000 image (ratio 1.6) it is min(600,
        // 480) = 480, so fit = 300 and the picture is centered with 60 on each side.
        var room = Math.Min(box.Width, box.Height * ratio);
        var fit = room / ratio;
        picture = new Rect(box.Left + (box.Width - room) / 2, box.Top + (box.Height - fit) / 2, room, fit);

        var canvas = new Canvas { Width = width, Height = height };
        var pane = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(10),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(38, 0, 0, 0)),
            BorderThickness = new Thickness(1),
        };
        canvas.Children.Add(Theme.WithShadow(pane, 40, 14, .28));

        var title = new TextBlock
        {
            Text = System.IO.Path.GetFileName(path) + " - Paint",
            FontFamily = Theme.Font,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x30, 0x32, 0x4A)),
        };
        Canvas.SetLeft(title, 18);
        Canvas.SetTop(title, 14);
        canvas.Children.Add(title);

        var tools = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var color in new uint[] { 0xE5383B, 0x15162C, 0x5B6CF5, 0x3CB371, 0xF2B72E })
            tools.Children.Add(new Ellipse
            {
                Width = 16, Height = 16, Fill = new SolidColorBrush(Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color)),
                Margin = new Thickness(0, 0, 8, 0),
            });
        // Right-aligned by assuming a 120-unit row: five 16-wide dots each followed by an 8-unit
        // margin.
        Canvas.SetLeft(tools, width - 18 - 120);
        Canvas.SetTop(tools, 14);
        canvas.Children.Add(tools);

        var view = new Image
        {
            Source = image, Width = picture.Width, Height = picture.Height, Stretch = Stretch.Fill,
        };
        RenderOptions.SetBitmapScalingMode(view, BitmapScalingMode.HighQuality);
        Canvas.SetLeft(view, picture.Left);
        Canvas.SetTop(view, picture.Top);
        canvas.Children.Add(view);
        // Added after the image so the stroke draws on top of it.
        canvas.Children.Add(ink);

        window.Content = canvas;
        window.Place(screen.Bounds.Left + (int)(left * k), screen.Bounds.Top + (int)(top * k),
            (int)Math.Ceiling(width * k), (int)Math.Ceiling(height * k));
        window.ShowQuietly();
    }

    private double K => screen.Scale;

    /// <summary>
    /// The picture's center in screen pixels.
    /// </summary>
    public Point PictureCenter =>
        new(screen.Bounds.Left + (left + picture.Left + picture.Width / 2) * K,
            screen.Bounds.Top + (top + picture.Top + picture.Height / 2) * K);

    /// <summary>
    /// One fifth of the picture as a ring size in screen pixels.
    /// </summary>
    public (double width, double height) CircleSize => (picture.Width * .2 * K, picture.Height * .2 * K);

    public void Ink(Point p)
    {
        // Reverses the PictureCenter mapping: subtract the screen origin, divide by the scale,
        // then subtract the window offset to get canvas units.
        ink.Points.Add(new Point((p.X - screen.Bounds.Left) / K - left, (p.Y - screen.Bounds.Top) / K - top));
    }

    public void Save()
    {
        // Image pixels per canvas unit; the fit keeps the aspect ratio, so the same factor also
        // holds for y, e.g. 1600 / 480 ≈ 3.33.
        var scale = image.PixelWidth / picture.Width;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(image, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
            // Scaling the thickness keeps the stroke's width relative to the picture, e.g. 5 units
            // becomes about 16.7 pixels.
            var pen = new Pen(ink.Stroke, ink.StrokeThickness * scale)
            {
                LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
            };
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // Points are shifted to the picture's origin and then scaled; points outside the
                // picture land outside the bitmap and are cut off by its size.
                var points = ink.Points.Select(p => new Point((p.X - picture.Left) * scale, (p.Y - picture.Top) * scale)).ToList();
                // With no points or a single point, no figure is drawn, so the file is rewritten
                // with the image unchanged.
                if (points.Count > 1)
                {
                    context.BeginFigure(points[0], false, false);
                    context.PolyLineTo(points.Skip(1).ToList(), true, true);
                }
            }
            dc.DrawGeometry(null, pen, geometry);
        }
        // At 96 DPI one unit equals one pixel, matching the pixel-sized rectangle used for
        // DrawImage.
        var bitmap = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    public void Close()
    {
        window.Close();
    }
}
