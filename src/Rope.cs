using System.Windows;
using System.Windows.Media;

namespace Hangshot;

// The rope the cards hang from, drawn along Layout.RopeY across the stage. It takes no clicks:
// only the cards do.
internal sealed class Rope : FrameworkElement
{
    // A soft dark line under a grey cord, so it reads on light and dark wallpapers alike.
    private static readonly Pen Shade = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(0x38, 0, 0, 0)), 3.2));
    private static readonly Pen Cord = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(0xD0, 0x8C, 0x8C, 0x94)), 1.6));

    private double width;

    public Rope() => IsHitTestVisible = false;

    public void Update(double stageWidth)
    {
        width = stageWidth;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (width <= 0) return;
        // A quadratic Bézier is exactly Layout's parabola when its control point sits in the
        // middle, twice the sag below the ends: 14 + 2 x 22 = 58 for a curve whose middle is 36.
        double ends = Layout.RopeY(0, width);
        var figure = new PathFigure { StartPoint = new Point(0, ends) };
        figure.Segments.Add(new QuadraticBezierSegment(
            new Point(width / 2, 2 * Layout.RopeY(width / 2, width) - ends), new Point(width, ends), true));
        var geometry = new PathGeometry([figure]);
        geometry.Freeze();
        dc.DrawGeometry(null, Shade, geometry);
        dc.DrawGeometry(null, Cord, geometry);
    }

    private static Pen Frozen(Pen pen)
    {
        pen.StartLineCap = pen.EndLineCap = PenLineCap.Round;
        pen.Freeze();
        return pen;
    }
}
