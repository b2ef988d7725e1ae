using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;

namespace Hangshot;

internal static class InboxDialog
{
    private static readonly Lazy<BitmapSource?> icon = new(Load);

    /// <summary>
    /// The icon built into the running program, frozen so any window or thread can use it, or
    /// null when the program carries none.
    /// </summary>
    public static BitmapSource? AppIcon() => icon.Value;

    private static BitmapSource? Load()
    {
        try
        {
            if (Environment.ProcessPath is not { } exe) return null;
            // The largest size, since it is drawn up to 220 layout units across. ExtractIcon gives
            // null for a program without an icon of its own, where ExtractAssociatedIcon would
            // hand back Windows' generic program icon instead.
            using var extracted = Drawing.Icon.ExtractIcon(exe, 0, 256);
            if (extracted == null) return null;
            var image = Imaging.CreateBitmapSourceFromHIcon(extracted.Handle, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            Log.Write($"App icon unavailable: {ex.Message}");
            return null;
        }
    }
}
