using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;
using MediaRectangle = System.Windows.Shapes.Rectangle;

namespace Hangshot;

internal sealed partial class TourWindow
{
    // Two photos are dragged off the line, one to each side edge. As the pointer nears an edge that
    // half of the screen lights up, and on release the photo opens there, so the two end up side by
    // side. The line then tucks itself away and the pair holds before the loop restarts.
    private FrameworkElement SideBySideScene()
    {
        const double loop = 9.2;
        var cards = CardFills();
        var canvas = Screen();
        var stage = new Canvas { Width = W, Height = H };
        canvas.Children.Add(stage);
        // Every reset key, at 9.0 to 9.05 s, falls inside Cycle's fade-out from 8.7 to 9.0 s.
        Cycle(stage, loop);

        // The rope and its cards share one layer so they can tuck up together. Its z-index of 1
        // keeps it over the viewers, as the line is topmost over every other window.
        var hanging = new Canvas { Width = W, Height = H };
        Panel.SetZIndex(hanging, 1);
        stage.Children.Add(hanging);
        Line(hanging);
        var (leftCard, _, leftSway) = LooseCard(hanging, cards[1], Slots[0], Tilts[0]);
        LooseCard(hanging, cards[2], Slots[1], Tilts[1]);
        var (rightCard, _, rightSway) = LooseCard(hanging, cards[0], Slots[2], Tilts[2]);

        // Once both photos are open the pointer moves away and the line tucks up. 100 px clears
        // the lowest card edge, about 35 + 60 = 95.
        var tuck = new TranslateTransform();
        hanging.RenderTransform = tuck;
        Anim(tuck, TranslateTransform.YProperty, loop,
             K(0, 0), K(5.8, 0), K(6.2, -100, In), K(9.0, -100), K(9.05, 0), K(loop, 0));

        // The pointer grabs 30 px below a card's top and lets go 16 px in from an edge, a little
        // below mid height. Both carried photos copy these keys through Shift.
        var (grabL, grabR) = (CardTop(Slots[0]) + 30, CardTop(Slots[2]) + 30);
        const double edgeY = 96;
        Frame[] pointerX =
        [
            K(0, 220), K(0.9, Slots[0]), K(1.0, Slots[0]), K(2.2, 16), K(2.6, 16),
            K(3.5, Slots[2]), K(3.6, Slots[2]), K(4.8, W - 16), K(5.2, W - 16), K(6.2, 300), K(loop, 220),
        ];
        Frame[] pointerY =
        [
            K(0, 160), K(0.9, grabL), K(1.0, grabL), K(2.2, edgeY), K(2.6, edgeY),
            K(3.5, grabR), K(3.6, grabR), K(4.8, edgeY), K(5.2, edgeY), K(6.2, 150), K(loop, 160),
        ];
        var (pointer, press) = Pointer(stage);
        Anim(pointer, TranslateTransform.XProperty, loop, pointerX);
        Anim(pointer, TranslateTransform.YProperty, loop, pointerY);
        // Held from 1.0 to 2.5 s for the left photo and from 3.6 to 5.1 s for the right one.
        Press(press, loop, (1.0, 2.5), (3.6, 5.1));

        // One side: grabbed at down, it reaches the edge 1.2 s later and is let go at up.
        void Side(bool left, Brush fill, Canvas card, RotateTransform sway, double tilt, double down, double up)
        {
            var x = left ? 0 : W / 2;

            // The photo on the line dims while its copy is carried, then swings back into place.
            Anim(card, OpacityProperty, loop,
                 K(0, 1), K(down, 1), K(down + 0.05, 0.45), K(up, 0.45), K(up + 0.2, 1), K(loop, 1));
            Swing(sway, loop, up + 0.05, tilt, 5);

            // The copy under the pointer, without its clothespin (index 1, as Card adds the picture
            // first). Offsets of −44 and −30 put the pointer at its centre, 30 px below its top.
            var carried = Card(fill, CardW, CardH);
            carried.Children.RemoveAt(1);
            var carry = new TranslateTransform();
            carried.RenderTransform = carry;
            carried.Opacity = 0;
            Panel.SetZIndex(carried, 90);
            stage.Children.Add(carried);
            Anim(carried, OpacityProperty, loop,
                 K(0, 0), K(down, 0), K(down + 0.05, 0.85), K(up, 0.85), K(up + 0.12, 0), K(loop, 0));
            Anim(carry, TranslateTransform.XProperty, loop, Shift(pointerX, -(CardW / 2)));
            Anim(carry, TranslateTransform.YProperty, loop, Shift(pointerY, -30));

            // The drop preview in SnapZones' colours. It lights 0.9 s into the carry, when the
            // eased pointer is 94 × 0.9375 ≈ 88 px along, about 22 px from the edge: the 5% strip
            // SnapZones watches (440 × 0.05 = 22). It goes on release.
            var preview = new Border
            {
                Width = W / 2 - 10,
                Height = H - 10,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1.5),
                Background = new SolidColorBrush(MediaColor.FromArgb(48, 91, 108, 245)),
                BorderBrush = new SolidColorBrush(MediaColor.FromArgb(176, 91, 108, 245)),
                Opacity = 0,
            };
            Canvas.SetLeft(preview, x + 5);
            Canvas.SetTop(preview, 5);
            Panel.SetZIndex(preview, 2);
            stage.Children.Add(preview);
            Anim(preview, OpacityProperty, loop,
                 K(0, 0), K(down + 0.9, 0), K(down + 1.05, 1), K(up, 1), K(up + 0.15, 0), K(loop, 0));

            // The viewer: a dark window filling the half, with the photo scaled uniformly, so it
            // keeps the card's shape: 200 wide gives 200 × 60 / 88 ≈ 136 tall. It grows from the
            // middle of its half, (110,90), as it opens.
            var viewer = new Grid { Width = W / 2, Height = H, Opacity = 0 };
            viewer.Children.Add(new Border
            {
                Margin = new Thickness(2),
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(MediaColor.FromRgb(28, 28, 30)),
                BorderBrush = new SolidColorBrush(MediaColor.FromArgb(0x40, 0x80, 0x80, 0x80)),
                BorderThickness = new Thickness(1),
            });
            viewer.Children.Add(new MediaRectangle { Width = 200, Height = 200 * CardH / CardW, RadiusX = 3, RadiusY = 3, Fill = fill });
            var open = new ScaleTransform(0.94, 0.94, W / 4, H / 2);
            viewer.RenderTransform = open;
            Canvas.SetLeft(viewer, x);
            stage.Children.Add(viewer);
            Anim(viewer, OpacityProperty, loop,
                 K(0, 0), K(up, 0), K(up + 0.2, 1), K(9.0, 1), K(9.05, 0), K(loop, 0));
            foreach (var prop in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
                Anim(open, prop, loop,
                     K(0, 0.94), K(up, 0.94), K(up + 0.3, 1, Out), K(9.0, 1), K(9.05, 0.94), K(loop, 0.94));
        }
        Side(true, cards[1], leftCard, leftSway, Tilts[0], 1.0, 2.5);
        Side(false, cards[0], rightCard, rightSway, Tilts[2], 3.6, 5.1);

        return canvas;
    }
}
