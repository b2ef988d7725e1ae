/*
 * Decides whether a full-screen app occupies a given monitor. It first asks the shell for its
 * notification state and then checks whether the foreground window spans the whole monitor without
 * a title bar.
 */
using System;

namespace Hangshot;

internal static class FullScreen
{
    private static readonly uint OwnProcess = (uint)Environment.ProcessId;

    public static bool IsActive(Screen screen)
    {
        // Only states 3 and 4 count, and only when the query returns 0 for success.
        bool busy = Native.SHQueryUserNotificationState(out int state) == 0
            && (state == 3 || state == 4);
        if (busy && Native.GetForegroundWindow() is var fg
            && fg != IntPtr.Zero
            && Native.MonitorFromWindow(fg, Native.MONITOR_DEFAULTTONEAREST) == screen.Handle)
        {
            return true;
        }
        return ForegroundCovers(screen);
    }

    private static bool ForegroundCovers(Screen screen)
    {
        var win = Native.GetForegroundWindow();
        if (win == IntPtr.Zero || !Native.IsWindowVisible(win)) return false;

        Native.GetWindowThreadProcessId(win, out uint pid);
        // The app's own windows never count, so its own overlays cannot make the monitor look
        // full-screen.
        if (pid == OwnProcess) return false;

        var cls = Native.ClassName(win);
        // Desktop, taskbar and shell host windows are excluded by class name, since they can span
        // a monitor without being an app.
        if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd"
            || cls == "Shell_SecondaryTrayWnd" || cls == "Windows.UI.Core.CoreWindow"
            || cls == "XamlExplorerHostIslandWindow") return false;

        if (Native.MonitorFromWindow(win, Native.MONITOR_DEFAULTTONEAREST) != screen.Handle) return false;
        if (!Native.GetWindowRect(win, out var r)) return false;

        var b = screen.Bounds;
        // The window must reach or pass every edge of the monitor, so a window at
        // (-8,-8)-(1928,1088) covers a 1920×1080 monitor at the origin.
        if (r.Left > b.Left || r.Top > b.Top || r.Right < b.Right || r.Bottom < b.Bottom) return false;

        long style = Native.GetWindowLongPtr(win, Native.GWL_STYLE).ToInt64();
        // WS_CAPTION is a pair of bits, so a window with only one of them still counts as full
        // screen.
        return (style & Native.WS_CAPTION) != Native.WS_CAPTION;
    }
}
