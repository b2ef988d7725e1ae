using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Hangshot;

// One card on the line: the photo behind glass, pinned to the rope by a clothespin, springing to
// its slot and swinging from the pin. It is drawn in stage units (card scale 1) with the same
// proportions as CaptureFlight's card, so a flight lands on it exactly: corners of 16, a frame of
// 4, the pin 14 above the top edge. What a card answers to is in PeggedView.Gestures.cs.
internal sealed partial class PeggedView
{
    private const double Radius = 16, Frame = 4;
    // A swing on the pin: a 0.8-second sway (ω = 2π / 0.8 ≈ 7.85) dying out over a few periods,
    // like the tour's landing swing of 7°, -4°, 2.5°, -1°.
    private const double Omega = 2 * Math.PI / 0.8, Damping = 0.2;
    private static readonly Random Rng = new();

    private readonly Line line;
    private readonly LineWindow window;
    private readonly Canvas holder = new();
    private readonly Grid card = new();
    private readonly Rectangle glass = new(), photo = new(), edge = new();
    private readonly Grid cross, copied;
    private readonly ScaleTransform scale = new(), badgeScale = new(), copiedScale = new();
    private readonly RotateTransform rotate = new();
    private readonly TranslateTransform move = new();
    private FrameworkElement? shadow;
    private BitmapSource? shown;
    private bool hovering, hidden;

    // sway: degrees beyond the card's tilt; drop: the entrance fall onto the rope; fade: opacity;
    // lift and press: hover and press, 0 to 1; mark: the copied mark; corner: the cross.
    private readonly Anim sway = new(), drop = new(), fade = new(1), lift = new(), press = new(), mark = new(), corner = new();

    public Pegged Item { get; }
    // The pin's place along the rope.
    public Anim X { get; }
    public UIElement Holder => holder;
    public FrameworkElement Card => card;

    public PeggedView(Pegged item, Line line, LineWindow window, double targetX, bool quietly)
    {
        Item = item;
        this.line = line;
        this.window = window;
        X = new Anim(targetX);

        glass.Fill = Theme.GlassFill();
        glass.RadiusX = glass.RadiusY = Radius;
        edge.Stroke = Theme.GlassEdge;
        edge.StrokeThickness = 1.5;
        edge.RadiusX = edge.RadiusY = Radius;
        photo.Margin = new Thickness(Frame);
        photo.RadiusX = photo.RadiusY = Radius - Frame;
        RenderOptions.SetBitmapScalingMode(photo, BitmapScalingMode.HighQuality);
        card.Children.Add(glass);
        card.Children.Add(photo);
        card.Children.Add(edge);
        if (item.IsVideo) card.Children.Add(CaptureFlight.PlayMark(badgeScale));
        card.Children.Add(copied = CopiedMark());
        card.Children.Add(cross = Cross());
        card.Children.Add(new Clothespin
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -14, 0, 0),
        });
        Show(item.Thumb);

        // The holder's origin is the pin: scaling and turning about it keeps the pin on the rope.
        holder.Children.Add(card);
        holder.RenderTransform = new TransformGroup { Children = { scale, rotate, move } };
        move.X = targetX;

        hidden = item.Hidden || item.Falling;
        if (hidden) fade.Set(0);
        else if (!quietly && !line.HungQuietly(item.Id))
        {
            // Hung without a flight (a drop from a folder, a capture from another tool): it drops
            // onto the rope from 26 above, bounces and swings, like the tour's folder scene.
            fade.Set(0);
            fade.Tween(1, 0.18, Ease.Out);
            drop.Set(-26);
            drop.Spring(0, 0.5, 0.55);
            Swing(6);
        }
        WireGestures();
    }

    // Where the card rests in slot index of count: the rect CaptureFlight flies to, untilted
    // (the flight turns it about the pin itself).
    public Rect RestingCardRect(int index, int count, double stageWidth)
    {
        double x = Layout.X(index, count, stageWidth);
        return new Rect(x - card.Width / 2, Layout.CardTop(x, stageWidth), card.Width, card.Height);
    }

    public void MoveTo(double x)
    {
        // A little overshoot, so the cards making room settle like things on a rope.
        if (X.Target != x) X.Spring(x, 0.42, 0.86);
    }

    public void SetHovering(bool on)
    {
        hovering = on;
        // The card under the pointer draws over its neighbours when the line is crowded.
        Panel.SetZIndex(holder, on ? 1 : 0);
        window.Kick();
    }

    // A gust: a small push on the pin, reaching the cards from left to right in about 0.6 s across
    // a 1920-wide line (x / 3000 seconds), each by its own 1° to 3°.
    public void Breeze()
    {
        if (hidden || line.DraggingId == Item.Id) return;
        Later.After(X.Value / 3000, () =>
        {
            Swing(1 + Rng.NextDouble() * 2);
            window.Kick();
        });
    }

    public bool Step(double dt, double stageWidth)
    {
        bool nowHidden = Item.Hidden || Item.Falling;
        if (nowHidden != hidden)
        {
            hidden = nowHidden;
            // A falling card is drawn by its fall (Line.OnFall), so it goes at once; a landing one
            // takes over from its flight in place, shown at once, and swings on its pin.
            fade.Set(hidden ? 0 : 1);
            if (!hidden) Swing(7);
        }
        // A new picture (saved again in Paint) swings as it is put back.
        if (Item.Thumb != shown)
        {
            Show(Item.Thumb);
            Swing(5);
        }

        bool dragging = line.DraggingId == Item.Id;
        bool pressed = line.PressedId == Item.Id;
        // While dragged, the card stays faint in the slot it will take; the ghost is the photo.
        Aim(fade, hidden ? 0 : dragging ? 0.4 : 1, 0.2);
        Aim(lift, hovering && !dragging ? 1 : 0, 0.25);
        Aim(press, pressed ? 1 : 0, 0.15);
        Aim(mark, line.CopiedId == Item.Id ? 1 : 0, 0.2);
        Aim(corner, hovering && !dragging && !pressed && !hidden ? 1 : 0, 0.15);
        bool moving = X.Step(dt) | sway.Step(dt) | drop.Step(dt) | fade.Step(dt) | lift.Step(dt)
                      | press.Step(dt) | mark.Step(dt) | corner.Step(dt);

        // Sliding along the rope the card trails its pin, 0.008° per unit a second: moving one slot
        // peaks near 1,100 units a second, a lean of 9°, the most it leans.
        double lean = Math.Clamp(X.Velocity * 0.008, -9, 9);
        rotate.Angle = Item.Tilt + sway.Value + lean;
        // Hover lifts it 4% larger; a press sinks it 6% smaller, like the tour's held photo.
        scale.ScaleX = scale.ScaleY = 1 + 0.04 * lift.Value - 0.06 * press.Value;
        move.X = X.Value;
        move.Y = Layout.CardTop(X.Value, stageWidth) + drop.Value;
        holder.Opacity = fade.Value;
        holder.IsHitTestVisible = !hidden;
        copied.Opacity = mark.Value;
        copiedScale.ScaleX = copiedScale.ScaleY = 0.85 + 0.15 * mark.Value;
        cross.Opacity = corner.Value;
        cross.IsHitTestVisible = corner.Target > 0;
        return moving;
    }

    private static void Aim(Anim anim, double target, double response)
    {
        if (anim.Target != target) anim.Spring(target, response, 1);
    }

    // Pushes the card on its pin by about this many degrees; pushes add up, as a gust on a
    // swinging card does.
    private void Swing(double degrees) => sway.Push(degrees * Omega, Omega * Omega, 2 * Damping * Omega);

    private void Show(BitmapSource thumb)
    {
        shown = thumb;
        var size = Layout.PhotoSize(new Size(thumb.PixelWidth, thumb.PixelHeight));
        card.Width = size.Width;
        card.Height = size.Height;
        Canvas.SetLeft(card, -size.Width / 2);
        var brush = new ImageBrush(thumb) { Stretch = Stretch.UniformToFill };
        brush.Freeze();
        photo.Fill = brush;
        // The shadow is made for the card's size, so a picture of another shape gets a new one.
        // The flight's card has the same shadow at 0.24 (its blur and offset scaled as here by the
        // stage): pixels per stage unit are the window's DPI times the card scale.
        if (shadow != null) card.Children.Remove(shadow);
        shadow = Theme.ShadowFor(size.Width, size.Height, Radius, 20, 5, window.Dpi * window.CardScale);
        shadow.Opacity = 0.24;
        shadow.IsHitTestVisible = false;
        card.Children.Insert(0, shadow);
        // The play mark is sized with the card as in the flight: 30% of the shorter side, 22 to 64.
        badgeScale.ScaleX = badgeScale.ScaleY = Math.Clamp(Math.Min(size.Width, size.Height) * 0.3, 22, 64) / 28.0;
    }

    // "Copied", on glass in the middle of the card while Line.CopiedId is this card.
    private Grid CopiedMark()
    {
        var pill = new Grid
        {
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Opacity = 0,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = copiedScale,
        };
        // Radius 13 is half the pill's height.
        pill.Children.Add(Theme.Glass(13, false, 1.2));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new TextBlock
        {
            Text = "\uE73E",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = Theme.Primary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 1, 6, 0),
        });
        row.Children.Add(new TextBlock
        {
            Text = Loc.L("Copied", "Copiada", "Copiée"),
            FontFamily = Theme.Font,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Primary,
            VerticalAlignment = VerticalAlignment.Center,
        });
        pill.Children.Add(row);
        return pill;
    }

    // The cross in the top-left corner, shown while the pointer is on the card: its centre is 14
    // in from the corner (3 + 22 / 2), where the demo clicks it.
    private Grid Cross()
    {
        var button = new Grid
        {
            Width = 22,
            Height = 22,
            Margin = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0,
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
        };
        button.Children.Add(Theme.Glass(0, true, 1.15));
        button.Children.Add(new Path
        {
            Data = Geometry.Parse("M 8,8 L 14,14 M 14,8 L 8,14"),
            Stroke = Theme.Primary,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        });
        return button;
    }
}
