/*
 * Chooses one run mode from the command line and runs it. Uninstall and setup go through the
 * install wizard, which can also run quietly. A set of developer and headless test modes each
 * start their own WPF Application and shut it down themselves when their work ends. Otherwise the
 * normal app runs as a single instance: a second launch only sets a named event so the running
 * copy opens its settings, and a second named event shuts the running copy down. RecordingBar is
 * the clock and stop button shown during a recording, and it uses ScreenGrab to keep itself and
 * its dashed outline out of the capture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using System.Threading;

namespace Hangshot;

internal static class Program
{
    /// <summary>
    /// The "Local\" prefix puts the event in the current session's namespace. A second launch sets
    /// it, and the running instance answers by opening its settings.
    /// </summary>
    private const string OpenSettingsSignal = "Local\\Hangshot.OpenSettings";

    /// <summary>
    /// Returns the handle of the top window under a screen point. Only the drop strip test uses it,
    /// to see which window would receive input at the top edge.
    /// </summary>
    [DllImport("user32.dll")]
    static extern nint WindowFromPoint(Native.POINT p);

    [STAThread]
    static void Main(string[] args)
    {
        // The monitor's refresh rate, kept between 60 and 240.
        Media.Animation.Timeline.DesiredFrameRateProperty.OverrideMetadata(
            typeof(Media.Animation.Timeline),
            new FrameworkPropertyMetadata(Math.Clamp(FrameProbe.DisplayRefreshRate(), 60, 240)));

        // Uninstall is checked before setup, so --uninstall wins even when the same arguments
        // would also count as setup.
        if (args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            RunWizard(InstallerWindow.Mode.Uninstall, args.Any(a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase)));
            return;
        }

        if (Installer.IsSetup(args))
        {
            RunWizard(InstallerWindow.Mode.Setup, args.Any(a => a.Equals("--quiet", StringComparison.OrdinalIgnoreCase)));
            return;
        }

        // An option that takes a value reads it from the next argument, and the bounds check skips
        // the mode when that argument is missing. For args ["--snapshots"], s is 0 and s + 1 is 1,
        // which is not less than 1, so control falls through to the later modes.
        var s = Array.IndexOf(args, "--snapshots");
        if (s >= 0 && s + 1 < args.Length)
        {
            // With OnExplicitShutdown, closing windows never ends the app, so every mode must call
            // Shutdown itself once its work is done.
            var dev = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            dev.Startup += (_, _) => Snapshots.Run(dev, args[s + 1]);
            dev.Run();
            return;
        }

        var vf = Array.IndexOf(args, "--video-frames");
        // This option needs two following arguments, hence vf + 2 rather than vf + 1.
        if (vf >= 0 && vf + 2 < args.Length)
        {
            var dev = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            dev.Startup += (_, _) => Snapshots.VideoFrames(dev, args[vf + 1], args[vf + 2]);
            dev.Run();
            return;
        }

        if (args.Contains("--test-drop-strip"))
        {
            // The armed drop strip must catch the window at the top edge of the screen, and let it
            // through again once disarmed; the operating system is asked who the window there is.
            var dev = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            dev.Startup += (_, _) =>
            {
                Settings.UseTemporary(new Settings { Welcomed = true, TourSeen = true, InboxOffered = true, SoundOff = true });
                var screen = Screen.Primary();
                var lineWindow = new LineWindow(new Line());
                lineWindow.PlaceOnScreen(screen);
                lineWindow.ShowQuietly();
                lineWindow.ShowDropStrip(true);
                var top = new Native.POINT { X = screen.Work.Left + screen.Work.Width / 3, Y = screen.Work.Top + 1 };
                // The waits give the window time to show and the strip time to arm before the
                // operating system is asked for the window at that point.
                Later.After(0.4, () =>
                {
                    // True when the window under the top point is the line window itself.
                    var armed = WindowFromPoint(top) == lineWindow.Handle;
                    lineWindow.ShowDropStrip(false);
                    Later.After(0.3, () =>
                    {
                        var disarmed = WindowFromPoint(top) == lineWindow.Handle;
                        // Both logged values read true when the test passes, because a disarmed
                        // strip must no longer be the window under the point.
                        Log.Write($"[drop strip test] armed catches top edge: {armed}, disarmed lets it through: {!disarmed}");
                        lineWindow.Close();
                        dev.Shutdown();
                    });
                });
            };
            dev.Run();
            return;
        }

        var tv = Array.IndexOf(args, "--test-viewer");
        if (tv >= 0 && tv + 1 < args.Length)
        {
            var dev = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            dev.Startup += (_, _) => Later.After(1.5, () =>
            {
                ViewerWindow.Show(Path.GetFullPath(args[tv + 1]), Screen.Primary(), true);
                Later.After(1.0, () =>
                {
                    // Finds the process that owns the foreground window and compares it with this
                    // process.
                    Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out var pid);
                    Log.Write($"[viewer test] foreground is ours: {pid == Environment.ProcessId}");
                    ViewerWindow.CloseAll();
                    dev.Shutdown();
                });
            });
            dev.Run();
            return;
        }

        if (args.Contains("--test-picker"))
        {
            // Against the real screen: the picker's window has to take the foreground (that's how it
            // hears Escape), and it has to close again when cancelled.
            var dev = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            dev.Startup += (_, _) => Later.After(1.5, () =>
            {
                CaptureSelector.Pick(false, (_, _, _) => { });
                Later.After(1.0, () =>
                {
                    Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out var pid);
                    Log.Write($"[picker test] foreground is ours: {pid == Environment.ProcessId}, Esc registered: {CaptureSelector.EscapeRegistered}");
                    var cancelled = CaptureSelector.Cancel();
                    Log.Write($"[picker test] cancelled: {cancelled}, open after cancel: {CaptureSelector.IsOpen}");
                    dev.Shutdown();
                });
            });
            dev.Run();
            return;
        }

        if (args.Contains("--perf"))
        {
            var dev = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // The handler catches everything so that dev.Shutdown is always reached. An exception
            // escaping the await would skip Shutdown, and with explicit shutdown the process would
            // keep running.
            dev.Startup += async (_, _) =>
            {
                try
                {
                    await DemoRecorder.Run(null, args.Contains("--shots"));
                }
                catch (Exception ex)
                {
                    Log.Write($"Perf run failed: {ex}");
                }

                dev.Shutdown();
            };
            dev.Run();
            return;
        }

        var sf = Array.IndexOf(args, "--store-frames");
        if (sf >= 0 && sf + 1 < args.Length)
        {
            var dev = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            dev.Startup += (_, _) =>
            {
                var root = Path.GetFullPath(args[sf + 1]);
                try
                {
                    // Compose receives the root's "raw" subfolder together with the root itself.
                    StoreFrames.Compose(Path.Combine(root, "raw"), root);
                }
                catch (Exception ex)
                {
                    Log.Write($"Store frames failed: {ex}");
                }
                dev.Shutdown();
            };
            dev.Run();
            return;
        }

        var ss = Array.IndexOf(args, "--store-shots");
        if (ss >= 0 && ss + 1 < args.Length)
        {
            var dev = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            dev.Startup += async (_, _) =>
            {
                try { await DemoRecorder.StoreShots(Path.GetFullPath(args[ss + 1])); }
                catch (Exception ex) { Log.Write($"Store shots failed: {ex}"); }
                dev.Shutdown();
            };
            dev.Run();
            return;
        }

        var video = Array.IndexOf(args, "--record-demo");
        if (video >= 0 && video + 1 < args.Length)
        {
            var dev = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            dev.Startup += async (_, _) =>
            {
                try { await DemoRecorder.Run(Path.GetFullPath(args[video + 1]), false); }
                catch (Exception ex) { Log.Write($"Demo recording failed: {ex}"); }
                dev.Shutdown();
            };
            dev.Run();
            return;
        }

        var test = Array.IndexOf(args, "--test-record");
        if (test >= 0 && test + 2 < args.Length)
        {
            // A headless recording: full-screen region, N seconds, output path. Exits when done.
            var dev = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            dev.Startup += async (_, _) =>
            {
                try
                {
                    var screen = Screen.Primary();
                    // The region starts at 0,0 and takes its right and bottom edges from the
                    // display's width and height, so it covers the whole primary display.
                    var region = new Native.RECT { Left = 0, Top = 0, Right = screen.Bounds.Width, Bottom = screen.Bounds.Height };
                    var rec = new ScreenRecorder(screen, region, Path.GetFullPath(args[test + 2]), true, null);
                    // The duration is parsed with the invariant culture, so "2.5" reads the same
                    // under any locale. A malformed number throws, is logged below, and the app
                    // still shuts down.
                    Later.After(double.Parse(args[test + 1], CultureInfo.InvariantCulture), rec.Stop);
                    await rec.Finished;
                    Log.Write("Test recording finished");
                }
                catch (Exception ex)
                {
                    Log.Write($"Test recording failed: {ex}");
                }
                dev.Shutdown();
            };
            dev.Run();
            return;
        }

        // The mutex is requested as initially owned, and first reports whether this call created
        // it. With "using var" it stays held until Main returns, which lasts the whole app run.
        using var mutex = new Mutex(true, "Local\\Hangshot.SingleInstance", out var first);
        if (!first)
        {
            // A later instance only signals the running one and exits. If the event does not exist
            // yet, nothing is signalled.
            if (EventWaitHandle.TryOpenExisting(OpenSettingsSignal, out var handle)) handle.Set();
            return;
        }

        // Auto-reset means each Set wakes one WaitOne and then clears itself, so each later launch
        // opens settings once.
        using var openSettings = new EventWaitHandle(false, EventResetMode.AutoReset, OpenSettingsSignal);
        using var quit = new EventWaitHandle(false, EventResetMode.AutoReset, Installer.QuitSignal);

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var controller = new AppController();

        app.Startup += (_, _) =>
        {
            controller.Start();
            if (args.Any(a => a.Equals("--settings", StringComparison.OrdinalIgnoreCase)))
                controller.OpenSettings();
            // Background threads block on the events and hand the work to the UI thread through
            // Dispatcher.BeginInvoke, because WPF objects may only be touched on the thread that
            // owns them. Being background threads, they do not keep the process alive after
            // app.Run returns.
            new Thread(() =>
            {
                while (openSettings.WaitOne()) app.Dispatcher.BeginInvoke(controller.OpenSettings);
            })
            { IsBackground = true, Name = "Open settings" }.Start();
            new Thread(() =>
            {
                // The quit wait runs only once, since the app is shutting down after the first
                // signal.
                if (quit.WaitOne())
                    app.Dispatcher.BeginInvoke(() => app.Shutdown());
            })
            { IsBackground = true, Name = "Quit" }.Start();
        };
        // Exit is raised after Shutdown, so controller.Stop runs both on a normal exit and on a
        // quit signal.
        app.Exit += (_, _) => controller.Stop();
        // Exceptions on the UI thread are logged and marked handled, so the app keeps running
        // instead of being torn down.
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log.Write($"Unhandled: {e.Exception}");
            e.Handled = true;
        };

        app.Run();
    }

    /// <summary>
    /// Runs install or uninstall. In quiet mode the work runs with fixed options and no window,
    /// then the app shuts down. Otherwise it shows the wizard window, and closing that window ends
    /// the app.
    /// </summary>
    private static void RunWizard(InstallerWindow.Mode mode, bool quiet)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += async (_, _) =>
        {
            if (quiet)
            {
                try
                {
                    if (mode == InstallerWindow.Mode.Uninstall)
                        await Installer.Uninstall(new Installer.RemoveOptions(true, false), new Progress<double>());
                    else
                        await Installer.Install(new Installer.Options(
                            Installer.Current()?.Folder ?? Installer.DefaultFolder, true, false, true), new Progress<double>());
                    Log.Write($"Quiet {mode} finished");
                }
                catch (Exception ex) { Log.Write($"Quiet {mode} failed: {ex}"); }
                app.Shutdown();
                return;
            }
            var wizard = new InstallerWindow(mode);
            wizard.Closed += (_, _) => app.Shutdown();
            wizard.Show();
            // Activate brings the wizard to the front, since a new window may otherwise open
            // behind others.
            wizard.Activate();
        };
        app.Run();
    }
}

/// <summary>A recording clock and a red stop button, kept out of the recording.</summary>
internal sealed class RecordingBar : Window
{
    /// <summary>
    /// The tool-window extended style keeps the bar out of the taskbar and the Alt+Tab list.
    /// </summary>
    const long WS_EX_TOOLWINDOW = 0x80;

    /// <summary>
    /// The dashed frame around a partial recorded area; it is shown only in that case and closed
    /// together with the bar.
    /// </summary>
    readonly Overlay outline = new();
    readonly TextBlock clock = new();
    /// <summary>
    /// Started when the bar is constructed, so the clock counts from the moment the bar appears.
    /// </summary>
    readonly System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// A quarter-second tick keeps the displayed seconds no more than 0.25 s behind the real
    /// elapsed time.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer tick =
        new() { Interval = TimeSpan.FromSeconds(0.25) };

    public RecordingBar(Screen screen, Native.RECT area, Action stop)
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Media.Brushes.Transparent; ShowInTaskbar = false; ShowActivated = false;
        Topmost = true; ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;

        var red = Media.Color.FromRgb(255, 69, 79);
        var dot = new Shapes.Ellipse { Width = 10, Height = 10, Fill = new Media.SolidColorBrush(red), VerticalAlignment = VerticalAlignment.Center };
        // Pulses the red dot between full opacity and 0.3 over 0.8 s each way, reversing forever.
        dot.BeginAnimation(OpacityProperty, new Media.Animation.DoubleAnimation(1, 0.3, TimeSpan.FromSeconds(0.8))
        {
            AutoReverse = true,
            RepeatBehavior = Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new Media.Animation.SineEase { EasingMode = Media.Animation.EasingMode.EaseInOut }
        });

        clock.FontFamily = Theme.Font; clock.FontSize = 13; clock.FontWeight = FontWeights.SemiBold;
        clock.Foreground = Media.Brushes.White; clock.Margin = new Thickness(9, 0, 14, 0);
        clock.VerticalAlignment = VerticalAlignment.Center; clock.Text = "0:00"; clock.MinWidth = 36;
        tick.Tick += (_, _) =>
        {
            var e = elapsed.Elapsed;
            // At 75 s the clock shows "1:15". From one hour on it adds hours, so 3725 s shows
            // "1:02:05".
            clock.Text = e.TotalHours >= 1 ? e.ToString(@"h\:mm\:ss") : e.ToString(@"m\:ss");
        };
        tick.Start();

        var stopButton = new Border
        {
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Shapes.Rectangle { Width = 10, Height = 10, RadiusX = 2, RadiusY = 2, Fill = Media.Brushes.White, Margin = new Thickness(0, 0, 7, 0) },
                    new TextBlock { Text = Loc.L("Stop", "Detener", "Arrêter"), FontFamily = Theme.Font, FontSize = 13, Foreground = Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center }
                }
            },
            CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 5, 14, 6),
            Background = new Media.SolidColorBrush(red), Cursor = System.Windows.Input.Cursors.Hand
        };
        stopButton.MouseEnter += (_, _) => stopButton.Opacity = 0.88;
        stopButton.MouseLeave += (_, _) => stopButton.Opacity = 1;
        // Clicking only calls the caller's stop action. The bar does not close itself.
        stopButton.MouseLeftButtonUp += (_, _) => stop();

        var pill = new StackPanel { Orientation = Orientation.Horizontal };
        pill.Children.Add(dot); pill.Children.Add(clock); pill.Children.Add(stopButton);
        Content = new Border
        {
            Child = pill, CornerRadius = new CornerRadius(20), Padding = new Thickness(14, 5, 5, 5), Margin = new Thickness(14),
            Background = new Media.SolidColorBrush(Media.Color.FromArgb(238, 30, 30, 34)),
            BorderBrush = new Media.SolidColorBrush(Media.Color.FromArgb(48, 255, 255, 255)), BorderThickness = new Thickness(1),
            Effect = new Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Direction = 270, Opacity = 0.4 }
        };

        // A recorded area smaller than the display gets a dashed frame around it; the whole display gets none.
        if (!(area.Width >= screen.Bounds.Width - 2 && area.Height >= screen.Bounds.Height - 2))
        {
            // The 2-pixel tolerance means an area of 1918×1078 on a 1920×1080 display still counts
            // as the whole display.
            outline.Content = new Shapes.Rectangle
            {
                Stroke = new Media.SolidColorBrush(red), StrokeThickness = 2,
                StrokeDashArray = new Media.DoubleCollection { 4, 3 }, RadiusX = 2, RadiusY = 2
            };
            // The frame is placed 3 units outside the area on each side, 6 units larger overall,
            // so the 2-unit stroke falls outside the recorded pixels.
            outline.Place(area.Left - 3, area.Top - 3, area.Width + 6, area.Height + 6);
            // The outline is excluded from capture before it is shown, so it never appears in a
            // recorded frame.
            ScreenGrab.Exclude(outline.Handle);
            outline.ShowQuietly();
        }

        // EnsureHandle creates the native window before Show, so the style changes and the capture
        // exclusion apply before the bar first appears.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        // No-activate means clicking the bar does not take focus away from the application being
        // recorded.
        Native.SetExStyle(hwnd, Native.ExStyle(hwnd) | Native.WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        ScreenGrab.Exclude(hwnd);
        Show();
        // UpdateLayout makes the size-to-content measurement run now, so ActualWidth and
        // ActualHeight hold real values before they are converted to pixels.
        UpdateLayout();
        // For example, a bar 200 units wide at scale 1.5 becomes 300 px. On a work area 1920 px
        // wide starting at 0, it then sits at x = (1920 − 300) / 2 = 810.
        var w = (int)Math.Ceiling(ActualWidth * screen.Scale);
        var h = (int)Math.Ceiling(ActualHeight * screen.Scale);
        // Centered at the top of the recorded display, in the display's own pixels (the window is in
        // device-independent units; the display may be scaled).
        var x = screen.Work.Left + (screen.Work.Width - w) / 2;
        var y = screen.Work.Top + (int)(4 * screen.Scale);
        for (var i = 0; i < 2; i++) Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, x, y, w, h, Native.SWP_NOACTIVATE);
        // The bar owns the timer and the outline, so closing the bar stops the one and closes the
        // other.
        Closed += (_, _) => { tick.Stop(); outline.Close(); };
    }
}

/// <summary>Grabs parts of the screen, and keeps the app's own windows out of what is captured.</summary>
internal static class ScreenGrab
{
    /// <summary>When set, windows are no longer kept out of captures.</summary>
    public static bool Disabled;
    /// <summary>
    /// SRCCOPY copies the pixels unchanged. CAPTUREBLT also takes in layered windows. The affinity
    /// value asks Windows to leave the window out of screen captures.
    /// </summary>
    const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000, WDA_EXCLUDEFROMCAPTURE = 0x11;

    [DllImport("user32.dll")] static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleBitmap(nint dc, int w, int h);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    /// <summary>
    /// Copies the screen rectangle r into a frozen bitmap. It takes the whole-screen device
    /// context, blits into a memory bitmap of the same size, and converts that bitmap into a WPF
    /// image. The finally block frees the bitmap, the memory context and the screen context whether
    /// or not the copy succeeds.
    /// </summary>
    public static Media.Imaging.BitmapSource Grab(Native.RECT r)
    {
        var screen = GetDC(nint.Zero);
        var mem = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, r.Width, r.Height);
        var old = SelectObject(mem, bitmap);
        try
        {
            BitBlt(mem, 0, 0, r.Width, r.Height, screen, r.Left, r.Top, SRCCOPY | CAPTUREBLT);
            // Restores the memory context's original bitmap, so the captured bitmap is no longer
            // selected when it is converted and later deleted.
            SelectObject(mem, old);
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                bitmap, nint.Zero, Int32Rect.Empty, Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image read-only, so it can be used from threads other than the
            // one that created it.
            source.Freeze();
            return source;
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(mem);
            ReleaseDC(nint.Zero, screen);
        }
    }

    public static void Exclude(nint hwnd)
    {
        // Does nothing for a zero handle or while Disabled is set. The result of the affinity call
        // is not checked.
        if (hwnd != nint.Zero && !Disabled) SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
    }
}
