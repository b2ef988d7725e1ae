/*
 * Builds a staged fake desktop scene out of borderless, topmost windows. DemoStage draws a
 * gradient wallpaper, a note card and a taskbar sized to one screen. FakePointer keeps a hot spot
 * in `at` and moves its arrow overlay there on each FrameLoop tick, completing a task when the
 * glide ends, so callers can await each beat in turn. DemoSelection dims the screen outside a
 * rectangle given in pixel corners. KeyToast shows a row of keycaps for a set time. Sizes are
 * built in layout units, while windows are placed in pixels by multiplying or dividing by a
 * screen's Scale.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Hangshot;

/// <summary>The desktop our fake apps live on: a wallpaper the recorder picks up, and a note
/// with lines already in it for the pointer to select.</summary>
sealed class DemoStage : Window
{
    /// <summary>
    /// Kept for ShowQuietly, which places the window at this screen's pixel Bounds.
    /// </summary>
    readonly Screen screen;
    /// <summary>
    /// Starts at zero width; only Typing animates it.
    /// </summary>
    readonly Border progress;
    /// <summary>
    /// Starts fully transparent and stays at the canvas origin; Heartbeat animates its opacity.
    /// </summary>
    readonly Rectangle heartbeat = new() { Width = 2, Height = 2, Fill = Brushes.Black, Opacity = 0 };

    public DemoStage(Screen screen, bool showcase = false)
    {
        this.screen = screen;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; ShowActivated = false; Topmost = true;

        // The canvas is sized in layout units: pixel bounds divided by scale. For example,
        // 2560×1440 at scale 2 gives a 1280×720 canvas.
        double w = screen.Bounds.Width / screen.Scale, h = screen.Bounds.Height / screen.Scale;
        var bg = new Canvas { Width = w, Height = h, ClipToBounds = true };
        bg.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
            GradientStops = { new(Color.FromRgb(196, 206, 255), 0), new(Color.FromRgb(230, 216, 246), .5), new(Color.FromRgb(250, 214, 226), 1) }
        };
        // The blob is 70% of the width across and starts at (0.5w, 0.35h). In the 1280×720 case it
        // runs past the right and bottom edges, and ClipToBounds cuts it off.
        var blob = new Ellipse { Width = w * .7, Height = w * .7, Fill = new RadialGradientBrush(Color.FromArgb(144, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)) };
        Canvas.SetLeft(blob, w * .5); Canvas.SetTop(blob, h * .35);
        bg.Children.Add(blob);

        // The note is 56% of the width and 60% of the height, so 716.8 by 432 at 1280×720.
        double nw = w * .56, nh = h * .6;
        var body = new StackPanel { Margin = new Thickness(36, 30, 36, 30) };
        body.Children.Add(new TextBlock
        {
            Text = "Launch plan", FontFamily = Theme.Font, FontSize = 26, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(21, 22, 44)), Margin = new Thickness(0, 0, 0, 18)
        });
        // The opener uses the real note, so its first seconds read as the app, not a cartoon.
        if (showcase)
        {
            (string text, bool head)[] parts =
            [
                ("Ship the new version on October 20, with the tour and the side-by-side view.", false),
                ("Before then", true),
                ("•  Record the walkthrough video", false),
                ("•  Final pass on the settings page", false),
                ("•  Press kit: icon, five screenshots, a one-line pitch", false),
                ("Open questions", true),
                ("Show the line on first launch, or wait for the first capture?", false),
            ];
            foreach (var (text, head) in parts)
                body.Children.Add(new TextBlock
                {
                    Text = text, FontFamily = Theme.Font, FontSize = head ? 17 : 15,
                    FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = new SolidColorBrush(head ? Color.FromRgb(21, 22, 44) : Color.FromRgb(74, 77, 106)),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, head ? 14 : 0, 0, 10)
                });
        }
        else
        {
            // Placeholder lines stand in for text. Each width is a fraction of the text column nw
            // - 72, which is the note width minus both 36-unit margins. At 716.8 wide, .92 gives
            // about 593 units.
            double[] widths = [.92, .84, .7, .88, .6, .8, .5];
            foreach (double f in widths)
                body.Children.Add(new Border
                {
                    Height = 11, Width = (nw - 72) * f, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new(5.5),
                    Background = new SolidColorBrush(Color.FromRgb(225, 227, 240)), Margin = new Thickness(0, 0, 0, 14)
                });
        }

        // Added after the lines, so the progress bar sits under them.
        progress = new Border
        {
            Height = 12, Width = 0, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new(6),
            Margin = new Thickness(0, 10, 0, 0),
            Background = new LinearGradientBrush(Color.FromRgb(91, 108, 245), Color.FromRgb(139, 92, 246), 0)
        };
        body.Children.Add(progress);

        // Three grey dots, indented 16 units, are centred vertically in the 40-unit header strip.
        var dots = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < 3; i++)
            dots.Children.Add(new Ellipse { Width = 11, Height = 11, Fill = new SolidColorBrush(Color.FromRgb(214, 216, 232)), Margin = new Thickness(0, 0, 8, 0) });
        var header = new Border
        {
            Height = 40, BorderBrush = new SolidColorBrush(Color.FromArgb(16, 0, 0, 0)), BorderThickness = new Thickness(0, 0, 0, 1),
            Child = dots
        };
        // The header docks to the top, and the body, as the DockPanel's last child, fills the
        // rest.
        DockPanel.SetDock(header, Dock.Top);

        var note = new Border
        {
            Width = nw, Height = nh, CornerRadius = new(12), Background = new SolidColorBrush(Color.FromArgb(242, 255, 255, 255)),
            Effect = new DropShadowEffect { BlurRadius = 50, ShadowDepth = 18, Direction = 270, Opacity = .3, Color = Color.FromRgb(30, 25, 80) },
            Child = new DockPanel
            {
                Children =
                {
                    header,
                    body
                }
            }
        };
        // Centred horizontally, 20% of the height down from the top.
        Canvas.SetLeft(note, (w - nw) / 2); Canvas.SetTop(note, h * .2);
        bg.Children.Add(note);

        // The desktop's taskbar: three app tiles, the app's icon and a clock.
        var bar = new Grid { Width = w, Height = 48, Background = new SolidColorBrush(Color.FromArgb(216, 243, 243, 250)) };
        // Pinned to the bottom 48 units of the canvas.
        Canvas.SetTop(bar, h - 48);
        var appTiles = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Each pair sets only the red channel of a tile's gradient ends. Green is fixed at 155,
        // and blue runs from 255 to 245.
        foreach ((byte redFrom, byte redTo) in new (byte, byte)[] { (142, 183), (103, 74), (255, 244) })
            appTiles.Children.Add(new Border
            {
                Width = 28, Height = 28, Margin = new Thickness(6, 0, 6, 0), CornerRadius = new(7),
                Background = new LinearGradientBrush(Color.FromRgb(redFrom, 155, 255), Color.FromRgb(redTo, 155, 245), 45)
            });
        bar.Children.Add(appTiles);
        // Added only when AppIcon returns an image. The 90-unit right margin keeps it left of the
        // clock.
        if (InboxDialog.AppIcon() is { } icon)
            bar.Children.Add(new Image { Source = icon, Width = 22, Height = 22, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 90, 0) });
        bar.Children.Add(new TextBlock
        {
            Text = "10:42", FontFamily = Theme.Font, FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(48, 50, 74)), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 24, 0)
        });
        // The showcase stage builds the taskbar but leaves it off the canvas.
        if (!showcase)
            bg.Children.Add(bar);

        // Added last, so it draws above everything else on the canvas.
        bg.Children.Add(heartbeat);
        Content = bg;
    }

    /// <summary>Shows the stage over the whole screen, topmost, without taking focus or a
    /// taskbar button.</summary>
    public void ShowQuietly()
    {
        // EnsureHandle creates the native window before Show, so the extended styles are already
        // set when it first appears.
        nint h = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        // Adds no-activate and tool-window flags to the existing extended style, which keeps the
        // window from taking focus and from getting a taskbar button.
        Native.SetExStyle(h, Native.ExStyle(h) | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
        var b = screen.Bounds;
        // Placed in pixels through SetWindowPos, both before and after Show, rather than through
        // WPF's Left/Top/Width/Height, which are in layout units.
        for (int i = 0; i < 2; i++)
            Native.SetWindowPos(h, Native.HWND_TOPMOST, b.Left, b.Top, b.Width, b.Height, Native.SWP_NOACTIVATE);
        Show();
        for (int i = 0; i < 2; i++)
            Native.SetWindowPos(h, Native.HWND_TOPMOST, b.Left, b.Top, b.Width, b.Height, Native.SWP_NOACTIVATE);
    }

    /// <summary>An invisible pixel whose opacity keeps flickering between 0 and 0.02, so the
    /// stage is never fully static.</summary>
    public void Heartbeat()
    {
        // Opacity goes from 0 to .02 over a quarter second and reverses, so each full cycle takes
        // half a second and repeats until replaced.
        heartbeat.BeginAnimation(OpacityProperty, new DoubleAnimation(0, .02, TimeSpan.FromSeconds(.25))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>
    /// Needs the stage laid out first; while the parent's ActualWidth is still 0, the bar animates
    /// from 0 to 0. Each call restarts the fill from zero.
    /// </summary>
    public void Typing(double seconds)
    {
        // Eased: a constant-rate fill reads as a spinner. The body's ActualWidth already leaves out
        // its 36-unit margins, so the full bar matches the text width, nw - 72.
        progress.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(0, ((FrameworkElement)progress.Parent).ActualWidth, TimeSpan.FromSeconds(seconds)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } });
    }
}

/// <summary>One window-sized, transparent overlay that any faked app draws into; coordinates are
/// layout units, the overlay positions itself back into pixels.</summary>
sealed class FakePointer
{
    /// <summary>
    /// The current hot spot. Place, Click and the glides all read it, and Jump, Trace and Move
    /// write it.
    /// </summary>
    Point at;
    readonly Overlay window = new();
    /// <summary>
    /// Read once from the primary screen when the pointer is created.
    /// </summary>
    readonly double k = Screen.Primary().Scale;
    /// <summary>
    /// Shared with the arrow, so Press and Release resize it in place.
    /// </summary>
    readonly ScaleTransform press = new(1, 1);

    public FakePointer()
    {
        // The arrow's tip is at (1,1). With no RenderTransformOrigin, `press` scales about the
        // element's top-left, so the tip barely moves during a press.
        var arrow = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 1,1 L 1,21 L 5.8,16.4 L 9.2,24 L 12.5,22.6 L 9.1,15.2 L 15.6,15.2 Z"),
            Fill = Brushes.White, Stroke = Brushes.Black, StrokeThickness = 1.3, StrokeLineJoin = PenLineJoin.Round,
            Effect = new DropShadowEffect { BlurRadius = 5, ShadowDepth = 2, Direction = 270, Opacity = .35 },
            RenderTransform = press
        };
        // Canvas.
        window.Content = new Canvas { Children = { arrow } };
    }

    /// <summary>The pointer's hot spot is its tip: where a click lands, where a line is selected.</summary>
    public void Jump(Point p) { at = p; Place(); window.ShowQuietly(); }

    /// <summary>Lifts to the top without ever taking activation.</summary>
    public void Raise()
    {
        Place();
        Native.SetWindowPos(window.Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
            Native.SWP_NOACTIVATE | Native.SWP_NOSIZE | Native.SWP_NOMOVE);
    }

    /// <summary>
    /// Subtracting 1 puts the window corner just up and left of `at`, near the tip's (1,1) offset.
    /// The 26×32-unit box becomes pixels via k, for example 39×48 at scale 1.5, which leaves room
    /// for the arrow plus its shadow.
    /// </summary>
    void Place() => window.Place((int)at.X - 1, (int)at.Y - 1, (int)(26 * k), (int)(32 * k));
    public void Hide() => window.Hide();
    public void Show() => window.ShowQuietly();

    /// <summary>Moves along a path given as a function of eased progress from 0 to 1.</summary>
    public Task Trace(Func<double, Point> path, double seconds, Action<Point>? along = null)
    {
        // Completed once, when progress reaches 1, so awaiting Trace waits for the whole glide.
        var done = new TaskCompletionSource();
        double elapsed = 0;
        new FrameLoop(dt =>
        {
            elapsed += dt;
            // Progress clamps at 1. For a 0.8-second trace, 0.4 seconds in gives f = 0.5, and
            // `path` receives Ease.InOut of that.
            double f = Math.Min(1, elapsed / seconds);
            at = path(Ease.InOut(f));
            Place();
            along?.Invoke(at);
            // Returning true keeps the FrameLoop ticking. The final tick sets the result and
            // returns false to stop it.
            if (f < 1) return true;
            done.SetResult(); return false;
        }, "demo pointer").Start();
        return done.Task;
    }

    /// <summary>Ease-in-out glide; `along` sees the eased (x, y) so a selection can track it.</summary>
    public Task Move(Point to, double seconds, Action<Point>? along = null)
    {
        // The start point is captured once, so nothing `along` does can move the origin
        // mid-glide.
        var from = at;
        // Same completion pattern as Trace, but the path is a straight line eased with InOutCubic.
        var done = new TaskCompletionSource();
        double elapsed = 0;
        new FrameLoop(dt =>
        {
            elapsed += dt;
            double f = Math.Min(1, elapsed / seconds);
            double e = Ease.InOutCubic(f);
            // Straight-line interpolation by eased progress. From (100,200) to (300,200), e = 0.5
            // gives (200,200).
            at = new Point(from.X + (to.X - from.X) * e, from.Y + (to.Y - from.Y) * e);
            Place();
            // Only the `along` callback is timed, and it is reported to FrameProbe under the
            // drag/select label.
            long start = Stopwatch.GetTimestamp();
            along?.Invoke(at);
            FrameProbe.Work("demo drag/select", Stopwatch.GetElapsedTime(start).TotalMilliseconds);
            if (f < 1) return true;
            done.SetResult(); return false;
        }, "demo pointer").Start();
        return done.Task;
    }

    /// <summary>
    /// Press shrinks the arrow to 86% and holds 90 ms. Release restores full size and waits 60 ms,
    /// so a click lasts about 150 ms.
    /// </summary>
    public async Task Press() { press.ScaleX = press.ScaleY = .86; await Task.Delay(90); }
    public async Task Release() { press.ScaleX = press.ScaleY = 1; await Task.Delay(60); }

    /// <summary>A ring at the hot spot plus a press.</summary>
    public async Task Click()
    {
        // Each click gets its own ring overlay. d is 40 units converted to pixels, and the ring is
        // centred on `at`.
        var ring = new Overlay();
        double k = Screen.Primary().Scale;
        int d = (int)(40 * k);
        var ellipse = new Ellipse
        {
            Width = 40, Height = 40, Stroke = new SolidColorBrush(Color.FromRgb(91, 108, 245)), StrokeThickness = 3,
            RenderTransformOrigin = new Point(.5, .5), RenderTransform = new ScaleTransform(.3, .3)
        };
        ring.Content = ellipse;
        ring.Place((int)at.X - d / 2, (int)at.Y - d / 2, d, d);
        ring.ShowQuietly();
        Place();
        // One animation drives both scale axes, so the ring grows evenly from .3 to 1.4 while its
        // opacity fades from .9 to 0 over the same 0.45 s.
        var grow = new DoubleAnimation(.3, 1.4, TimeSpan.FromSeconds(.45)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        ellipse.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        ellipse.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        ellipse.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.9, 0, TimeSpan.FromSeconds(.45)));
        await Press(); await Release();
        // Closing is scheduled rather than awaited. Click returns after the press and release, and
        // the ring closes half a second later.
        Later.After(.5, ring.Close);
    }

    public void Close() => window.Close();
}

/// <summary>Live selection box for the drag beat: the screen dimmed outside a white frame.</summary>
sealed class DemoSelection
{
    readonly System.Windows.Shapes.Path dim;
    readonly System.Windows.Shapes.Rectangle frame;
    readonly Screen screen;
    readonly Overlay window = new();

    public DemoSelection(Screen screen)
    {
        this.screen = screen;
        double w = screen.Bounds.Width / screen.Scale, h = screen.Bounds.Height / screen.Scale;
        // Until the first Update, the dim covers the whole screen with no hole.
        dim = new System.Windows.Shapes.Path { Fill = new SolidColorBrush(Color.FromArgb(112, 0, 0, 0)), Data = new RectangleGeometry(new Rect(0, 0, w, h)) };
        frame = new System.Windows.Shapes.Rectangle { Stroke = Brushes.White, StrokeThickness = 1.5 };
        window.Content = new Canvas { Width = w, Height = h, Children = { dim, frame } };
        // The window is placed in pixels, while the canvas inside is in layout units.
        window.Place(screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height);
        window.ShowQuietly();
    }

    public void Update(int x0, int y0, int x1, int y1)
    {
        double k = screen.Scale;
        // Takes pixel corners and converts them to canvas units relative to the screen's origin.
        // With Left 0 and k = 2, x0 = 200 and x1 = 600 give Left 100, Width 200. A corner above or
        // left of the start clamps to zero size instead of flipping.
        var r = new Rect((x0 - screen.Bounds.Left) / k, (y0 - screen.Bounds.Top) / k, Math.Max(0, (x1 - x0) / k), Math.Max(0, (y1 - y0) / k));
        var all = new RectangleGeometry(new Rect(0, 0, screen.Bounds.Width / k, screen.Bounds.Height / k));
        // Exclude cuts the selection out of the full-screen rectangle, so only the outside stays
        // dimmed.
        dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude, all, new RectangleGeometry(r));
        // The frame outlines exactly the hole cut in the dim.
        frame.Width = r.Width; frame.Height = r.Height;
        Canvas.SetLeft(frame, r.Left); Canvas.SetTop(frame, r.Top);
    }

    public void Close() => window.Close();
}

/// <summary>The opener's keyboard readout: a bar of keycaps near the bottom of the screen that
/// fades in, stays for a while and fades out.</summary>
static class KeyToast
{
    public static async Task Show(Screen screen, string[] keys, double seconds)
    {
        // One keycap is added per entry of `keys`, in order.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 10, 14, 10) };
        foreach (string key in keys)
            // The darker bottom border gives each key some depth.
            row.Children.Add(new Border
            {
                MinWidth = 46, Padding = new Thickness(12, 8, 12, 10), Margin = new Thickness(4, 0, 4, 0),
                CornerRadius = new(9),
                Background = new LinearGradientBrush(Colors.White, Color.FromRgb(238, 238, 246), 90),
                BorderBrush = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0)), BorderThickness = new Thickness(0, 0, 0, 3),
                Child = new TextBlock
                {
                    Text = key, FontFamily = Theme.Font, FontSize = 18, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(21, 22, 44)), HorizontalAlignment = HorizontalAlignment.Center
                }
            });
        var toast = new Overlay
        {
            Content = new Border
            {
                Child = row, Opacity = 0,
                CornerRadius = new(18), Background = new SolidColorBrush(Color.FromArgb(216, 20, 21, 40))
            },
            SizeToContent = SizeToContent.WidthAndHeight
        };
        // Shown and laid out first, so that SizeToContent has measured the toast before its pixel
        // size is read.
        toast.ShowQuietly(); toast.UpdateLayout();
        double k = screen.Scale;
        // The measured layout size is converted to pixels; 300 units wide at scale 1.5 gives 450.
        int w = (int)(toast.ActualWidth * k), h = (int)(toast.ActualHeight * k);
        // Centred horizontally, with its bottom edge 110 units, in pixels, above the screen's
        // bottom.
        toast.Place(screen.Bounds.Left + (screen.Bounds.Width - w) / 2, screen.Bounds.Bottom - h - (int)(110 * k), w, h);
        var card = (UIElement)toast.Content!;
        // The card fades in over 0.18 s and holds for `seconds`. It then fades out over 0.2 s, and
        // the 220 ms wait lets that fade finish before Close.
        card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(.18)));
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(.2)));
        await Task.Delay(220);
        toast.Close();
    }
}
