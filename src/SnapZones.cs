/*
 * Puts a thin, almost invisible, topmost window on the left and right edge of each screen's work
 * area, and each one accepts drops. When a drag enters a zone, the single shared preview overlay
 * shows a tinted box over the half of that monitor a drop would fill. Dropping records the screen
 * and side in Chosen. The Zone windows call back into their owner's Hover and set Chosen, so the
 * owner must outlive them; Dispose closes every zone and the preview.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Hangshot;

/// <summary>Invisible drop zones along the screen edges: drag a screenshot from the inbox to the left or right edge
/// and it lands in half that monitor.</summary>
internal sealed class SnapZones : IDisposable
{
    /// <summary>
    /// Holds two zones per screen, added in left-then-right order by the constructor.
    /// </summary>
    private readonly List<Zone> zones = [];
    private readonly Border previewBox;
    private readonly Overlay preview = new();
    /// <summary>
    /// Null until the first drop; only Drop sets it and nothing here clears it, so it holds the
    /// most recent drop.
    /// </summary>
    public (Screen Screen, bool Left)? Chosen { get; private set; }

    public SnapZones()
    {
        // Starts at opacity 0 so the hover animation fades in from invisible; the margin insets
        // the box 8 units inside the half.
        previewBox = new Border {
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2),
            Margin = new Thickness(8),
            Background = new SolidColorBrush(Color.FromArgb(48, 91, 108, 245)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(176, 91, 108, 245)),
            Opacity = 0,
        };
        preview.Content = previewBox;
        foreach (var screen in Screen.All()) { zones.Add(new Zone(this, screen, left: true)); zones.Add(new Zone(this, screen, left: false)); }
        foreach (var zone in zones) zone.ShowQuietly();
    }

    private void Hover(Screen screen, bool left, bool on)
    {
        if (on)
        {
            // Uses the same rectangle a viewer on that half would fill, so the preview matches
            // where the drop will land.
            var r = ViewerWindow.Half(screen, left);
            preview.Place(r.Left, r.Top, r.Width, r.Height);
            preview.ShowQuietly();
            previewBox.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromSeconds(0.12)));
        }
        else
        {
            // Removing the animation first is required, because a running animation's value
            // overrides a locally set Opacity.
            previewBox.BeginAnimation(UIElement.OpacityProperty, null);
            previewBox.Opacity = 0;
            preview.Hide();
        }
    }

    public void Dispose()
    {
        foreach (var zone in zones) zone.Close();
        preview.Close();
    }

    private sealed class Zone : Window
    {
        private readonly nint handle;
        public Zone(SnapZones owner, Screen screen, bool left)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // Alpha 1 rather than fully transparent, because fully transparent pixels of a layered
            // window receive no mouse or drag input; this keeps the zone droppable while it looks
            // invisible.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            AllowDrop = true;
            // Creates the native window before Show, so the extended styles and position below
            // apply before it first appears.
            handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            // NOACTIVATE keeps focus with the app being dragged from; TOOLWINDOW keeps the zone
            // out of Alt+Tab.
            Native.SetExStyle(handle, Native.ExStyle(handle) | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
            var work = screen.Work;
            // Works in physical pixels: it converts to device-independent units, takes 5% with a
            // floor of 40, then converts back. For a 1920-wide work area at scale 1.5 this gives
            // 1280 × 0.05 = 64, times 1.5 = 96 pixels; at 600 wide and scale 1 it gives 30, raised
            // to 40.
            int width = (int)Math.Round(Math.Max(40, work.Width / screen.Scale * 0.05) * screen.Scale);
            int x = left ? work.Left : work.Right - width;
            // Issued twice in a row, like the converging loop in ViewerWindow.Place.
            for (int i = 0; i < 2; i++) Native.SetWindowPos(handle, Native.HWND_TOPMOST, x, work.Top, width, work.Height, Native.SWP_NOACTIVATE);
            // Copy tells the drag source the data is only read, and Handled stops the event from
            // routing further.
            DragEnter += (_, e) => { e.Effects = DragDropEffects.Copy; e.Handled = true; owner.Hover(screen, left, true); };
            DragOver += (_, e) => { e.Effects = DragDropEffects.Copy; e.Handled = true; };
            DragLeave += (_, _) => owner.Hover(screen, left, false);
            // Hides the preview here because a completed drop ends the drag without raising
            // DragLeave.
            Drop += (_, e) => { e.Effects = DragDropEffects.Copy; e.Handled = true; owner.Hover(screen, left, false); owner.Chosen = (screen, left); };
        }
        public void ShowQuietly()
        {
            Show();
            // Re-asserts topmost and shows the window without activating it, so showing a zone
            // never takes focus.
            Native.SetWindowPos(handle, Native.HWND_TOPMOST, 0, 0, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
        }
    }
}
