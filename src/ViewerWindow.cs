/*
 * Shows a screenshot or recording in a dark window that fills the left or right half of a
 * monitor's work area. Show closes any viewer already on that half, creates a new one and raises
 * it twice, the second time once the dispatcher is idle. A static list of open viewers serves that
 * replacement and CloseAll. Images decode on a worker thread and fade in, videos loop and toggle
 * pause on click, Esc closes and Ctrl+C copies a still image. Place sizes the window so its
 * visible frame, not its invisible borders, matches Half.
 */
using System.IO;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Controls;

// A viewer opens the image on the same monitor, half the width, so the other app keeps the rest.

namespace Hangshot;

internal sealed class ViewerWindow : Window
{
    /// <summary>
    /// Added to in the constructor and removed from on Closed.
    /// </summary>
    private static readonly List<ViewerWindow> Open = [];
    private static readonly nint HWND_NOTOPMOST = -2;
    /// <summary>Keep viewers above other windows.</summary>
    public static bool StayOnTop = false;

    /// <summary>Closes every open viewer.</summary>
    public static void CloseAll() { foreach (var v in Open.ToList()) v.Close(); }

    /// <summary>Opens the file in half of the screen, replacing a viewer already on that half.</summary>
    public static void Show(string path, Screen screen, bool left)
    {
        // Matches on both screen and side, so a viewer on the other half of the same monitor stays
        // open.
        foreach (var old in Open.Where(v => v.screen.SameAs(screen) && v.left == left).ToList()) old.Close();
        var window = new ViewerWindow(path, screen, left);
        window.Show();
        window.ToFront();
        // Some launches land behind whatever was focused: a second nudge once the window is idle brings it up.
        window.Dispatcher.BeginInvoke(window.ToFront, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Lift it over everything without keeping it there (unless StayOnTop), and take the focus.</summary>
    private void ToFront()
    {
        if (!IsVisible) return;
        nint hwnd = new WindowInteropHelper(this).Handle;
        // Setting topmost and then not-topmost lifts the window above normal windows without
        // pinning it; activation is left to TakeForeground.
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
        if (!StayOnTop) Native.SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
        Native.TakeForeground(hwnd, () => Activate());
    }

    private static async void LoadImage(Image image, string path)
    {
        // Images.Full runs on a pool thread; the await returns to the UI thread before Source is
        // set.
        image.Source = await Task.Run(() => Images.Full(path));
        image.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(0.15)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static Native.RECT Half(Screen screen, bool left)
    {
        var work = screen.Work;
        // Work Left 1920 and Width 2560 give mid 3200, so halves span 1920–3200 and 3200–4480;
        // with an odd width the right half gets the extra pixel.
        int mid = work.Left + work.Width / 2;
        return left
            ? new Native.RECT { Left = work.Left, Top = work.Top, Right = mid, Bottom = work.Bottom }
            : new Native.RECT { Left = mid, Top = work.Top, Right = work.Right, Bottom = work.Bottom };
    }

    private readonly Screen screen;
    private readonly bool left;
    private readonly string path;
    private MediaElement? video;

    private ViewerWindow(string path, Screen screen, bool left)
    {
        this.path = path;
        this.screen = screen;
        this.left = left;
        Title = Path.GetFileName(path) + " – Hangshot";
        if (InboxDialog.AppIcon() is { } icon) Icon = icon;
        Background = new SolidColorBrush(Color.FromRgb(28, 28, 30));
        ShowInTaskbar = true;
        // Read only at creation, so changing StayOnTop later leaves open viewers as they are until
        // ToFront runs.
        Topmost = StayOnTop;

        var grid = new Grid();
        if (Images.IsVideo(path))
        {
            // Manual loading means playback starts only on the Loaded handler's Play; Close on
            // unload releases the media.
            video = new MediaElement {
                Source = new Uri(path), LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close,
                Stretch = Stretch.Uniform, Cursor = Cursors.Hand,
            };
            // Starts true because Loaded starts playback; each click flips it along with Pause or
            // Play.
            bool playing = true;
            video.MediaEnded += (_, _) => { video.Position = TimeSpan.Zero; video.Play(); };   //  loops on screen
            video.MouseLeftButtonUp += (_, _) => { if (playing) video.Pause(); else video.Play(); playing = !playing; };
            video.Loaded += (_, _) => video.Play();
            grid.Children.Add(video);
        }
        else
        {
            var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(6), Opacity = 0 };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            grid.Children.Add(image);
            LoadImage(image, path);   //  decodes off the UI thread; pop-in once there
        }
        grid.Children.Add(new TextBlock {
            Text = Loc.L("Esc closes", "Esc para cerrar", "Échap pour fermer"), Foreground = new SolidColorBrush(Color.FromArgb(112, 255, 255, 255)),
            FontFamily = Theme.Font, FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 12, 8),
            IsHitTestVisible = false,
        });
        Content = grid;
        // Ctrl+C decodes the file again on the UI thread; a null result copies nothing, and videos
        // are skipped.
        KeyDown += (_, e) => {
            if (e.Key == Key.Escape) Close();
            // Ctrl+C copies the image.
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && !Images.IsVideo(path))
                if (Images.Full(path) is { } bitmap) System.Windows.Clipboard.SetImage(bitmap);
        };
        // Runs once the native handle exists, before the first show, to set a DWM attribute with
        // the value in dark and place the window.
        SourceInitialized += (_, _) => {
            nint hwnd = new WindowInteropHelper(this).Handle;
            int dark = 1;
            DwmSetWindowAttribute(hwnd, 20, ref dark, 4);
            Place(hwnd);
        };
        // Placement is repeated after the first render.
        ContentRendered += (_, _) => Place(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        Open.Add(this);
        // Closing releases the video and removes the viewer, so a later Show no longer finds it on
        // that half.
        Closed += (_, _) => { video?.Close(); Open.Remove(this); };
    }

    /// <summary>The window rect includes invisible borders; grow it by them so the visible frame fills the half.</summary>
    private void Place(nint hwnd)
    {
        var target = Half(screen, left);
        for (int i = 0; i < 2; i++)   // converge across the monitor seam
        {
            Native.GetWindowRect(hwnd, out var window);
            int leftPad = 0, topPad = 0, rightPad = 0, bottomPad = 0;
            // A zero return means success. The pads are the gaps between the window rect and the
            // visible frame: a window Left of 953 with a frame Left of 960 gives a leftPad of 7,
            // so the window is set 7 pixels left of the target and 7 wider. On failure, the pads
            // stay 0 and the rect matches the target exactly.
            if (Native.DwmGetWindowAttribute(hwnd, 9 /*DWMWA_EXTENDED_FRAME_BOUNDS*/, out var frame, Marshal.SizeOf<Native.RECT>()) == 0)
            {
                leftPad = frame.Left - window.Left; topPad = frame.Top - window.Top;
                rightPad = window.Right - frame.Right; bottomPad = window.Bottom - frame.Bottom;
            }
            // NOZORDER keeps the stacking that ToFront set.
            Native.SetWindowPos(hwnd, nint.Zero, target.Left - leftPad, target.Top - topPad,
                target.Width + leftPad + rightPad, target.Height + topPad + bottomPad, Native.SWP_NOACTIVATE | Native.SWP_NOZORDER);
        }
    }
}
