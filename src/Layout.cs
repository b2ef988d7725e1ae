using System.Windows;

namespace Hangshot;

// Where things rest on the line, in stage units: DIPs at card scale 1. The strip is 210 units
// tall (LineWindow), and everything on it hangs below the rope: the rope sags from 14 at its ends
// to 36 in the middle, a card's top is 8 below it, and the tallest card is 124, so a card in the
// middle ends at 36 + 8 + 124 = 168, leaving 42 for its tilt, hover growth and shadow. The hint
// LineWindow centres 34 below the rope's middle, at 70, is shown only while nothing hangs.
internal static class Layout
{
    // A photo fits in 196 x 124 (a 16:9 screenshot is 196 x 110); very thin or tall ones keep at
    // least 64 x 44 so there is something to grab, and are cropped to it.
    private const double MaxWidth = 196, MaxHeight = 124, MinWidth = 64, MinHeight = 44;
    // Cards are 216 apart, the widest card plus a gap of 20, and keep 24 clear of the line's ends.
    private const double Pitch = 216, Edge = 24;
    private const double RopeEnds = 14, Sag = 22, Drop = 8;

    // Slots are centred on the middle of the line, Pitch apart; when more hang than fit, they
    // close up so the outermost still sit half a pitch plus Edge inside the ends. On a 1920-wide
    // stage, 3 cards rest at 744, 960 and 1176; 12 cards are (1920 - 48 - 216) / 11 = 150.5 apart.
    public static double X(int index, int count, double stageWidth)
    {
        double pitch = count > 1 ? Math.Clamp((stageWidth - 2 * Edge - Pitch) / (count - 1), 0, Pitch) : Pitch;
        return stageWidth / 2 + (index - (count - 1) / 2.0) * pitch;
    }

    // How many cards hang at the full spacing: (1920 - 48) / 216 = 8.7, so 8 on a 1920-wide stage.
    public static int Fit(double stageWidth) => Math.Max(1, (int)((stageWidth - 2 * Edge) / Pitch));

    // A parabola through 14 at both ends and 36 in the middle: at a quarter of the way along,
    // 14 + 4 x 22 x 0.25 x 0.75 = 30.5. Rope draws the same curve.
    public static double RopeY(double x, double stageWidth)
    {
        double t = stageWidth > 0 ? x / stageWidth : 0.5;
        return RopeEnds + 4 * Sag * t * (1 - t);
    }

    // The top edge of a card whose pin is at x: the clothespin reaches 14 above the card, so it
    // starts 6 above the rope and grips it.
    public static double CardTop(double x, double stageWidth) => RopeY(x, stageWidth) + Drop;

    // The card for a photo of this many pixels: scaled to fit the box, whatever its resolution, so
    // a 1920 x 1080 and a 3840 x 2160 screenshot hang the same size (196 x 110).
    public static Size PhotoSize(Size pixels)
    {
        // A picture with no size yet (an unreadable frame) hangs as a 16:9 card.
        if (pixels.Width < 1 || pixels.Height < 1) pixels = new Size(16, 9);
        double k = Math.Min(MaxWidth / pixels.Width, MaxHeight / pixels.Height);
        return new Size(Math.Max(MinWidth, pixels.Width * k), Math.Max(MinHeight, pixels.Height * k));
    }
}
