/*
 * Draws five fixed 1600 by 1000 pictures with WPF drawing primitives and saves each one as a PNG.
 * Write walks a table of name and draw-method pairs. Each draw method paints into a fresh
 * DrawingVisual, which is rendered to a 96 DPI bitmap and encoded to "<name>.png" in the given
 * folder. The draw methods share only the canvas size constants and the helpers B and Text, and
 * keep no state between calls, so their order only affects the order of the returned paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Hangshot;

/// <summary>
/// Draws the five showcase pictures: a lake, a piece of code, a chart, a chat, and a website draft.
/// </summary>
internal static class ShowcaseImages
{
    /// <summary>
    /// Canvas size in device-independent units. Rendering at 96 DPI in Write makes it the pixel
    /// size of every bitmap as well.
    /// </summary>
    private const double w = 1600;
    private const double h = 1000;

    /// <summary>
    /// Writes the five images into folder and returns their paths, in the order listed above.
    /// </summary>
    public static List<string> Write(string folder)
    {
        List<string> files = [];
        // The entry name becomes the file name, spaces included, so a second run overwrites the
        // earlier files through File.Create.
        foreach ((string Name, Action<DrawingContext> Draw) in new (string, Action<DrawingContext>)[]
        {
            ("Lake", Lake),
            ("Release notes", Code),
            ("Weekly signups", Chart),
            ("Team chat", Chat),
            ("Homepage draft", Homepage),
        })
        {
            DrawingVisual visual = new();
            // The context must be closed before the bitmap renders the visual, because a
            // DrawingVisual's content is only committed when its context is closed; rendering
            // inside this block would give an empty image.
            using (DrawingContext dc = visual.RenderOpen())
            {
                Draw(dc);
            }

            RenderTargetBitmap bitmap = new((int)w, (int)h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);

            string path = Path.Combine(folder, Name + ".png");
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using FileStream stream = File.Create(path);
            encoder.Save(stream);
            files.Add(path);
        }

        return files;
    }

    /// <summary>
    /// Unpacks a 0xRRGGBB value with shifts and byte casts that keep the low 8 bits. For example,
    /// 0xFFE2A8 gives R=0xFF, G=0xE2, B=0xA8. Bits above 24 are ignored, and alpha defaults to
    /// opaque.
    /// </summary>
    private static SolidColorBrush B(uint rgb, byte a = 255) => new(
        Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    /// <summary>
    /// Draws one unwrapped line whose top-left corner is at (x, y). The font string is a WPF
    /// fallback list, so the first installed family is used. Bold maps to SemiBold, not Bold.
    /// </summary>
    private static void Text(DrawingContext dc, string text, double x, double y, double size,
        Brush brush, string font = "Segoe UI Variable Text, Segoe UI", bool bold = false)
    {
        FormattedText formatted = new(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily(font), FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size,
            brush,
            1d);
        dc.DrawText(formatted, new Point(x, y));
    }

    private static void Lake(DrawingContext dc)
    {
        // Builds a closed, filled outline from the bottom-left corner, across the width every 80
        // units, to the bottom-right corner. That gives 21 peak points at x=0..1600, each between
        // baseY-amp and baseY. The fixed seed draws the same silhouette on every run.
        static Geometry Ridge(double baseY, double amp, int seed)
        {
            StreamGeometry g = new();
            using StreamGeometryContext c = g.Open();
            c.BeginFigure(new Point(0, h), isFilled: true, isClosed: true);
            Random r = new(seed);
            for (double x = 0; x <= w; x += 80)
            {
                c.LineTo(new Point(x, baseY - (r.NextDouble() * amp)), isStroked: true, isSmoothJoin: false);
            }

            c.LineTo(new Point(w, h), isStroked: true, isSmoothJoin: false);
            return g;
        }

        // Angle 90 makes the gradient vertical, running from the first colour at the top to the
        // second at y=620.
        dc.DrawRectangle(
            new LinearGradientBrush(Color.FromRgb(93, 111, 201), Color.FromRgb(246, 166, 139), 90),
            null,
            new Rect(0, 0, w, 620));
        // The sun is drawn before the ridges so the front ridges cover its lower half: the sun
        // spans y 430 to 570, while the first ridge peaks lie between 340 and 500.
        dc.DrawEllipse(B(0xFFE2A8), null, new Point(992, 500), 70, 70);
        dc.DrawGeometry(B(0x6B5BA8), null, Ridge(500, 160, 3));
        dc.DrawGeometry(B(0x47407F), null, Ridge(580, 110, 7));
        // The water is drawn after the ridges and covers everything below y=620, which hides the
        // ridge bases.
        dc.DrawRectangle(
            new LinearGradientBrush(Color.FromRgb(140, 134, 200), Color.FromRgb(58, 53, 110), 90),
            null,
            new Rect(0, 620, w, 380));
        // Each stripe drops 34 lower, shrinks by 12 and shifts right by 6, so it stays centred on
        // x=992 under the sun. For example, stripe 0 spans 902 to 1082 and stripe 8 spans 950 to
        // 1034. Alpha falls from 150 to 38.
        for (int i = 0; i < 9; i++)
        {
            dc.DrawRoundedRectangle(
                B(0xFFE2A8, (byte)(150 - (i * 14))), null,
                new Rect(902 + (i * 6), 650 + (i * 34), 180 - (i * 12), 8), 4, 4);
        }
    }

    private static void Code(DrawingContext dc)
    {
        dc.DrawRectangle(B(0x1B1D2E), null, new Rect(0, 0, w, h));
        dc.DrawRectangle(B(0x15172A), null, new Rect(0, 0, w, 70));
        dc.DrawRoundedRectangle(B(0x1B1D2E), null, new Rect(24, 14, 260, 56), 10, 10);
        Text(dc, "release-notes.md", 48, 26, 24, B(0xD6D8F0));
        Text(dc, "line.ts", 330, 26, 24, B(0x6E7194));

        (string Line, uint Color)[] code =
        [
            ("## Version 1.0", 0x8AB4FF),
            ("", 0),
            ("- Captures fly from where you took them onto the line", 0xD6D8F0),
            ("- Drag two to the screen edges to compare them", 0xD6D8F0),
            ("- Press and hold a capture to mark it up in Paint", 0xD6D8F0),
            ("", 0),
            ("```ts", 0x6E7194),
            ("const line = new Line({ sway: 0.8 });", 0x7EE0C0),
            ("line.hang(capture, { from: area });", 0xFFD27A),
            ("```", 0x6E7194),
        ];
        // Rows are 62 apart starting at y=120, so the tenth row lands at 678. PadLeft(2)
        // right-aligns the numbers 1 to 10. Blank entries get only a number, so their colour value
        // of 0 is never used.
        for (int i = 0; i < code.Length; i++)
        {
            Text(dc, (i + 1).ToString().PadLeft(2), 36, 120 + (i * 62), 26, B(0x4A4D6A), "Cascadia Mono, Consolas");
            if (code[i].Line != "")
            {
                Text(dc, code[i].Line, 110, 120 + (i * 62), 30, B(code[i].Color), "Cascadia Mono, Consolas");
            }
        }
    }

    private static void Chart(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
        Text(dc, "Weekly signups", 90, 70, 52, B(0x15162C), bold: true);
        Text(dc, "+38% since launch week", 92, 140, 30, B(0x2E9E6B));

        double[] bars = [0.34, 0.48, 0.41, 0.82, 0.66, 0.58, 0.72];
        string[] labels = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];
        // Bars and labels must have the same length, because labels is indexed by the bar index.
        for (int i = 0; i < bars.Length; i++)
        {
            // A bar's height is its fraction of a 560-unit maximum, with every bottom at y=880.
            // For example, 0.82 gives 459.2, so the top is at 420.8 and the value label at 376.8.
            // The label shows the fraction times 1500, truncated: 1230.
            double height = 560 * bars[i];
            int x = 110 + (i * 200);
            // Index 3 is drawn in the accent colour. Bars step 200 apart, so the last one spans
            // 1310 to 1430.
            dc.DrawRoundedRectangle(
                i == 3 ? B(0xF472B6) : B(0x5B6CF5), null,
                new Rect(x, 880 - height, 120, height), 16, 16);
            Text(dc, labels[i], x + 30, 900, 26, B(0x6A6D8C));
            Text(dc, ((int)(bars[i] * 1500)).ToString(), x + 24, 880 - height - 44, 26, B(0x4A4D6A));
        }
    }

    private static void Chat(DrawingContext dc)
    {
        dc.DrawRectangle(B(0xF1F2FA), null, new Rect(0, 0, w, h));
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, 110));
        Text(dc, "# design-team", 70, 32, 40, B(0x15162C), bold: true);

        // The body is measured first so the bubble fits it, with 32 units of padding on each side.
        // Own messages sit at w - width - 140, so their right edge is always at 1524. Other
        // messages start at 70 with the sender above. The fixed 84-unit height assumes single-line
        // text.
        void Bubble(double y, string who, string text, bool mine)
        {
            FormattedText body = new(text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI Variable Text, Segoe UI"), 32,
                mine ? Brushes.White : B(0x15162C), 1d);
            double x = mine ? w - body.Width - 140 : 70;
            if (!mine)
            {
                Text(dc, who, x + 6, y - 46, 26, B(0x6A6D8C), bold: true);
            }

            dc.DrawRoundedRectangle(mine ? B(0x5B6CF5) : Brushes.White, null,
                new Rect(x, y, body.Width + 64, 84), 36, 36);
            dc.DrawText(body, new Point(x + 32, y + 22));
        }

        // Messages from others get extra vertical room for the name label drawn 46 above the
        // bubble.
        Bubble(220, "Sara", "Can you send the new header?", mine: false);
        Bubble(360, "", "Dragging it in now", mine: true);
        Bubble(560, "Sara", "Perfect. Ship it", mine: false);
        Bubble(700, "", "Done, it's live", mine: true);
    }

    private static void Homepage(DrawingContext dc)
    {
        dc.DrawRectangle(B(0xFFF8F1), null, new Rect(0, 0, w, h));
        Text(dc, "Bloom", 80, 50, 40, B(0x15162C), bold: true);
        foreach ((string nav, double x) in new (string, double)[] { ("Shop", 980), ("Stories", 1130), ("About", 1310) })
        {
            Text(dc, nav, x, 58, 30, B(0x4A4D6A));
        }

        Text(dc, "Fresh flowers,", 80, 240, 96, B(0x15162C), "Segoe UI Variable Display, Segoe UI", true);
        Text(dc, "every Friday.", 80, 360, 96, B(0xE0567F), "Segoe UI Variable Display, Segoe UI", true);
        Text(dc, "Seasonal bunches from local growers, at your door.", 84, 510, 34, B(0x4A4D6A));

        dc.DrawRoundedRectangle(B(0x15162C), null, new Rect(84, 600, 300, 86), 43, 43);
        Text(dc, "Start a plan", 140, 622, 32, Brushes.White, bold: true);

        dc.DrawEllipse(B(0xFFC9D6), null, new Point(1240, 560), 260, 260);
        // The d and u suffixes make the tuple elements double and uint, matching Point arithmetic
        // and B. The four circles sit around the centre (1240, 560) of the large one.
        foreach ((double dx, double dy, uint color) in new[]
        {
            (-80d, -60d, 0xE0567Fu), (60d, -90d, 0xF2A33Au), (90d, 50d, 0xB35CD6u), (-60d, 80d, 0xF07A9Bu),
        })
        {
            dc.DrawEllipse(B(color), null, new Point(1240 + dx, 560 + dy), 70, 70);
        }
    }
}
