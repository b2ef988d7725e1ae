using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Hangshot;

/// <summary>
/// Decoding captures: small thumbnails for the cards, the full picture for the viewer, and a
/// frame for a recording, since recordings hang too, with a frame from the video.
/// </summary>
/// <remarks>
/// Files are read through a stream opened for sharing and closed before returning, so a decode
/// never holds a screenshot open while Paint saves over it or the user deletes it, and WPF's
/// image cache, which is keyed by path, can never hand back the picture from before Paint saved.
/// </remarks>
internal static class Images
{
    public static bool IsVideo(string path) => ScreenshotWatcher.VideoExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// A frozen thumbnail whose long side is at most maxPixels; throws when the file can't be
    /// read, so callers on the UI thread use ThumbnailAsync for files they don't control.
    /// </summary>
    public static BitmapSource Thumbnail(string path, int maxPixels)
    {
        if (IsVideo(path))
            return VideoFrame(path, maxPixels);
        // Only the long side is limited, and WPF keeps the ratio: a 2880 x 1800 screenshot at
        // 480 is decoded straight to 480 x 300, never holding all 5 million pixels in memory.
        var size = Header(path);
        return Decode(path, image =>
        {
            if (Math.Max(size.Width, size.Height) <= maxPixels) return;
            if (size.Width >= size.Height) image.DecodePixelWidth = maxPixels;
            else image.DecodePixelHeight = maxPixels;
        });
    }

    /// <summary>Thumbnail off the UI thread; null when the file can't be read.</summary>
    public static Task<BitmapSource?> ThumbnailAsync(string path, int maxPixels) => Task.Run(() =>
    {
        try { return (BitmapSource?)Thumbnail(path, maxPixels); }
        catch (Exception e)
        {
            Log.Write($"Thumbnail failed for {path}: {e.Message}");
            return null;
        }
    });

    /// <summary>The whole picture at full size, frozen; null when it can't be read.</summary>
    public static BitmapSource? Full(string path)
    {
        try { return Decode(path, _ => { }); }
        catch (Exception e)
        {
            Log.Write($"Could not open {path}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The picture's size in pixels from its header alone, without decoding it; null for a video
    /// or a file that isn't a readable picture.
    /// </summary>
    public static Size? PixelSize(string path)
    {
        if (IsVideo(path)) return null;
        try { return Header(path); }
        catch (Exception e)
        {
            Log.Write($"Could not read the size of {path}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Runs work on a thread of its own in a single-threaded apartment, which the clipboard
    /// needs, so a slow clipboard round trip cannot stall the UI thread. The task completes with
    /// the work's result, or faults with its exception.
    /// </summary>
    public static Task<T> OnSta<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        }) { IsBackground = true, Name = "Hangshot STA" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    // DelayCreation reads only as far as the first frame's header.
    private static Size Header(string path)
    {
        using var stream = Open(path);
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                                         BitmapCacheOption.None).Frames[0];
        return new Size(frame.PixelWidth, frame.PixelHeight);
    }

    private static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>
    /// Decodes the whole file into memory (OnLoad), so the stream can close at once. Colour
    /// profiles are ignored: a broken ICC profile otherwise fails the decode, and screenshots
    /// are already in the screen's colours.
    /// </summary>
    private static BitmapSource Decode(string path, Action<BitmapImage> configure)
    {
        using var stream = Open(path);
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = stream;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        configure(image);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// A frame of a video, through the same shell thumbnailer Explorer uses, so every format
    /// Windows can preview works without a player or a window. Thumbnail-only: a recording
    /// that is still being written has no frame yet, and gets an exception rather than the
    /// generic file icon.
    /// </summary>
    private static BitmapSource VideoFrame(string path, int maxPixels)
    {
        const int ResizeToFit = 0x0, ThumbnailOnly = 0x8;
        var factoryId = typeof(IShellItemImageFactory).GUID;
        SHCreateItemFromParsingName(Path.GetFullPath(path), IntPtr.Zero, ref factoryId, out var factory);
        try
        {
            Marshal.ThrowExceptionForHR(factory.GetImage(new NativeSize { Width = maxPixels, Height = maxPixels },
                                                         ResizeToFit | ThumbnailOnly, out var bitmap));
            try
            {
                var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // A video frame is opaque, but the shell's bitmap can leave the alpha bytes at
                // zero, which WPF would draw as fully transparent; Bgr32 drops them. The copy
                // into a WriteableBitmap holds the pixels itself, with nothing left tied to the
                // handle freed below.
                var frame = new WriteableBitmap(new FormatConvertedBitmap(source, PixelFormats.Bgr32, null, 0));
                frame.Freeze();
                return frame;
            }
            finally { DeleteObject(bitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize { public int Width, Height; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(NativeSize size, int flags, out IntPtr bitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid id,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);
}
