using System.Runtime.InteropServices;

namespace Hangshot;

/// <summary>
/// One display, read once when the object is made: its rectangles in physical pixels
/// (virtual-screen coordinates) and its own DPI, since the app is per-monitor DPI aware.
/// </summary>
internal sealed class Screen
{
    /// <summary>The HMONITOR, the same value MonitorFromWindow gives for a window on it.</summary>
    public IntPtr Handle { get; }
    public Native.RECT Bounds { get; }
    /// <summary>The bounds less the taskbar and any docked bars.</summary>
    public Native.RECT Work { get; }
    /// <summary>The monitor's DPI over 96: 144 DPI gives 1.5.</summary>
    public double Scale { get; }

    private Screen(IntPtr monitor)
    {
        Handle = monitor;
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(monitor, ref info);
        Bounds = info.rcMonitor;
        Work = info.rcWork;
        // The effective DPI is the one Windows scales this monitor's windows by; should the query
        // fail, 96 keeps the pixel and layout sizes equal rather than dividing by zero.
        Scale = GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out uint dpi, out _) == 0 && dpi > 0 ? dpi / 96.0 : 1;
    }

    public bool SameAs(Screen other) => other.Handle == Handle;

    /// <summary>The primary display is the one whose top-left corner is the origin.</summary>
    public static Screen Primary() => new(MonitorFromPoint(default, MONITOR_DEFAULTTOPRIMARY));

    public static Screen UnderPointer() => FromPoint(Native.Cursor());

    /// <summary>A point off every display counts for the nearest one.</summary>
    public static Screen FromPoint(Native.POINT p) => new(MonitorFromPoint(p, Native.MONITOR_DEFAULTTONEAREST));

    /// <summary>Every display, never empty: with nothing enumerated the primary stands alone.</summary>
    public static List<Screen> All()
    {
        var handles = new List<IntPtr>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) => { handles.Add(monitor); return true; }, IntPtr.Zero);
        var screens = handles.Select(h => new Screen(h)).ToList();
        if (screens.Count == 0) screens.Add(Primary());
        return screens;
    }

    private const uint MONITOR_DEFAULTTOPRIMARY = 1;
    private const int MDT_EFFECTIVE_DPI = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public Native.RECT rcMonitor, rcWork;
        public uint dwFlags;
    }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr dc, IntPtr rect, IntPtr data);

    [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(Native.POINT p, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
}
