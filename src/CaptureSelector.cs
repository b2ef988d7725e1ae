/*
 * Lets the user pick a screen rectangle over frozen screenshots. Every screen is grabbed first,
 * and then one borderless top-most Pane per screen shows that screen's image under a dimming
 * shade. A drag on a pane yields a rectangle in desktop pixels, and a plain click yields that
 * whole screen. Esc, a right-click or focus leaving every pane cancels. All exits go through
 * Finish, which runs once, closes every pane, clears the static active instance and only then
 * calls the Picked callback with the pane's frozen image.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Hangshot;

/// <summary>"Clean Shot"-like area selector: freeze every screen, frame what you want, done. Esc cancels.</summary>
internal sealed class CaptureSelector
{
    /// <summary>
    /// Receives the chosen screen, the area in desktop pixel coordinates and the image frozen when
    /// the selector opened; cancelling never calls it.
    /// </summary>
    public delegate void Picked(Screen screen, Native.RECT area, BitmapSource? frozen);

    /// <summary>
    /// The open selector, if any; Pick ignores requests while it is set, and Finish clears it.
    /// </summary>
    static CaptureSelector? active;
    readonly Picked picked;
    /// <summary>
    /// Set by the first Finish so that later exits do nothing, including the deferred Deactivated
    /// checks that closing the panes schedules.
    /// </summary>
    bool done;
    readonly List<Pane> panes = new();
    readonly HotKey escape;
    const uint VK_ESCAPE = 0x1B;

    public static void Pick(bool forRecording, Picked picked)
    {
        // A second request while a selector is open is dropped, so only the first caller's
        // callback can fire.
        if (active != null) return;
        active = new CaptureSelector(forRecording, picked);
    }

    CaptureSelector(bool forRecording, Picked picked)
    {
        this.picked = picked;
        var shots = new List<(Screen Screen, BitmapSource Image)>();
        // Every screen is grabbed before any pane opens, so no overlay can appear in the frozen
        // images.
        foreach (var screen in Screen.All()) shots.Add((screen, ScreenGrab.Grab(screen.Bounds)));
        foreach (var (screen, image) in shots) panes.Add(new Pane(this, screen, image, forRecording));
        foreach (var pane in panes) pane.Open();
        // Keyboard and the cursor must land on the screen under the pointer; grab Esc while collecting.
        var under = Screen.UnderPointer();
        // Falls back to the first pane when no pane matches the screen under the pointer.
        var first = panes.Find(p => p.Screen.SameAs(under)) ?? panes[0];
        Native.TakeForeground(new WindowInteropHelper(first).Handle, () => first.Activate());
        // The Esc grab is registered last and released in Finish; its callback ends the selector
        // without a pick.
        escape = new HotKey(0, VK_ESCAPE, () => Finish(null, default));
    }

    public static bool IsOpen => active != null;
    /// <summary>True while our plain Esc grab is actually registered (the selector is open and we won the race).</summary>
    public static bool EscapeRegistered => active?.escape?.Registered ?? false;
    /// <summary>
    /// Returns false when nothing is open; otherwise it ends the selector without calling the
    /// callback.
    /// </summary>
    public static bool Cancel()
    {
        if (active == null) return false;
        active.Finish(null, default);
        return true;
    }

    void Finish(Pane? pane, Native.RECT area)
    {
        if (done) return;
        // Setting done before closing matters: closing the panes deactivates them, and their
        // deferred checks must find the selector already finished.
        done = true;
        escape?.Dispose();
        foreach (var p in panes) p.Close();
        // Cleared before the callback, so the callback can open a new selector through Pick.
        active = null;
        if (pane != null) picked(pane.Screen, area, pane.Image);
    }

    /// <summary>
    /// One full-window overlay per screen. A Canvas stacks the frozen image, four shade rectangles
    /// that leave a hole over the selection, a white frame around it, a pixel-size tag and an idle
    /// hint on top.
    /// </summary>
    sealed class Pane : Window
    {
        readonly CaptureSelector owner;
        public Screen Screen { get; }
        public BitmapSource Image { get; }
        readonly Rectangle[] dim = new Rectangle[4];
        readonly Rectangle frame;
        readonly Border sizeTag;
        readonly TextBlock sizeText;
        readonly Border hint;
        /// <summary>
        /// Drag origin in canvas DIPs; null whenever no drag is in progress.
        /// </summary>
        Point? start;
        /// <summary>
        /// Current selection in canvas DIPs; a Rect built from two points is normalised, so a drag
        /// in any direction gives a non-negative width and height.
        /// </summary>
        Rect selection;

        public Pane(CaptureSelector owner, Screen screen, BitmapSource image, bool forRecording)
        {
            this.owner = owner;
            Screen = screen;
            Image = image;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Cursor = Cursors.Cross;
            Background = Brushes.Black;

            var canvas = new Canvas();
            // The frozen frame fills whatever point size the desktop DPI gives us; layout units are DIPs.
            var frozen = new Image { Source = image, Stretch = Stretch.Fill };
            frozen.SetBinding(WidthProperty, new System.Windows.Data.Binding(nameof(ActualWidth)) { Source = canvas });
            frozen.SetBinding(HeightProperty, new System.Windows.Data.Binding(nameof(ActualHeight)) { Source = canvas });
            // Nearest-neighbour scaling keeps the frozen pixels sharp instead of smoothed when
            // DIPs and pixels differ.
            RenderOptions.SetBitmapScalingMode(frozen, BitmapScalingMode.NearestNeighbor);
            canvas.Children.Add(frozen);

            var shade = new SolidColorBrush(Color.FromArgb(0x70, 0, 0, 0));
            shade.Freeze();
            // dim[0] to dim[3] become the top, bottom, left and right strips around the hole; with
            // no hole, Dim uses dim[0] alone to cover everything.
            for (int i = 0; i < dim.Length; i++)
            {
                dim[i] = new Rectangle { Fill = shade, IsHitTestVisible = false };
                canvas.Children.Add(dim[i]);
            }
            frame = new Rectangle
            {
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.6 }
            };
            canvas.Children.Add(frame);

            sizeText = new TextBlock { FontFamily = Theme.Font, FontSize = 12, Foreground = Brushes.White };
            sizeTag = new Border
            {
                Child = sizeText, CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 3, 7, 4),
                Background = new SolidColorBrush(Color.FromArgb(0xC0, 0x1C, 0x1C, 0x1E)),
                IsHitTestVisible = false, Visibility = Visibility.Collapsed
            };
            canvas.Children.Add(sizeTag);

            // The idle mode hint: floats over the screen until you start dragging.
            var hintRow = new StackPanel { Orientation = Orientation.Horizontal };
            hintRow.Children.Add(new TextBlock
            {
                Text = forRecording ? "\uE7C8" : "\uE722", // record or camera: same idiom, the glyph says which
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 15,
                Foreground = forRecording ? new SolidColorBrush(Color.FromRgb(0xFF, 0x5F, 0x5F)) : Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
            });
            hintRow.Children.Add(new TextBlock
            {
                Text = forRecording
                    ? Loc.L("Drag to record an area · Click to record the whole screen · Esc to cancel",
                            "Arrastra para grabar un área · Clic para grabar toda la pantalla · Esc para cancelar",
                            "Glissez pour enregistrer une zone · Cliquez pour tout l’écran · Échap pour annuler")
                    : Loc.L("Drag to capture an area · Click for the whole screen · Esc to cancel",
                            "Arrastra para capturar un área · Clic para toda la pantalla · Esc para cancelar",
                            "Glissez pour capturer une zone · Cliquez pour tout l’écran · Échap pour annuler"),
                FontFamily = Theme.Font, FontSize = 13, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center
            });
            hint = new Border
            {
                Child = hintRow, CornerRadius = new CornerRadius(18), Padding = new Thickness(16, 9, 18, 10),
                Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x1C, 0x1C, 0x1E)), IsHitTestVisible = false,
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(1)
            };
            canvas.Children.Add(hint);
            Content = canvas;

            canvas.SizeChanged += (_, _) =>
            {
                // The hint can be measured only now: the overlay is (re)sized after construction.
                Dim(null);
                hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(hint, (canvas.ActualWidth - hint.DesiredSize.Width) / 2);
                Canvas.SetTop(hint, 28);
            };
            MouseLeftButtonDown += (_, e) =>
            {
                start = e.GetPosition(canvas);
                // Capturing the mouse keeps move and up events coming after the pointer leaves the
                // window, so positions can fall outside the canvas; Shade clamps the resulting
                // sizes.
                CaptureMouse();
                // Fades the hint to fully transparent over 0.15 seconds once a press starts.
                hint.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromSeconds(0.15)));
            };
            MouseMove += (_, e) =>
            {
                if (start is not { } s) return;
                var p = e.GetPosition(canvas);
                selection = new Rect(s, p);
                Dim(selection);
            };
            MouseLeftButtonUp += (_, e) =>
            {
                if (start == null) return;
                ReleaseMouseCapture();
                start = null;
                double scale = Screen.Scale;
                // Under 4 DIPs in either direction counts as a click. A press with no move leaves
                // selection at its default zero-size Rect, which also takes this branch.
                if (selection.Width < 4 || selection.Height < 4)
                {
                    // A click (no drag) over this screen means "this whole screen".
                    owner.Finish(this, Screen.Bounds);
                    return;
                }
                var s = Screen.Bounds;
                // DIPs become desktop pixels. With Scale 1.5 and the screen at Left 1920, a
                // selection Left of 100 DIPs gives 1920 + round(150) = 2070. Right and Bottom come
                // from the rounded far edges, not from a rounded width.
                var area = new Native.RECT
                {
                    Left = s.Left + (int)Math.Round(selection.Left * scale),
                    Top = s.Top + (int)Math.Round(selection.Top * scale),
                    Right = s.Left + (int)Math.Round(selection.Right * scale),
                    Bottom = s.Top + (int)Math.Round(selection.Bottom * scale)
                };
                owner.Finish(this, area);
            };
            // A right-click anywhere on a pane cancels, whether or not a drag is under way.
            MouseRightButtonUp += (_, _) => owner.Finish(null, default);
            KeyDown += (_, e) => { if (e.Key == Key.Escape) owner.Finish(null, default); };
            // The check is deferred so that, when focus moves to another pane, that pane is
            // already active by the time it runs. The selector cancels only when focus has left
            // every pane.
            Deactivated += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!owner.done && !owner.panes.Exists(p => p.IsActive)) owner.Finish(null, default);
            }));
        }

        /// <summary>
        /// Lays out the shade around hole. A missing hole, or one under 1 DIP in either direction,
        /// shades the whole window and hides the frame and the size tag.
        /// </summary>
        void Dim(Rect? hole)
        {
            double w = ActualWidth, h = ActualHeight;
            if (hole is not { Width: >= 1, Height: >= 1 } r)
            {
                Shade(0, 0, 0, w, h);
                for (int i = 1; i < dim.Length; i++) Shade(i, 0, 0, 0, 0);
                frame.Visibility = Visibility.Collapsed;
                sizeTag.Visibility = Visibility.Collapsed;
                return;
            }
            // The top and bottom strips span the full width, while the left and right strips span
            // only the hole's height, so the four never overlap.
            Shade(0, 0, 0, w, r.Top);
            Shade(1, 0, r.Bottom, w, h - r.Bottom);
            Shade(2, 0, r.Top, r.Left, r.Height);
            Shade(3, r.Right, r.Top, w - r.Right, r.Height);
            frame.Visibility = Visibility.Visible;
            frame.Width = r.Width;
            frame.Height = r.Height;
            Canvas.SetLeft(frame, r.Left);
            Canvas.SetTop(frame, r.Top);
            sizeTag.Visibility = Visibility.Visible;
            // The tag shows physical pixels: a 200 × 100 DIP selection at Scale 1.25 reads 250 ×
            // 125.
            sizeText.Text = $"{Math.Round(r.Width * Screen.Scale)} × {Math.Round(r.Height * Screen.Scale)}";
            sizeTag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The tag sits 8 DIPs below the selection when it fits inside the window; otherwise it
            // sits 8 DIPs above it.
            bool below = r.Bottom + 8 + sizeTag.DesiredSize.Height < ActualHeight;
            Canvas.SetLeft(sizeTag, r.Left);
            Canvas.SetTop(sizeTag, below ? r.Bottom + 8 : r.Top - 8 - sizeTag.DesiredSize.Height);
        }

        /// <summary>
        /// Places one shade rectangle; negative sizes, from a selection that reaches past the
        /// window edge, are clamped to zero.
        /// </summary>
        void Shade(int i, double x, double y, double w, double h)
        {
            Canvas.SetLeft(dim[i], x);
            Canvas.SetTop(dim[i], y);
            dim[i].Width = Math.Max(0, w);
            dim[i].Height = Math.Max(0, h);
        }

        public void Open()
        {
            // One Show() squeezes a new overlay between the desktop and the top-most windows (when they were fullscreen), where it would idle behind them.
            var handle = new WindowInteropHelper(this).EnsureHandle();
            // The bounds passed to SetWindowPos are desktop pixels, and SWP_NOACTIVATE leaves
            // activation to the constructor's TakeForeground call.
            var r = Screen.Bounds;
            for (int i = 0; i < 2; i++) Native.SetWindowPos(handle, Native.HWND_TOPMOST, r.Left, r.Top, r.Width, r.Height, Native.SWP_NOACTIVATE);
            Show();
            for (int i = 0; i < 2; i++) Native.SetWindowPos(handle, Native.HWND_TOPMOST, r.Left, r.Top, r.Width, r.Height, Native.SWP_NOACTIVATE);
        }
    }
}
