using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Hangshot;

// The photo following the pointer through a drag: a card without its pin on a click-through
// overlay, a little see-through like the tour's carried photos. size and hotspot are in DIPs (the
// card's size, and where in it the pointer holds it); the overlay is placed in pixels on whichever
// screen the pointer is on.
internal sealed class DragGhost : IDisposable
{
    // Room around the card for its shadow.
    private const double Pad = 24;

    private readonly Overlay window = new();
    private readonly Size size;
    private readonly Point hotspot;
    private Native.POINT at;
    private bool shown;

    public DragGhost(BitmapSource image, Size size, Point hotspot)
    {
        this.size = size;
        this.hotspot = hotspot;
        // The line's corners (16 on a 196-wide card) in proportion, for a ghost of any size.
        double radius = Math.Min(16, Math.Min(size.Width, size.Height) / 7);
        var card = new Grid
        {
            Width = size.Width,
            Height = size.Height,
            Margin = new Thickness(Pad),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0.88,
        };
        var shadow = Theme.ShadowFor(size.Width, size.Height, radius, 20, 6, Screen.UnderPointer().Scale);
        shadow.Opacity = 0.3;
        card.Children.Add(shadow);
        card.Children.Add(new Rectangle { Fill = Theme.GlassFill(), RadiusX = radius, RadiusY = radius });
        var photo = new Rectangle
        {
            Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill },
            Margin = new Thickness(radius / 4),
            RadiusX = radius * 0.75,
            RadiusY = radius * 0.75,
        };
        RenderOptions.SetBitmapScalingMode(photo, BitmapScalingMode.HighQuality);
        card.Children.Add(photo);
        card.Children.Add(new Rectangle { Stroke = Theme.GlassEdge, StrokeThickness = 1.5, RadiusX = radius, RadiusY = radius });
        window.Content = card;
    }

    public void MoveTo(Native.POINT p)
    {
        if (shown && p.X == at.X && p.Y == at.Y) return;
        at = p;
        // DIPs become the pixels of the screen under the pointer: a 196 x 110 card held at its
        // middle, on a 1.5x screen, is a 366 x 237 window (the card and 24 of room on each side),
        // its left edge 183 px left of the pointer.
        double k = Screen.FromPoint(p).Scale;
        window.Place((int)Math.Round(p.X - (hotspot.X + Pad) * k), (int)Math.Round(p.Y - (hotspot.Y + Pad) * k),
                     (int)Math.Ceiling((size.Width + 2 * Pad) * k), (int)Math.Ceiling((size.Height + 2 * Pad) * k));
        if (shown) return;
        shown = true;
        window.ShowQuietly();
    }

    public void Dispose() => window.Close();
}
