using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using WMedia = System.Windows.Media;

namespace Hangshot;

/// <summary>
/// A capture moving across the screen as a card: it flies from where it was taken to where it
/// hangs, or falls away from where it hung.
/// </summary>
internal sealed class CaptureFlight
{
    /// <summary>Height of the upward arc while the card travels.</summary>
    private const double Arc = 30;

    public const double FlyDuration = 0.65;
    private static readonly List<CaptureFlight> Current = new();
    public static bool InFlight => Current.Count > 0;

    /// <summary>Flies a capture from where it was taken to where it hangs.</summary>
    /// <remarks>
    /// <paramref name="snap"/> holds a white flash for a beat before the move and slows the trip;
    /// <paramref name="video"/> puts the play badge on the card from the start.
    /// </remarks>
    public static void Fly(WMedia.Imaging.BitmapSource image, Native.RECT from, Native.RECT to,
                           double tilt, Screen screen, double scale, Action completion, bool snap = false,
                           bool video = false, Action? shown = null)
    {
        // A snap trip lasts 0.8 seconds against the normal 0.65.
        var flight = new CaptureFlight(image, from, to, tilt, screen, false, snap ? 0.8 : FlyDuration, scale);
        if (snap)
        {
            // The shutter follows the key by a few frames; the pictures arrive as the crack dies.
            flight.hold = 0.28;
            flight.flash.Opacity = 0.85;
        }

        if (video)
            flight.AddBadge();
        flight.completion = completion;
        if (shown != null)
            flight.window.Visible += shown;
        flight.Run();
    }

    /// <summary>
    /// A hanging card let go: it swings further over and drops out of sight while it does.
    /// </summary>
    public static void Fall(WMedia.Imaging.BitmapSource image, Native.RECT card, double tilt,
                            Screen screen, double scale, Action? shown = null)
    {
        // From and to are the same card, because a fall moves from where the card hangs rather
        // than between two places.
        var flight = new CaptureFlight(image, card, card, tilt, screen, true, 0.55, scale);
        if (shown != null)
            flight.window.Visible += shown;
        flight.Run();
    }

    private readonly Overlay window = new();
    private readonly Grid container = new();
    private readonly Rectangle glass = new(), edge = new(), photo = new();
    private readonly Clothespin clip = new();
    private readonly Rectangle flash = new() { Fill = WMedia.Brushes.White, Opacity = 0, IsHitTestVisible = false };
    private Grid badge;
    private readonly WMedia.ScaleTransform badgeScale = new();
    private double hold;
    private readonly WMedia.RotateTransform rotate = new();
    private readonly WMedia.TranslateTransform move = new();
    private readonly Canvas canvas = new();
    private readonly Rect from, to;
    private readonly double tilt;
    private readonly bool falling;
    private readonly double duration;
    private readonly double scale;
    private readonly FrameLoop loop;
    private double elapsed;
    private Action completion = () => { };
    private int closing = -1;
    private bool started;

    private CaptureFlight(WMedia.Imaging.BitmapSource image, Native.RECT fromPx, Native.RECT toPx,
                          double tilt, Screen screen, bool falling, double duration, double scale)
    {
        this.scale = scale;
        loop = new FrameLoop(Tick, falling ? "fall" : "flight");
        clip.LayoutTransform = new WMedia.ScaleTransform(scale, scale);
        this.tilt = tilt;
        this.falling = falling;
        this.duration = duration;
        var area = screen.Bounds;
        var k = screen.Scale;
        // Converts device pixels into DIPs relative to the screen's top-left; with Scale 1.5, a
        // left edge 300 px right of the screen origin becomes 200.
        Rect Px(Native.RECT r) => new((r.Left - area.Left) / k, (r.Top - area.Top) / k,
                                      r.Width / k, r.Height / k);
        from = Px(fromPx);
        to = Px(toPx);

        // The window has to hold the card where it starts and where it ends, with room for the
        // shadow and the swing: the whole drop for a fall, the padded union plus the arc for a flight.
        var enclosing = falling
            ? new Rect(to.Left - to.Height - 40, to.Top - 60, to.Width + 2 * to.Height + 80, 520 + to.Height * 2 + 100)
            : Rect.Union(from, to);
        if (!falling)
            enclosing.Inflate(48, 48);
        // Grows upward by the arc plus room for the clip, which sits 14·scale above the card.
        enclosing.Y -= falling ? 0 : Arc + 26 * scale;
        enclosing.Height += falling ? 0 : Arc + 26 * scale;

        // Clipped to the screen; if nothing is left, the window covers the whole screen so the
        // card still has somewhere to draw.
        enclosing.Intersect(new Rect(0, 0, area.Width / k, area.Height / k));
        if (enclosing.IsEmpty)
            enclosing = new Rect(0, 0, area.Width / k, area.Height / k);
        // The window needs whole pixels at its right and bottom edges, so snap the whole box to
        // the device-pixel grid rather than leaving the card subpixel there.
        var originDevX = (int)Math.Floor(enclosing.X * k);
        var originDevY = (int)Math.Floor(enclosing.Y * k);
        // The canvas is shifted back by the snapped origin, so drawing in screen DIPs lands in the
        // right place inside the window.
        canvas.RenderTransform = new WMedia.TranslateTransform(-originDevX / k, -originDevY / k);
        window.Place(area.Left + originDevX, area.Top + originDevY,
                     (int)Math.Ceiling(enclosing.Right * k) - originDevX,
                     (int)Math.Ceiling(enclosing.Bottom * k) - originDevY);
        window.Content = canvas;

        var ambient = Theme.ShadowFor(to.Width, to.Height, 16 * scale, 20 * scale, 5 * scale, screen.Scale);
        ambient.Opacity = 0.24;
        container.Children.Add(ambient);
        glass.Fill = Theme.GlassFill();
        edge.Stroke = Theme.GlassEdge;
        edge.StrokeThickness = 1.5;
        photo.Fill = new WMedia.ImageBrush(image) { Stretch = WMedia.Stretch.UniformToFill };
        WMedia.RenderOptions.SetBitmapScalingMode(photo, WMedia.BitmapScalingMode.HighQuality);
        clip.HorizontalAlignment = HorizontalAlignment.Center;
        clip.VerticalAlignment = VerticalAlignment.Top;

        container.Children.Add(glass);
        container.Children.Add(photo);
        container.Children.Add(edge);
        container.Children.Add(flash);
        container.Children.Add(clip);
        container.ClipToBounds = false;
        container.RenderTransform = new WMedia.TransformGroup { Children = { rotate, move } };
        canvas.Children.Add(container);
    }

    /// <summary>
    /// The play mark, on the card from the start so nothing pops in once the recording is saved.
    /// </summary>
    private void AddBadge()
    {
        badge = PlayMark(badgeScale);
        // Inserted just below the clip, so the clothespin still draws over the badge.
        container.Children.Insert(container.Children.IndexOf(clip), badge);
    }

    /// <summary>The play mark, 28 px across before <paramref name="scale"/>; a recording's card on the line wears it too.</summary>
    internal static Grid PlayMark(WMedia.ScaleTransform scale)
    {
        var badge = new Grid
        {
            Width = 28,
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        badge.Children.Add(Theme.Glass(0, true, 1.15));
        badge.LayoutTransform = scale;
        badge.Children.Add(new System.Windows.Shapes.Path
        {
            Data = WMedia.Geometry.Parse("M 11,8.5 L 20,14 L 11,19.5 Z"),
            Fill = Theme.Primary,
            Stroke = Theme.Primary,
            StrokeThickness = 1,
            StrokeLineJoin = WMedia.PenLineJoin.Round,
        });
        return badge;
    }

    private void Run()
    {
        // Listed before showing, so InFlight is true for the whole animation including the closing
        // frames.
        Current.Add(this);
        if (falling)
        {
            // First-frame state before the window is visible, so there is no one unswung frame.
            Update(1);
            UpdateFall(0);
        }
        else
            Update(0);
        window.ShowQuietly();

        // The loop starts once the window is shown; the timer is a backstop in case that
        // notification never comes.
        window.Visible += Start;
        // Start ignores a second call, so whichever of the two fires first starts the loop.
        Later.After(0.3, Start);
    }

    private void Start()
    {
        if (started)
            return;
        started = true;
        loop.Start();
    }

    private bool Tick(double dt)
    {
        if (closing >= 0)
        {
            // Keeps ticking while the count runs down from 2 to 0, then closes on the tick after.
            if (closing-- > 0)
                return true;
            Finish();
            return false;
        }

        elapsed += dt;
        // With hold at 0, as it is for every trip but a snap, this branch never runs.
        if (elapsed < hold)
        {
            // Full strength for the beat, gone by the time it has peaked enough to read.
            flash.Opacity = 0.85 * (1.0 - Ease.Out(elapsed / hold));
            return true;
        }
        flash.Opacity = 0;
        // Progress is measured from the end of the hold; for example, 0.6 s into a snap trip gives
        // (0.6 − 0.28) / 0.8 = 0.4.
        var raw = Math.Min(1, (elapsed - hold) / duration);
        if (falling) UpdateFall(raw); else Update(raw);
        if (raw < 1)
            return true;

        // Called once, on the tick where progress reaches 1.
        completion();
        if (falling)
        {
            // The card was never pinned, so there is nothing left to leave empty behind it.
            Finish();
            return false;
        }

        // Closing the instant the card lands can leave a frame of desktop with nothing on it.
        // Give whatever takes over a couple of frames to draw first.
        closing = 2;
        return true;
    }

    private void Finish()
    {
        window.Close();
        Current.Remove(this);
    }

    /// <summary>
    /// The card swings further over, drops and fades out.
    /// </summary>
    private void UpdateFall(double raw)
    {
        // Cubed: it starts slowly, then goes.
        var e = raw * raw * raw;
        // It leans past where it started rather than turning the way it came.
        rotate.Angle = tilt + (tilt * 7 + 20) * e;
        move.X = to.Left + to.Width / 2 - container.Width / 2;
        // Drops 520 DIPs in all, which is the drop height the fall window was sized for.
        move.Y = to.Top + 520 * e;

        container.Opacity = 1 - e;
    }

    private void Update(double raw)
    {
        var k = Ease.InOutCubic(raw);
        double Lerp(double a, double b) => a + (b - a) * k;
        // The glass, edge and clip settle in over part of the trip, so the card is already whole
        // when it lands.
        var settled = Ease.Smooth(k, 0.35, 1);

        var width = Lerp(from.Width, to.Width);
        var height = Lerp(from.Height, to.Height);
        var left = Lerp(from.Left + from.Width / 2, to.Left + to.Width / 2);
        // The arc peaks at the halfway point, 30 DIPs above the straight line, and is zero at both
        // ends.
        var top = Lerp(from.Top, to.Top) - Math.Sin(Math.PI * k) * Arc;
        // The frame grows from 0 to 4·scale as the card arrives.
        var frame = 4 * scale * k;
        var radius = Lerp(0, 16 * scale);

        container.Width = width;
        container.Height = height;
        move.X = left - width / 2;
        move.Y = top;
        rotate.CenterX = width / 2;
        rotate.CenterY = 0;
        rotate.Angle = tilt * k;

        glass.RadiusX = glass.RadiusY = radius;
        glass.Opacity = settled;
        edge.RadiusX = edge.RadiusY = radius;
        edge.Opacity = settled;
        photo.Margin = new Thickness(frame);
        // Reaches the glass edge exactly at the end, so the hand-off is on top of itself.
        photo.RadiusX = photo.RadiusY = Math.Max(0, radius - frame);
        clip.Margin = new Thickness(0, -14 * scale, 0, 0);
        clip.Opacity = settled;

        flash.Margin = photo.Margin;
        flash.RadiusX = flash.RadiusY = photo.RadiusX;

        if (badge != null)
        {
            // Fades in with the glass it sits on.
            badge.Opacity = 0.4 + (1.0 - 0.4) * settled;
            // Sized with the card every frame.
            var dimension = Math.Clamp(Math.Min(width, height) * 0.3, 22, 64);
            badgeScale.ScaleX = badgeScale.ScaleY = dimension / 28.0;
        }
    }
}
