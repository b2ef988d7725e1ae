using System.Runtime.InteropServices;

namespace Hangshot;
/// <summary>
/// Which screen area a saved image was taken from, guessed from its pixel size.
/// </summary>
/// <remarks>
/// An image exactly the size of a monitor is placed on that monitor; when several monitors share
/// that size, the one under the cursor wins. Otherwise a foreground window within two pixels of
/// the image's size is taken. Returns null when nothing matches, and the caller falls back to the
/// live screen list.
/// </remarks>
internal static class CaptureArea
{
    public static Native.RECT? Of(string path)
    {
        // The DWM attribute index for the window's visible frame, without the invisible resize
        // borders that GetWindowRect includes.
        const int ExtendedFrameBounds = 9;
        if (Images.PixelSize(path) is not { } size)
            return null;
        // Size is taken as whole pixels, so a fractional value is truncated.
        int w = (int)size.Width, h = (int)size.Height;
        static bool Near(int pixels, int rect) => Math.Abs(pixels - rect) <= 2;

        // The first screen with a matching size decides only that some monitor matches; the one
        // under the pointer is preferred when it matches too.
        foreach (var screen in Screen.All())
            if (screen.Bounds.Width == w && screen.Bounds.Height == h)
            {
                var under = Screen.UnderPointer();
                return under.Bounds.Width == w && under.Bounds.Height == h
                    ? under.Bounds
                    : screen.Bounds;
            }

        var foreground = Native.GetForegroundWindow();
        // Zero from DwmGetWindowAttribute means success; any other result skips the window match.
        if (foreground != nint.Zero
            && Native.DwmGetWindowAttribute(foreground, ExtendedFrameBounds, out var bounds,
                   Marshal.SizeOf<Native.RECT>()) == 0
            && Near(w, bounds.Width) && Near(h, bounds.Height))
            return bounds;
        return null;
    }
}
