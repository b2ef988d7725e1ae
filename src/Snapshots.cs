/*
 * Produces PNG images of the app's own windows for visual review. Run builds a tray menu with
 * sample entries, a settings window and installer pages placed far off screen, and the tour, and
 * schedules each capture with Later.After so layout and animations have time to settle. It walks
 * the tour page by page, shooting each page at a fixed list of moments, and after the last page it
 * closes the tour and calls Shutdown. VideoFrames saves one frame every two seconds of a video and
 * then shuts down. Save renders any element at twice its size over a grey backdrop.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Hangshot;

/// <summary>Renders the app's own windows (menu, settings, installer, tour) to PNG for UI review.</summary>
internal static class Snapshots
{
    public static void Run(Application app, string folder)
    {
        Directory.CreateDirectory(folder);
        // Sample entries only; every action and toggle callback does nothing, since the menu
        // exists just to be drawn.
        var menu = TrayMenu.ForSnapshot([
            new MenuHeader("Hangshot", "3 captures on the line"),
            new MenuTiles([new MenuAction("\uE722", "Screenshot", () => { }, "Win+Shift+S"), new MenuAction("\uE714", "Record", () => { }, "Win+Shift+R", true, new SolidColorBrush(Color.FromRgb(229, 72, 77)))]),
            new MenuAction("\uE890", "Show line", () => { }, "Ctrl+Alt+T"),
            new MenuAction("\uE74D", "Take everything down", () => { }),
            new MenuAction("\uE838", "Open screenshots folder", () => { }),
            new MenuSeparator(),
            new MenuToggle("\uE8B9", "Handle screenshots", true, _ => { }),
            new MenuToggle("\uE714", "Screen recordings", true, _ => { }),
            new MenuToggle("\uE767", "Sounds", false, _ => { }),
            new MenuSeparator(),
            new MenuAction("\uE713", "Settings…", () => { }),
            new MenuAction("\uEB52", "Donate…", () => { }, null, true, new SolidColorBrush(Color.FromRgb(232, 90, 138))),
            new MenuSeparator(),
            new MenuAction("\uE7E8", "Quit Hangshot", () => { }),
        ]);
        // The menu is captured 0.6 s after scheduling and then closed.
        Later.After(0.6, () => { Save(menu.Content as FrameworkElement, Path.Combine(folder, "menu.png")); menu.Close(); });

        Later.After(0.5, () => {
            try
            {
                // Left of -20000 puts the window beyond any monitor, so it lays out and renders
                // without showing on screen; ShowActivated false leaves focus where it is.
                var settings = new SettingsWindow(new AppController()) {
                    WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = 0, ShowActivated = false,
                };
                settings.Show();
                Later.After(0.8, () => {
                    // Captures the scroll viewer's inner content rather than the viewer. If the
                    // content is not a ScrollViewer, the cast throws, the exception is logged, and
                    // the window is still closed.
                    try { Save(((ScrollViewer)settings.Content).Content as FrameworkElement, Path.Combine(folder, "settings.png")); }
                    catch (Exception ex) { Log.Write($"Snapshot settings: {ex}"); }
                    settings.Close();
                });
            }
            catch (Exception ex)
            {
                Log.Write($"Snapshot settings: {ex}");
            }
        });
        // The installer shots start at 0.4 s, alongside the other captures.
        Later.After(0.4, () => { ShootInstaller(folder); });

        var tour = TourWindow.ForSnapshot();
        int pages = tour.PageCount;
        // Seconds after ShowPage at which each page is saved, so page animations are caught at
        // several stages; the last shot comes at 6.2 s.
        var moments = new[] { 0.4, 1.0, 1.5, 1.9, 2.3, 2.6, 2.8, 3.0, 3.6, 4.6, 5.6, 6.2 };
        int page = 0;
        void ShootNext()
        {
            // Checked before showing, so once every page is shot the tour closes and the app shuts
            // down; with zero pages this happens at the first call.
            if (page >= pages) { tour.Close(); app.Shutdown(); return; }
            tour.ShowPage(page);
            // Copies the index for the closures, because page is incremented before they run; page
            // 0 at moment 1.0 is saved as "tour1-1.0s.png".
            int current = page;
            foreach (double moment in moments)
                Later.After(moment, () => Save((tour.Content as FrameworkElement), Path.Combine(folder, $"tour{current + 1}-{moment:0.0}s.png")));
            page++;
            // The next page starts 0.3 s after the last shot, so page k is shown at 0.8 + 6.5 × k
            // seconds.
            Later.After(moments[^1] + 0.3, ShootNext);
        }
        Later.After(0.8, ShootNext);
    }

    /// <summary>Saves a frame every two seconds of a video as PNG, then quits.</summary>
    public static void VideoFrames(Application app, string video, string folder)
    {
        Directory.CreateDirectory(folder);
        // ScrubbingEnabled lets a seek while paused update the displayed frame, which the loop
        // relies on.
        var player = new MediaPlayer { ScrubbingEnabled = true, IsMuted = true };
        player.MediaFailed += (_, args) => { Log.Write($"Video frames: {args.ErrorException.Message}"); app.Shutdown(); };
        player.MediaOpened += async (_, _) => {
            // Falls back to 30 seconds when the media reports no duration.
            double length = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds : 30;
            const int width = 960, height = 540;
            player.Pause();
            // Seeks to 1, 3, 5 … seconds while below the length; a 6.4 s clip gives frame-01,
            // frame-03 and frame-05.
            for (double t = 1; t < length; t += 2)
            {
                player.Position = TimeSpan.FromSeconds(t);
                await Task.Delay(450);   //  let the decoder draw the frame before reading it
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                    context.DrawVideo(player, new Rect(0, 0, width, height));
                // At 96 DPI the bitmap is exactly 960×540 pixels, matching the drawn rectangle.
                var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var stream = File.Create(Path.Combine(folder, $"frame-{t:00}.png"));
                encoder.Save(stream);
            }
            player.Close();
            app.Shutdown();
        };
        // Uri needs an absolute path. Opening raises MediaOpened or MediaFailed, and both paths
        // end in Shutdown.
        player.Open(new Uri(Path.GetFullPath(video)));
    }

    private static void Save(FrameworkElement? element, string path)
    {
        if (element is null) { Log.Write($"Snapshot {Path.GetFileName(path)}: no content"); return; }
        // Rounds the layout size up so fractional widths are not cut off.
        int width = (int)Math.Ceiling(element.ActualWidth), height = (int)Math.Ceiling(element.ActualHeight);
        // RenderTargetBitmap needs positive sizes, so an element that has not been laid out is
        // logged and skipped.
        if (width == 0 || height == 0) { Log.Write($"Snapshot {Path.GetFileName(path)}: nothing to draw ({width}x{height})"); return; }
        // Doubling both the pixel size and the DPI renders the element's unit size at 2×: a
        // 300×200 element becomes a 600×400 PNG.
        var bitmap = new RenderTargetBitmap(width * 2, height * 2, 192, 192, PixelFormats.Pbgra32);   // 2x for review
        var backdrop = new DrawingVisual();
        using (var context = backdrop.RenderOpen())
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80)), null, new Rect(0, 0, width, height));
        bitmap.Render(backdrop);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private static void ShootInstaller(string folder)
    {
        void Shoot(InstallerWindow.Mode mode, string page, string name) {
            try
            {
                var window = new InstallerWindow(mode) {
                    WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = 0, ShowActivated = false,
                };
                // A non-empty page names a non-public instance method of InstallerWindow, invoked
                // by reflection to switch pages before showing. An empty name leaves the first
                // page. If the name is not found, Invoke fails on null and the catch logs it.
                if (page != "") typeof(InstallerWindow).GetMethod(page, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(window, null);
                window.Show();
                // The window is closed after the attempt even when saving throws.
                Later.After(0.6, () => { try { Save(window.Content as FrameworkElement, Path.Combine(folder, name + ".png")); } catch (Exception ex) { Log.Write($"Snapshot {name}: {ex}"); } window.Close(); });
            }
            catch (Exception ex) { Log.Write($"Snapshot {name}: {ex}"); }
        }
        // All four windows are created at once, each off screen with its own 0.6 s timer.
        Shoot(InstallerWindow.Mode.Setup, "", "setup-1-welcome");
        Shoot(InstallerWindow.Mode.Setup, "Choices", "setup-2-choices");
        Shoot(InstallerWindow.Mode.Setup, "Done", "setup-3-done");
        Shoot(InstallerWindow.Mode.Uninstall, "", "uninstall-1-confirm");
    }
}
