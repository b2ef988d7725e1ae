using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Hangshot;

/// <summary>
/// A bare window for drawing over everything: transparent, borderless, topmost, out of the
/// taskbar, never activated and click-through, so it shows things without ever being in the way.
/// It is placed in physical pixels and draws its content in layout units at that monitor's DPI.
/// </summary>
internal sealed class Overlay : Window
{
    /// <summary>Made in the constructor, so callers can exclude the window from capture before it shows.</summary>
    public IntPtr Handle { get; }

    /// <summary>Raised once a shown window has actually reached the screen.</summary>
    public event Action? Visible;

    private Native.RECT? placed;
    private TimeSpan? firstFrame;
    private bool waiting;

    public Overlay()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Handle = new WindowInteropHelper(this).EnsureHandle();
        // TRANSPARENT on a layered window lets every click through to whatever is below.
        Native.SetExStyle(Handle, Native.ExStyle(Handle)
            | Native.WS_EX_TRANSPARENT | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
        Closed += delegate { CompositionTarget.Rendering -= OnRendering; };
    }

    /// <summary>Sets the window's rectangle in physical pixels, virtual-screen coordinates.</summary>
    public void Place(int x, int y, int width, int height)
    {
        placed = new Native.RECT { Left = x, Top = y, Right = x + width, Bottom = y + height };
        Apply(0);
    }

    /// <summary>Shows the window on top without taking the focus from anything.</summary>
    public void ShowQuietly()
    {
        bool wasShown = IsVisible;
        Show();
        // Placed again once shown: a window that crossed to a monitor of another DPI while hidden
        // is resized by the DPI change when it appears, and this puts the pixels back.
        Apply(Native.SWP_SHOWWINDOW);
        if (wasShown || waiting) return;
        waiting = true;
        firstFrame = null;
        CompositionTarget.Rendering += OnRendering;
    }

    private void Apply(uint flags)
    {
        // Issued twice: when the move changes the DPI, the system resizes the window after the
        // first call to keep its layout size (300 px at 1x would become 450 px at 1.5x), and the
        // second call, now at the new DPI, sets the exact size. The content then fills it at that
        // monitor's scale.
        for (int i = 0; i < 2; i++)
        {
            if (placed is { } r)
                Native.SetWindowPos(Handle, Native.HWND_TOPMOST, r.Left, r.Top, r.Width, r.Height, Native.SWP_NOACTIVATE | flags);
            else
                Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                    Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | flags);
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // The first frame after Show is the one that draws the window; once a frame with a later
        // time begins, that one has been composed onto the screen. A repeat of the same time is a
        // second pass of one frame, not a new frame.
        var time = ((RenderingEventArgs)e).RenderingTime;
        if (firstFrame == null) { firstFrame = time; return; }
        if (time == firstFrame) return;
        CompositionTarget.Rendering -= OnRendering;
        waiting = false;
        // Hidden again before it got there, it was never seen.
        if (IsVisible) Visible?.Invoke();
    }
}
