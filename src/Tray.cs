using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Hangshot;

/// <summary>The notification-area glyph, drawn from its vector path at the tray's icon size and
/// tinted to whatever ink the taskbar uses. Left-click opens settings; right-click pops the menu.
/// While recording, a red dot sits on the glyph and the tooltip says so.</summary>
internal sealed class Tray : IDisposable
{
    private readonly NotifyIcon icon = new();
    private readonly Action<Native.POINT> showMenu;

    public Tray(Action<Native.POINT> showMenu, Action openSettings)
    {
        this.showMenu = showMenu;
        icon.Text = "Hangshot";
        Redraw();
        icon.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) openSettings();
            else if (e.Button == MouseButtons.Right) showMenu(Native.Cursor());
        };
        icon.Visible = true;
        // The taskbar can flip white↔black under us — re-read every time the preferences change.
        SystemEvents.UserPreferenceChanged += PreferenceChanged;
    }

    private void PreferenceChanged(object? sender, UserPreferenceChangedEventArgs e) => Redraw();

    /// <summary>Recording state shows in the glyph and the tooltip.</summary>
    bool recording;
    public void SetRecording(bool on)
    {
        recording = on;
        Redraw();
        icon.Text = on ? "Hangshot – recording" : "Hangshot";
    }

    private IntPtr hicon;

    private void Redraw()
    {
        // The glyph is rendered at the system's small-icon size, so it stays sharp at any display
        // scaling.
        int size = SystemInformation.SmallIconSize.Width;
        var ink = Theme.TaskbarIsDark ? Color.White : Color.FromArgb(28, 28, 30);   // #1C1C1E
        using var glyph = Draw(size, ink);
        // The red dot is painted over the freshly drawn glyph.
        if (recording)
        {
            using var g = Graphics.FromImage(glyph);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The dot is half the icon wide and sits in the bottom-right corner: at 16 px it is 8
            // px across, drawn from (8, 8).
            float d = size * 0.5f;
            using var dot = new SolidBrush(Color.FromArgb(255, 69, 79));
            g.FillEllipse(dot, size - d, size - d, d, d);
        }
        // The previous handle stays alive until the new icon is assigned, so the tray never points
        // at a freed handle.
        var old = hicon;
        // GetHicon creates an unmanaged icon handle that must be freed with DestroyIcon;
        // Icon.FromHandle does not take ownership of it.
        hicon = glyph.GetHicon();
        icon.Icon = Icon.FromHandle(hicon);
        if (old != IntPtr.Zero) DestroyIcon(old);
    }

    /// <summary>The mark drawn from its vector path at a given size.</summary>
    public static Bitmap Draw(int size, Color ink)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // All coordinates below are on a 16-unit grid, so at 24 px one unit is 1.5 px.
        float u = size / 16f;

        using var pen = new Pen(ink, 1.1f * u) { StartCap = LineCap.Round, EndCap = LineCap.Round };

        // Wind band above the frames.
        g.DrawBezier(pen, 0.8f * u, 2.6f * u, 5.5f * u, 5.2f * u, 10.5f * u, 5.2f * u, 15.2f * u, 2.6f * u);

        // Two tilted photo tiles: the taller outlined, the shorter inked.
        // Each rotates about its own top centre.
        void Photo(float cx, float top, float w, float h, float angle, bool filled)
        {
            // Each tile's translate and rotate are undone afterwards so they do not carry into the
            // next tile.
            var st = g.Save();
            g.TranslateTransform(cx * u, top * u);
            g.RotateTransform(angle);
            // The tile is centred on x = 0 with its top at y = 0, which puts the rotation pivot at
            // its top centre.
            using var path = Rounded(-w / 2 * u, 0, w * u, h * u, 1.4f * u);
            if (filled) { using var b = new SolidBrush(ink); g.FillPath(b, path); }
            else g.DrawPath(pen, path);
            g.Restore(st);
        }
        Photo(4.9f, 4.4f, 5.4f, 7.6f, -4, false);
        Photo(11.1f, 4.4f, 5.0f, 6.4f, 3, true);
        return bmp;
    }

    private static GraphicsPath Rounded(float x, float y, float w, float h, float r)
    {
        var p = new GraphicsPath();
        // Corners go clockwise from top-left, and r should be no more than half of w and h.
        p.AddArc(x, y, 2 * r, 2 * r, 180, 90);
        p.AddArc(x + w - 2 * r, y, 2 * r, 2 * r, 270, 90);
        p.AddArc(x + w - 2 * r, y + h - 2 * r, 2 * r, 2 * r, 0, 90);
        p.AddArc(x, y + h - 2 * r, 2 * r, 2 * r, 90, 90);
        p.CloseFigure();
        return p;
    }

    public void Dispose()
    {
        // The static event would otherwise keep this tray alive and redraw its freed icon.
        SystemEvents.UserPreferenceChanged -= PreferenceChanged;
        icon.Visible = false;
        icon.Dispose();
        // The last handle made by Redraw is freed here.
        if (hicon != IntPtr.Zero) DestroyIcon(hicon);
    }

    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr h);
}
