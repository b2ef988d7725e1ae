using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Hangshot;

/// <summary>
/// Windows that must let clicks through wherever nothing of theirs is: the line catches clicks only
/// while the pointer is on a card, and lets them through again once it leaves. Its own mouse moves
/// do that inside the window; the pointer can also leave in one jump, from a card straight out
/// past the window's edge, and then no move inside ever says so. The backstop here notices the
/// pointer gone and puts the click-through back.
/// </summary>
internal static class ClickThrough
{
    /// <summary>
    /// Each tracked window, with whether the pointer has been seen inside it since it last started
    /// catching clicks.
    /// </summary>
    private static readonly Dictionary<IntPtr, bool> tracked = new();
    private static DispatcherTimer? timer;

    /// <summary>Probe points this far apart, in pixels: about 60 x 10 over a 1920 x 315 line.</summary>
    private const int Step = 32;

    public static void Track(IntPtr hwnd)
    {
        tracked[hwnd] = false;
        if (timer != null) return;
        // A tenth of a second is too short to notice a stray click, and a tick costs a few calls
        // per window.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.1) };
        timer.Tick += delegate { Check(); };
        timer.Start();
    }

    private static void Check()
    {
        var pointer = Native.Cursor();
        foreach (var hwnd in tracked.Keys.ToList())
        {
            if (!IsWindow(hwnd)) { tracked.Remove(hwnd); continue; }
            if ((Native.ExStyle(hwnd) & Native.WS_EX_TRANSPARENT) != 0 || !Native.IsWindowVisible(hwnd))
            {
                tracked[hwnd] = false;
                continue;
            }
            Native.GetWindowRect(hwnd, out var r);
            if (r.Contains(pointer)) { tracked[hwnd] = true; continue; }
            // Only a pointer that was inside and has left counts: a window made to catch clicks
            // before the pointer arrives (the drop strip armed for a file drag) is left as it is.
            if (!tracked[hwnd] || Busy()) continue;
            tracked[hwnd] = false;
            // Through the line's own switch, so its record of the style stays true and it can
            // catch clicks again later.
            if (HwndSource.FromHwnd(hwnd)?.RootVisual is LineWindow line) line.SetPassThrough(true);
            else Native.SetExStyle(hwnd, Native.ExStyle(hwnd) | Native.WS_EX_TRANSPARENT);
        }
    }

    /// <summary>
    /// A press, a grab or an open menu may carry the pointer outside while the window must keep
    /// taking input; the window is let go once that is over.
    /// </summary>
    private static bool Busy() => GrabState.IsDragging || GrabState.MenuOpen
        || (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0 || (GetAsyncKeyState(VK_RBUTTON) & 0x8000) != 0;

    /// <summary>
    /// Points on the screen, in a grid over each tracked window, where that window would take a
    /// click with nothing of its own under it: Windows hands it the point, but its content has
    /// nothing there to hit. Each entry names the window found there and the point, e.g.
    /// "LineWindow@976,16".
    /// </summary>
    public static List<string> Blocked(Screen screen)
    {
        var blocked = new List<string>();
        var b = screen.Bounds;
        foreach (var hwnd in tracked.Keys)
        {
            if (!Native.IsWindowVisible(hwnd) || !Native.GetWindowRect(hwnd, out var w)) continue;
            int left = Math.Max(w.Left, b.Left), top = Math.Max(w.Top, b.Top);
            int right = Math.Min(w.Right, b.Right), bottom = Math.Min(w.Bottom, b.Bottom);
            var root = HwndSource.FromHwnd(hwnd)?.RootVisual;
            for (int y = top + Step / 2; y < bottom; y += Step)
                for (int x = left + Step / 2; x < right; x += Step)
                {
                    var p = new Native.POINT { X = x, Y = y };
                    if (GetAncestor(WindowFromPoint(p), GA_ROOT) != hwnd || Hits(root, p)) continue;
                    blocked.Add($"{root?.GetType().Name ?? Native.ClassName(hwnd)}@{x},{y}");
                }
        }
        return blocked;
    }

    /// <summary>Whether the window's content has something that takes the mouse at a screen pixel.</summary>
    private static bool Hits(Visual? root, Native.POINT p)
    {
        // A window is tested by its content: its own transparent background would hit everywhere.
        var content = root is Window { Content: Visual inside } ? inside : root;
        if (content == null) return false;
        try { return VisualTreeHelper.HitTest(content, content.PointFromScreen(new Point(p.X, p.Y))) != null; }
        catch (InvalidOperationException) { return false; }  // not connected to its window
    }

    private const int VK_LBUTTON = 1, VK_RBUTTON = 2;
    private const uint GA_ROOT = 2;

    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Native.POINT p);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
}
