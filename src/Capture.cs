/*
 * Takes screenshots and screen recordings and hands each finished file to Hang with its area and a
 * still image. Screenshot and Record wait briefly, then let CaptureSelector pick an area.
 * SaveScreenshot crops the frozen frame, writes the PNG on a worker task and copies the image to
 * the clipboard meanwhile. Recording goes to a temp file; Finish waits for the recorder, moves the
 * file into place and resets the shared static state (recorder, bar, lastFrame) so Record can
 * toggle again.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Hangshot;

internal static class Capture
{
    /// <summary>
    /// Paths handed out by Unique whose PNG is still being written, so a second capture in the same
    /// second cannot pick a name that is not on disk yet.
    /// </summary>
    private static readonly HashSet<string> reserved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Where screenshots land. Defaults to the OS screenshot folder.</summary>
    public static Func<string> ScreenshotFolder = () => ScreenshotWatcher.ScreenshotFolder();

    private static ScreenRecorder? recorder;
    private static RecordingBar? bar;
    /// <summary>
    /// True while StartAsync is awaited; recorder is still null then, so without this a second
    /// press would start another recording.
    /// </summary>
    private static bool starting;
    /// <summary>
    /// Set by Stop, passed to Hang by Finish.
    /// </summary>
    private static BitmapSource? lastFrame;

    /// <summary>Raised on the UI thread when recording starts or stops, so anything inside Hangshot can show it.</summary>
    public static event Action? RecordingChanged;

    /// <summary>Path, area, frozen pixels.</summary>
    public static Action<string, Native.RECT, BitmapSource> Hang = (_, _, _) => { };

    private static Native.RECT recordedArea;

    public static bool IsRecording => recorder != null;

    public static void Screenshot() => Later.After(0.25, () => CaptureSelector.Pick(false, SaveScreenshot));

    /// <summary>Whole display under the cursor, no selection. The command-line way in.</summary>
    public static void ScreenshotWholeScreen()
    {
        var screen = Screen.UnderPointer();
        try
        {
            SaveScreenshot(screen, screen.Bounds, ScreenGrab.Grab(screen.Bounds));
        }
        catch (Exception e)
        {
            Log.Write($"Whole screen screenshot failed: {e.Message}");
        }
    }

    private static async void SaveScreenshot(Screen screen, Native.RECT area, BitmapSource frozen)
    {
        try
        {
            // Copy synchronously so the freeze is released the moment the area is picked.
            var bounds = screen.Bounds;
            // Makes the area relative to the frozen frame and keeps it inside it: with bounds.Left
            // 1920 and area.Left 2020, X is 100; in a 1920-wide frame a 2000-wide area is cut to
            // 1820, and no side drops below 1 pixel.
            var rect = new Int32Rect(
                Math.Clamp(area.Left - bounds.Left, 0, frozen.PixelWidth - 1),
                Math.Clamp(area.Top - bounds.Top, 0, frozen.PixelHeight - 1), 0, 0);
            rect.Width = Math.Clamp(area.Width, 1, frozen.PixelWidth - rect.X);
            rect.Height = Math.Clamp(area.Height, 1, frozen.PixelHeight - rect.Y);
            var image = new CroppedBitmap(frozen, rect);
            image.Freeze();

            var folder = ScreenshotFolder();
            Directory.CreateDirectory(folder);
            // The name only changes each second, so Unique adds a counter for captures within the
            // same second.
            var file = $"Screenshot {DateTime.Now:yyyy-MM-dd HHmmss}";
            var path = Unique(folder, file, ".png");

            // The shutter has to land on the press, before the clipboard round trip, which can
            // stall the UI thread for a visible beat on slower machines.
            Sounds.Shutter();
            reserved.Add(path);
            var save = Task.Run(() =>
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using var output = File.Create(path);
                encoder.Save(output);
            });
            // A clipboard failure is swallowed here, so it cannot stop the save or the hand-off to
            // Hang.
            Images.OnSta(() => { try { Clipboard.SetImage(image); } catch { } return true; });
            // The reservation is dropped whether or not the write worked; a failed write goes to
            // the catch, and Hang is not called.
            try { await save; }
            finally { reserved.Remove(path); }
            Hang(path, area, image);
        }
        catch (Exception e)
        {
            Log.Write($"Screenshot failed: {e.Message}");
        }
    }

    public static void Record()
    {
        if (starting)
            return;
        if (IsRecording)
            Stop();
        else
            Later.After(0.25, () => CaptureSelector.Pick(true, (screen, area, _) =>
                Later.After(0.15, () => StartRecording(screen, area))));
    }

    private static async void StartRecording(Screen screen, Native.RECT area)
    {
        var bounds = screen.Bounds;
        // The recorder takes the crop relative to the chosen screen, not in desktop coordinates.
        var crop = new Native.RECT
        {
            Left = area.Left - bounds.Left,
            Top = area.Top - bounds.Top,
            Right = area.Right - bounds.Left,
            Bottom = area.Bottom - bounds.Top,
        };
        // Unique per recording; the file only gets its final name once recording has finished.
        var temp = Path.Combine(Path.GetTempPath(), $"Hangshot recording {Guid.NewGuid():N}.mp4");
        try
        {
            starting = true;
            recorder = await ScreenRecorder.StartAsync(screen, crop, temp);
        }
        catch (Exception e)
        {
            Log.Write($"Recording could not start: {e}");
            recorder = null;
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        finally
        {
            starting = false;
        }

        // Finish runs last so that its finally can close the bar and raise RecordingChanged a
        // second time.
        recordedArea = area;
        bar = new RecordingBar(screen, area, Stop);
        RecordingChanged?.Invoke();
        Finish(recorder, temp, area);
    }

    public static void Stop()
    {
        if (recorder == null)
            return;
        // Frozen before the worker stops, so the last frame is the one that was on the glass.
        try { lastFrame = ScreenGrab.Grab(recordedArea); }
        catch { lastFrame = null; }
        recorder.Stop();
    }

    private static async void Finish(ScreenRecorder current, string temp, Native.RECT area)
    {
        try
        {
            await current.Finished;
            var folder = RecordingFolder();
            Directory.CreateDirectory(folder);
            var file = $"Screen Recording {DateTime.Now:yyyy-MM-dd HHmmss}";
            var path = Unique(folder, file, ".mp4");
            File.Move(temp, path);
            Hang(path, area, lastFrame);
            // Cleared so a later recording cannot pick up this frame.
            lastFrame = null;
        }
        catch (Exception e)
        {
            Log.Write($"Recording failed: {e}");
            System.Media.SystemSounds.Beep.Play();
            try { File.Delete(temp); } catch { }
        }
        finally
        {
            // Runs on success and failure alike, so IsRecording is false again afterwards.
            bar?.Close();
            bar = null;
            recorder = null;
            RecordingChanged?.Invoke();
        }
    }

    /// <summary>The inbox when it is on, otherwise Videos\Screen Recordings.</summary>
    private static string RecordingFolder() => Inbox.IsEnabled
        ? Inbox.Folder
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Screen Recordings");

    private static string Unique(string folder, string name, string ext)
    {
        var path = Path.Combine(folder, name + ext);
        int n = 2;
        // With "name.png" taken, it tries "name (2).png", then "name (3).png", until a path is
        // neither on disk nor reserved.
        while (File.Exists(path) || reserved.Contains(path))
            path = Path.Combine(folder, $"{name} ({n++}){ext}");
        return path;
    }
}
