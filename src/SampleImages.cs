/*
 * Draws four fixed scenes at 1600 by 1000 and saves each as a PNG named after its scene in the
 * given folder, returning the paths in drawing order. Each drawing method receives a
 * DrawingContext plus the width and height, and places its shapes mostly as fractions of them, so
 * the layout follows the canvas size.
 */
namespace Hangshot;

using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// Builds the sample images for the tour.
/// </summary>
internal static class SampleImages
{
    /// <summary>
    /// Sizes are in pixels; because rendering uses 96 DPI, one drawing unit maps to one pixel.
    /// </summary>
    private const int WIDTH = 1600;
    private const int HEIGHT = 1000;

    /// <summary>
    /// Writes all screenshots into the folder and returns them in order.
    /// </summary>
    public static List<string> Write(string folder)
    {
        var paths = new List<string>();
        // The order of this array sets both the drawing order and the order of the returned list.
        foreach (var (name, draw) in new (string name, Action<DrawingContext, double, double> draw)[] {
                     ("Sunset", Sunset), ("Editor", Editor), ("Dashboard", Dashboard), ("Chat", Chat) })
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen()) draw(dc, WIDTH, HEIGHT);
            var bitmap = new RenderTargetBitmap(WIDTH, HEIGHT, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var path = Path.Combine(folder, name + ".png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create replaces any existing file with the same name.
            using (var file = File.Create(path)) encoder.Save(file);
            paths.Add(path);
        }
        return paths;
    }

    private static SolidColorBrush B(uint rgb)
    {
        // Splits a 0xRRGGBB value into its three bytes by shifting and truncating.
        return new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
    }

    private static void Sunset(DrawingContext dc, double w, double h)
    {
        // A 90-degree angle runs the gradient from top to bottom.
        dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(0x7B, 0x5C, 0xD6), Color.FromRgb(0xFF, 0x8A, 0x6B), 90), null,
            new Rect(0, 0, w, h));
        dc.DrawEllipse(B(0xFFE3A3), null, new Point(w * .5, h * .52), h * .13, h * .13);
        // Centered below the bottom edge at 1.25h with a vertical radius of .6h, so only its upper
        // arc shows, starting at .65h.
        dc.DrawEllipse(B(0x43307E), null, new Point(w * .5, h * 1.25), w * .75, h * .6);
    }

    private static void Editor(DrawingContext dc, double w, double h)
    {
        dc.DrawRectangle(B(0x1D1F33), null, new Rect(0, 0, w, h));
        uint[] colors = { 0x7EE0C0, 0xFFD27A, 0x9AB4FF, 0xFF8FA3, 0xC9CCE0, 0x7EE0C0, 0x9AB4FF, 0xFFD27A };
        double[] widths = { .70, .50, .42, .62, .30, .55, .47, .36 };
        int[] indents = { 0, 1, 1, 2, 0, 1, 2, 1 };
        // Each line is a 30-pixel rounded bar; rows step .095h (95 pixels), and each indent level
        // adds 70 pixels, so row 3 starts at x = 128 + 140 = 268.
        for (var i = 0; i < colors.Length; i++)
            dc.DrawRoundedRectangle(B(colors[i]), null,
                new Rect(w * .08 + indents[i] * 70, h * .12 + i * h * .095, w * widths[i], 30), 15, 15);
    }

    private static void Dashboard(DrawingContext dc, double w, double h)
    {
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
        double[] heights = { .32, .55, .42, .80, .64, .50 };
        for (var i = 0; i < heights.Length; i++)
        {
            // Bars share a baseline at .86h; for i = 3, bar = 720 * .80 = 576, so its top is at
            // 860 - 576 = 284, and only that bar gets the second brush.
            var bar = h * .72 * heights[i];
            dc.DrawRoundedRectangle(i == 3 ? B(0xF472B6) : B(0x5B6CF5), null,
                new Rect(w * .10 + i * w * .14, h * .86 - bar, w * .10, bar), 14, 14);
        }
    }

    private static void Chat(DrawingContext dc, double w, double h)
    {
        dc.DrawRectangle(B(0xEEF0FA), null, new Rect(0, 0, w, h));
        // The bubbles alternate sides: the first and third are anchored at .08w on the left, and
        // the middle one ends at .92w on the right.
        dc.DrawRoundedRectangle(Brushes.White, null, new Rect(w * .08, h * .12, w * .55, h * .16), 40, 40);
        dc.DrawRoundedRectangle(B(0x5B6CF5), null, new Rect(w * .42, h * .36, w * .50, h * .16), 40, 40);
        dc.DrawRoundedRectangle(Brushes.White, null, new Rect(w * .08, h * .60, w * .66, h * .16), 40, 40);
    }
}
