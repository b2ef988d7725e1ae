using System.Windows;
using System.Windows.Media;

namespace Hangshot;

// The clothespin that holds a card to the rope, 12 x 26 at card scale 1: placed 14 above the
// card's top edge (by PeggedView and CaptureFlight), it grips the rope 6 from its top and the card
// with its lower 12. Light grey like the tour's pins, with a metal spring and the slit between its
// two jaws.
internal sealed class Clothespin : FrameworkElement
{
    private static readonly Brush Body = Frozen(new LinearGradientBrush(Color.FromRgb(0xC4, 0xC4, 0xC8), Color.FromRgb(0xF6, 0xF6, 0xF8), 0));
    private static readonly Brush Spring = Frozen(new LinearGradientBrush(Color.FromRgb(0x6C, 0x70, 0x7A), Color.FromRgb(0xA8, 0xAC, 0xB6), 90));
    private static readonly Pen Outline = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0)), 0.8));
    private static readonly Pen Slit = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(0x70, 0, 0, 0)), 0.9));

    public Clothespin()
    {
        Width = 12;
        Height = 26;
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRoundedRectangle(Body, Outline, new Rect(1.5, 0.5, 9, 25), 2.5, 2.5);
        // The spring sits just below the rope (which crosses at 6); the jaws part beneath it.
        dc.DrawRoundedRectangle(Spring, null, new Rect(0.5, 8.5, 11, 3.5), 1.2, 1.2);
        dc.DrawLine(Slit, new Point(6, 13), new Point(6, 25.5));
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
