/*
 * Builds store-listing screenshots. For each Frame entry it loads a capture from the raw folder,
 * crops a fractional region, and composes it onto a 1920x1080 gradient backdrop under a centred
 * title and subtitle, then saves it as a PNG in the output folder. Entries whose capture is
 * missing are skipped without error. A ninth privacy image needs no capture and is written on
 * every call. Render and RenderPrivacy share Backdrop, Centered and the static typefaces and
 * brushes, so every image gets the same background and caption styling, and Save encodes either
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Hangshot;

/// <summary>
/// Screenshots for the store listing (docs/release-store.md): the app in context,
/// framed and captioned, built from one clean capture per shot.
/// </summary>
internal static class StoreFrames
{
    /// <summary>
    /// Store screenshots: each clean 1920x1080 capture zoomed into, with a caption.
    /// </summary>
    public static void Compose(string raw, string output)
    {
        // Crop holds fractions of the capture's size (x, y, width, height), so the table works at
        // any capture resolution; (0, 0, 1, 1) keeps the whole capture.
        foreach (Frame frame in new Frame[]
        {
            new("1-line", "line", new Rect(0.15, 0, 0.7, 0.55), "Every capture, one line away.", "Rest your pointer at the top of the screen and the line comes down."),
            new("2-flight", "flight-3", new Rect(0.12, 0, 0.66, 0.62), "It flies right onto the line.", "Take a screenshot and watch it hang. It's on your clipboard too."),
            new("3-select", "select", new Rect(0.1, 0.1, 0.8, 0.75), "Any area, the whole screen, or a recording.", "Ctrl+Alt+S, Ctrl+Alt+F and Ctrl+Alt+R. Or the Print Screen key."),
            new("4-sides", "sides", new Rect(0, 0, 1, 1), "Compare side by side.", "Drag one capture to each edge of the screen."),
            new("5-markup", "markup", new Rect(0.18, 0.08, 0.64, 0.84), "Mark it up with a press and hold.", "It opens in Paint. Save, and the line updates."),
            new("6-drag", "drag", new Rect(0.04, 0, 0.92, 0.84), "Drag it where it's going.", "Into an app, a folder, or the Recycle Bin. Or along the line to reorder."),
            new("7-record", "record", new Rect(0.12, 0, 0.76, 0.75), "Record your screen, too.", "Encoded on your graphics card, and hung on the line when you stop."),
            new("8-settings", "settings", new Rect(0.26, 0.02, 0.48, 0.96), "Make it yours.", "Shortcuts, the Print Screen key, sounds, light and dark."),
        })
        {
            string source = Path.Combine(raw, frame.Raw + ".png");
            // A missing capture leaves no output file for that entry and raises no exception.
            if (File.Exists(source))
            {
                Save(Render(frame, Load(source)), Path.Combine(output, frame.File + ".png"));
            }
        }

        Save(RenderPrivacy(), Path.Combine(output, "9-private.png"));
    }

    /// <summary>
    /// Output size in pixels. The 96 DPI render targets make device-independent units equal to
    /// pixels.
    /// </summary>
    private const int W = 1920;
    private const int H = 1080;

    private static readonly Typeface Display = new(
        new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface Body = new("Segoe UI Variable Text, Segoe UI");
    private static readonly Brush Ink = Brushes.White;
    private static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(201, 203, 242));

    private static BitmapSource Load(string path)
    {
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad decodes the whole file during EndInit, so the file is not held open after Load
        // returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        return image;
    }

    /// <summary>
    /// Renders one frame: purple gradient backdrop, headline, the crop framed on a rounded plate.
    /// </summary>
    private static BitmapSource Render(Frame f, BitmapSource grab)
    {
        // Fractions become truncated pixel values. For a 1920x1080 capture and the crop (0.15, 0,
        // 0.7, 0.55), this gives x=288, y=0, width=1344 and height=594.
        Int32Rect cropRect = new(
            (int)(f.Crop.X * grab.PixelWidth),
            (int)(f.Crop.Y * grab.PixelHeight),
            (int)(f.Crop.Width * grab.PixelWidth),
            (int)(f.Crop.Height * grab.PixelHeight));
        CroppedBitmap shot = new(grab, cropRect);

        // Fits the crop inside a 1640 by 780 box while keeping its aspect ratio. In the example,
        // min(1640/1344, 780/594) is about 1.220, so the frame is 1640 by 725 at x=140. The top is
        // always at 250, below the captions.
        double scale = Math.Min(1640d / cropRect.Width, 780d / cropRect.Height);
        Rect frame = new(
            (W - (cropRect.Width * scale)) / 2,
            250,
            cropRect.Width * scale,
            cropRect.Height * scale);

        // Children render in the order they are added, so the shadow sits above the backdrop and
        // the screenshot sits on top of both.
        ContainerVisual root = new();

        DrawingVisual backdrop = new();
        using (DrawingContext dc = backdrop.RenderOpen())
        {
            Backdrop(dc);
            Centered(dc, f.Title, Display, 66, Ink, 62);
            Centered(dc, f.Text, Body, 29, Soft, 156);
        }

        root.Children.Add(backdrop);

        // The blur applies to its whole visual, so the shadow gets its own layer to keep the
        // screenshot sharp. Its rectangle is inset 10 on each side and moved down 28, so the
        // shadow shows mostly below the frame.
        DrawingVisual glowLayer = new()
        {
            Effect = new BlurEffect { Radius = 60, KernelType = KernelType.Gaussian },
        };
        using (DrawingContext dc = glowLayer.RenderOpen())
        {
            dc.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromArgb(176, 8, 6, 26)),
                null,
                new Rect(frame.X + 10, frame.Y + 28, frame.Width - 20, frame.Height),
                22,
                22);
        }

        root.Children.Add(glowLayer);

        DrawingVisual shotLayer = new();
        using (DrawingContext dc = shotLayer.RenderOpen())
        {
            // The clip rounds the capture's corners. It is popped before the border is stroked, so
            // the outer half of the 2-unit border is not clipped away.
            RectangleGeometry rounded = new(frame, 22, 22);
            dc.PushClip(rounded);
            dc.DrawImage(shot, frame);
            dc.Pop();
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)), 2), rounded);
        }

        // Requests high-quality resampling because the crop is usually scaled.
        RenderOptions.SetBitmapScalingMode(shotLayer, BitmapScalingMode.HighQuality);
        root.Children.Add(shotLayer);

        RenderTargetBitmap output = new(W, H, 96, 96, PixelFormats.Pbgra32);
        output.Render(root);

        return output;
    }

    /// <summary>
    /// Fills the canvas with a diagonal three-stop gradient, then adds two large translucent radial
    /// glows that fade to transparent at their edges.
    /// </summary>
    private static void Backdrop(DrawingContext dc)
    {
        dc.DrawRectangle(
            new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(28, 26, 69), 0),
                    new GradientStop(Color.FromRgb(45, 35, 107), 0.55),
                    new GradientStop(Color.FromRgb(74, 37, 110), 1),
                },
            },
            null,
            new Rect(0, 0, W, H));

        dc.DrawEllipse(
            new RadialGradientBrush(Color.FromArgb(112, 91, 108, 245), Color.FromArgb(0, 91, 108, 245)),
            null,
            new Point(288, 54),
            820,
            600);
        dc.DrawEllipse(
            new RadialGradientBrush(Color.FromArgb(96, 244, 114, 182), Color.FromArgb(0, 244, 114, 182)),
            null,
            new Point(1766.4, H),
            820,
            600);
    }

    /// <summary>
    /// Centres horizontally using the measured width. y is the top of the text. Text wider than W
    /// gets a negative x and is cut off on both sides.
    /// </summary>
    private static void Centered(
        DrawingContext dc, string text, Typeface face, double size, Brush brush, double y)
    {
        FormattedText formatted = new(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, brush, 1.0);
        dc.DrawText(formatted, new Point((W - formatted.Width) / 2, y));
    }

    /// <summary>
    /// The privacy shot: the icon big, three promises in pills.
    /// </summary>
    private static BitmapSource RenderPrivacy()
    {
        DrawingVisual draw = new();
        using (DrawingContext dc = draw.RenderOpen())
        {
            Backdrop(dc);

            // When no icon is returned, the image is still produced, just without the icon.
            BitmapSource? icon = InboxDialog.AppIcon();
            if (icon != null)
            {
                dc.DrawImage(icon, new Rect(850, 190, 220, 220));
            }

            Centered(dc, "No account. No ads. No network.", Display, 66, Ink, 470);
            Centered(dc, "Hangshot runs entirely on your PC and never connects to the internet.", Body, 30, Soft, 570);
            Centered(dc, "Your screenshots and recordings stay yours.", Body, 30, Soft, 614);

            string[] pills = ["Free", "English, Español, Français", "Windows 10 and 11"];
            double gap = 18;
            // Every pill is measured before drawing so the whole row can be centred.
            List<FormattedText> texts = pills.Select(p => new FormattedText(
                p,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                Body,
                24,
                Ink,
                1.0)).ToList();
            // Each pill is its text width plus 52, which is 26 of padding per side, with 18
            // between pills. Three pills of text widths a, b and c give a + b + c + 156 + 36.
            double total = texts.Sum(t => t.Width + 52) + (gap * (texts.Count - 1));
            double x = (W - total) / 2;

            foreach (FormattedText text in texts)
            {
                Rect pill = new(x, 720, text.Width + 52, 54);
                dc.DrawRoundedRectangle(
                    new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                    new Pen(new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)), 1.5),
                    pill,
                    27,
                    27);
                // Centres the text vertically in the 54-unit pill, whatever its measured height.
                dc.DrawText(text, new Point(x + 26, 720 + ((54 - text.Height) / 2)));
                x += pill.Width + gap;
            }
        }

        RenderTargetBitmap output = new(W, H, 96, 96, PixelFormats.Pbgra32);
        output.Render(draw);
        return output;
    }

    /// <summary>
    /// File.Create overwrites an existing file. The target folder has to exist already.
    /// </summary>
    private static void Save(BitmapSource image, string path)
    {
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// One framed screenshot: the file it lands in, the crop of the clean capture, and its caption.
    /// </summary>
    private sealed record Frame(string File, string Raw, Rect Crop, string Title, string Text);
}
