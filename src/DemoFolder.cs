/*
 * Shows a small overlay window toward the lower right of the screen, with a header and a row of
 * image tiles, and reports in physical screen pixels where the next tile will sit. The constructor
 * works out the layout in device-independent units and places the window once. Tile and NextTile
 * turn that same layout back into screen pixels using the screen's scale, so a caller can aim at
 * NextTile and then call Add, which fills that tile and moves the counter on. Close closes the
 * overlay window.
 */
namespace Hangshot;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

/// <summary>
/// The Pictures window that shows up on the desktop to receive the demo image.
/// </summary>
internal sealed class DemoFolder
{
    /// <summary>
    /// Tile size in device-independent units; the window width below is sized for three of these
    /// side by side.
    /// </summary>
    public static readonly System.Windows.Size TileSize = new(120, 80);

    /// <summary>
    /// Gap is the horizontal space between tiles, Pad the left inset of the header and first tile,
    /// and Head the vertical offset where the tile row begins.
    /// </summary>
    private const double Gap = 26;
    private const double Pad = 22;
    private const double Head = 50;
    private readonly Overlay window = new();
    private readonly Screen screen;
    private readonly Canvas canvas;
    /// <summary>
    /// Window origin in device-independent units relative to the screen bounds; both the window
    /// placement and Tile depend on it.
    /// </summary>
    private readonly double left;
    private readonly double top;
    /// <summary>
    /// Number of tiles added so far, which is also the index of the next tile.
    /// </summary>
    private int count;

    public DemoFolder(Screen screen)
    {
        this.screen = screen;
        // Bounds are in physical pixels, so dividing them by k gives device-independent units, and
        // multiplying by k goes back.
        var k = screen.Scale;
        const double chrome = 44;
        // With the constants this is 44 + 360 + 52 = 456 wide and 50 + 80 + 54 = 184 tall.
        var width = chrome + TileSize.Width * 3 + 52;
        var height = Head + TileSize.Height + 54;
        // Right edge at 93% of the screen width and top at 62% of its height; for a 1920-pixel
        // screen at scale 1.5, left = 1280 * .93 - 456 = 734.4.
        left = screen.Bounds.Width / k * .93 - width;
        top = screen.Bounds.Height / k * .62;

        canvas = new Canvas { Width = width, Height = height };
        var pane = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromRgb(0xFB, 0xFB, 0xFD)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(38, 0, 0, 0)),
            BorderThickness = new Thickness(1),
        };
        canvas.Children.Add(Theme.WithShadow(pane, 40, 14, .28));

        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        head.Children.Add(new TextBlock
        {
            Text = "\uE8B7", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 15,
            Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0xB7, 0x2E)), Margin = new Thickness(0, 1, 8, 0),
        });
        head.Children.Add(new TextBlock
        {
            Text = "Pictures", FontFamily = Theme.Font, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x15, 0x16, 0x2C)),
        });
        Canvas.SetLeft(head, Pad);
        Canvas.SetTop(head, 16);
        canvas.Children.Add(head);

        window.Content = canvas;
        // The position is truncated to whole pixels, while the size is rounded up so the window is
        // never smaller than the scaled canvas.
        window.Place(screen.Bounds.Left + (int)(left * k), screen.Bounds.Top + (int)(top * k),
            (int)Math.Ceiling(width * k), (int)Math.Ceiling(height * k));
        window.ShowQuietly();
    }

    private double TileX(int i)
    {
        // For example, i = 1 gives 22 + 1 * 146 = 168.
        return Pad + i * (TileSize.Width + Gap);
    }

    /// <summary>
    /// A tile's center in screen pixels.
    /// </summary>
    public Point Tile(int i)
    {
        // Adds the window offset, the tile's x and half a tile, then scales to pixels and adds the
        // screen origin; for i = 0, left 734.4 and scale 1.5, x = Left + (734.4 + 22 + 60) * 1.5.
        return new Point(
            screen.Bounds.Left + (left + TileX(i) + TileSize.Width / 2) * screen.Scale,
            screen.Bounds.Top + (top + Head + TileSize.Height / 2) * screen.Scale);
    }

    /// <summary>
    /// Where the next thumbnail lands.
    /// </summary>
    public Point NextTile => Tile(count);

    /// <summary>
    /// Drops a thumbnail into the next tile and pops it in.
    /// </summary>
    public void Add(BitmapSource thumb, string name)
    {
        var tile = new StackPanel { Width = TileSize.Width };
        tile.Children.Add(new Border
        {
            Width = TileSize.Width,
            Height = TileSize.Height,
            CornerRadius = new CornerRadius(6),
            Background = new ImageBrush(thumb) { Stretch = Stretch.UniformToFill },
            BorderBrush = new SolidColorBrush(Color.FromArgb(32, 0, 0, 0)),
            BorderThickness = new Thickness(1),
        });
        tile.Children.Add(new TextBlock
        {
            Text = name, FontFamily = Theme.Font, FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0x30, 0x32, 0x4A)),
            TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        });
        // Uses count before it is incremented, so the tile lands exactly where NextTile pointed.
        Canvas.SetLeft(tile, TileX(count));
        Canvas.SetTop(tile, Head);
        canvas.Children.Add(tile);
        count++;

        // Centers the scale on the image area (60, 40) rather than the whole stack, so the
        // thumbnail grows out from its own middle.
        var scale = new ScaleTransform(.85, .85, TileSize.Width / 2, TileSize.Height / 2);
        tile.RenderTransform = scale;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Both axes animate from .85 up to 1 over a quarter second, while opacity fades in over a
        // slightly shorter 0.2 seconds.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(.25)) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(.25)) { EasingFunction = ease });
        tile.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(.2)));
    }

    public void Close()
    {
        window.Close();
    }
}
