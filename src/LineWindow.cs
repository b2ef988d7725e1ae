using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Hangshot;

// The part of the app you can see: a transparent, click-through strip along the
// top edge of the work area, with screenshots hanging from it. Two canvases:
// `root` is the window's clipped surface and `stage` holds the rope, the hint
// and the cards; shifting the stage up and down is the show animation.
internal sealed class LineWindow : Window
{
    private readonly Line line;
    private readonly Canvas root;
    private readonly Canvas stage;
    private readonly TranslateTransform stageShift = new();
    private readonly ScaleTransform stageScale = new();
    private readonly Rope rope = new();
    private readonly Canvas cardsLayer;
    private Grid hint;
    private readonly Dictionary<Guid, PeggedView> views = new();
    private readonly Anim reveal = new(-222);
    private readonly Anim hintOpacity = new(0);
    private readonly FrameLoop loop;
    private readonly System.Windows.Shapes.Rectangle dropStrip = new()
    {
        Fill = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
        Visibility = Visibility.Collapsed
    };

    public const double DropStripHeight = 6;

    public IntPtr Handle { get; }

    // The screen the line was last placed on.
    public Screen? Screen { get; private set; }

    public LineWindow(Line line)
    {
        this.line = line;
        loop = new FrameLoop(Frame, "line");

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Title = "Hangshot";

        // The stage is scaled first and then shifted, so everything on it
        // moves together.
        var stageTransform = new TransformGroup();
        stageTransform.Children.Add(stageScale);
        stageTransform.Children.Add(stageShift);

        root = new Canvas { ClipToBounds = true };
        stage = new Canvas { RenderTransform = stageTransform };
        cardsLayer = new Canvas();
        hint = MakeHint();
        stage.Children.Add(rope);
        stage.Children.Add(hint);
        stage.Children.Add(cardsLayer);
        root.Children.Add(stage);
        Content = root;

        // The handle is forced here so the extended styles, click-through tracking and capture
        // exclusion can be set before the window is first shown.
        Handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        Native.SetExStyle(Handle,
            Native.ExStyle(Handle) | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TRANSPARENT);
        // firstFrameShown gates warming and the hidden DPI move: both rely on the window having
        // rendered once.
        ContentRendered += delegate
        {
            firstFrameShown = true;
            Warm();
        };
        ClickThrough.Track(Handle);
        ScreenGrab.Exclude(Handle);
        SizeChanged += delegate { Relayout(); };

        // Files can be dropped onto the line; a reorder drag in progress is not
        // a file drop.
        AllowDrop = true;
        root.Children.Add(dropStrip);
        DragEnter += delegate (object _, DragEventArgs e)
        {
            Accept(e);
            // Only a file drag the line accepts raises the hover event; a reorder drag of the
            // line's own cards never does.
            if (line.DraggingId == null && e.Effects != DragDropEffects.None) FilesHovering?.Invoke(true);
        };
        DragOver += delegate (object _, DragEventArgs e) { Accept(e); };
        DragLeave += delegate (object _, DragEventArgs e)
        {
            if (line.DraggingId == null) FilesHovering?.Invoke(false);
        };
        Drop += delegate (object _, DragEventArgs e)
        {
            Accept(e);
            if (line.DraggingId != null || e.Effects == DragDropEffects.None) return;
            // The cursor is read in screen pixels because SlotAt works from the native window
            // rect; with no slot under it, files go to the end.
            var cursor = Native.Cursor();
            FilesDropped?.Invoke(DroppedFiles(e.Data)!, SlotAt(cursor) ?? line.Items.Count);
        };

        // Once the cursor is clear of every card, clicks go back to passing
        // through to the windows underneath.
        MouseMove += delegate (object _, System.Windows.Input.MouseEventArgs e)
        {
            // While the drop strip, a grab, a menu or a pressed card is active, the window must
            // keep taking input, so pass-through is left alone.
            if (dropStrip.IsVisible || GrabState.IsDragging || GrabState.MenuOpen || line.PressedId != null) return;
            var p = e.GetPosition(root);
            foreach (var rect in line.HitRects.Values)
            {
                // The rect is a copy from the dictionary, so inflating it by 4 DIPs gives a small
                // margin without changing the stored rect.
                rect.Inflate(4, 4);
                if (rect.Contains(p)) return;
            }
            SetPassThrough(true);
        };

        line.Changed += Sync;
        line.Gust += delegate
        {
            foreach (var view in views.Values) view.Breeze();
            Kick();
        };
        line.RevealedChanged += delegate
        {
            // Showing springs to rest at 0; hiding eases back to -222, the same off-screen value
            // reveal starts at.
            if (line.Revealed) reveal.Spring(0, 0.42, 0.82);
            else reveal.Tween(-222, 0.22, Ease.In);
            Kick();
        };
        // Theme changes may come from another thread, so the rebuild is posted to the dispatcher.
        Theme.Changed += delegate { Dispatcher.BeginInvoke(RebuildForTheme); };
        Settings.Changed += delegate (Settings.Area area)
        {
            if (!area.HasFlag(Settings.Area.Line)) return;
            ApplyScale();
            Relayout();
        };
        ApplyScale();
        Sync();
    }

    // The hint is baked from the colours it looks up, so it has to be rebuilt
    // when the theme changes rather than left behind in the old one.
    private static Grid MakeHint()
    {
        var hint = new Grid { IsHitTestVisible = false, Opacity = 0 };
        var pillGlass = Theme.Glass(14, false, 1.2);
        hint.Children.Add(pillGlass);
        hint.Children.Add(new TextBlock
        {
            Text = Loc.L("Take a screenshot and it will hang here", "Haz una captura y se quedará colgada aquí", "Faites une capture, elle s’accrochera ici"),
            FontFamily = Theme.Font, FontSize = 12, FontWeight = FontWeights.Medium,
            Foreground = Theme.Secondary,
            Margin = new Thickness(12, 6, 12, 6)
        });
        // The glass corners follow the pill's height.
        hint.SizeChanged += delegate(object _, SizeChangedEventArgs e)
        {
            foreach (UIElement child in pillGlass.Children)
                if (child is System.Windows.Shapes.Rectangle r) r.RadiusX = r.RadiusY = e.NewSize.Height / 2;
        };
        return hint;
    }

    // The hint and the cards are baked from the colours they look up, so theme
    // changes rebuild rather than letting the line run on the old theme.
    private void RebuildForTheme()
    {
        stage.Children.Remove(hint);
        hint = MakeHint();
        hintSize = Size.Empty;
        // Index 1 keeps the hint between the rope and the cards layer, as in the constructor.
        stage.Children.Insert(1, hint);
        foreach (var view in views.Values) cardsLayer.Children.Remove(view.Holder);
        views.Clear();
        // Every view was dropped, so Sync recreates them all; quietly asks the new views to skip
        // their entrance.
        Sync(quietly: true);
    }

    // The user's card size, clamped to 0.6–1.6. Widths and grabbing go through
    // the same number.
    public double CardScale => Math.Clamp(Settings.Current.CardScale, 0.6, 1.6);

    private void ApplyScale() => stageScale.ScaleX = stageScale.ScaleY = CardScale;

    // Brings the line back on top when another app's window has got above it.
    public void KeepOnTop()
    {
        // SWP_NOACTIVATE: never take focus from whatever is in front.
        if (IsVisible && CoveredByOtherApp())
            Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    // Only a visible window of another process above ours counts, and not one
    // that is cloaked.
    private bool CoveredByOtherApp()
    {
        uint mine = (uint)Environment.ProcessId;
        for (var w = GetWindow(Handle, GW_HWNDPREV); w != IntPtr.Zero; w = GetWindow(w, GW_HWNDPREV))
        {
            if (!Native.IsWindowVisible(w)) continue;
            Native.GetWindowThreadProcessId(w, out uint pid);
            if (pid == mine) continue;
            // A failed cloak query counts as covered, so an unreadable window still brings the
            // line back on top.
            if (DwmGetWindowAttribute(w, DWMWA_CLOAKED, out int cloaked, sizeof(int)) != 0 || cloaked == 0) return true;
        }
        return false;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);

    private const uint GW_HWNDPREV = 3;
    private const int DWMWA_CLOAKED = 14;

    // Fits the line to the top of the chosen screen's work area, full width and
    // 210 DIPs tall at the current card scale.
    public void PlaceOnScreen(Screen? screen = null)
    {
        screen = Settings.Current.ScreenMode == "primary" ? Screen.Primary() : (screen ?? Screen.UnderPointer());
        Screen = screen;
        var work = screen.Work;
        // Height is in device pixels: at CardScale 1.0 on a 1.5x screen, 210 × 1 × 1.5 = 315.
        int height = (int)Math.Round(210 * CardScale * screen.Scale);
        Native.RECT cur; Native.GetWindowRect(Handle, out cur);
        bool dpiChanged = Math.Abs(Dpi - screen.Scale) > 0.01;
        // Nothing moves when the rect already matches and the DPI is unchanged, which avoids
        // needless relayouts.
        if (!dpiChanged && cur.Left == work.Left && cur.Top == work.Top && cur.Width == work.Width && cur.Height == height)
            return;
        // A hidden line moving to a screen of another DPI is shown for the move.
        bool prepareHidden = !IsVisible && dpiChanged && firstFrameShown;
        // Only after the first frame, since the show is there to let the DPI change take effect.
        if (prepareHidden) Show();
        // The placement is issued twice; with a DPI change the first call can be resized again by
        // the system.
        for (int attempt = 0; attempt < 2; attempt++) Native.SetWindowPos(Handle, Native.HWND_TOPMOST,
            work.Left, work.Top, work.Width, height, Native.SWP_NOACTIVATE);
        if (prepareHidden) Hide();
        // This checks the DPI again after the move, so the log line notes only a mismatch that is
        // still there.
        if (Math.Abs(Dpi - screen.Scale) > 0.01)
            Log.Write($"Line drawn at {Dpi:0.##}x on a {screen.Scale:0.##}x screen");
        Relayout();
    }

    // The window's DPI scale: native rects are in pixels, everything else in
    // this file is in DIPs.
    public double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;

    // The width in DIPs from the native rect, or the laid-out width when that
    // rect is empty.
    public double LineWidth { get { Native.GetWindowRect(Handle, out var r); return r.Width > 0 ? r.Width / Dpi : ActualWidth; } }
    // Layout space is the line width in card-scale units (see CardScale): it
    // grows as cards shrink, so the same number of cards still fills the strip.
    private double StageWidth => LineWidth / CardScale;
    public Native.RECT FrameInPixels { get { Native.GetWindowRect(Handle, out var r); return r; } }
    // Shows the line topmost without activating it.
    public void ShowQuietly()
    {
        Show();
        Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
        if (Screen != null) PlaceOnScreen(Screen);
        Warm();
    }
    private bool warmPending, firstFrameShown;

    public event Action<bool>? FilesHovering;
    public event Action<List<string>, int>? FilesDropped;

    public void ShowDropStrip(bool on)
    {
        dropStrip.Width = LineWidth;
        dropStrip.Height = DropStripHeight;
        dropStrip.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        SetPassThrough(!on);
    }
    // A reorder is a move; files the line can take are a copy.
    private void Accept(DragEventArgs e)
    {
        // A reorder drag always wins over a file drop, even when files are in the data.
        e.Effects = line.DraggingId != null ? DragDropEffects.Move
            : DroppedFiles(e.Data)!.Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private static List<string>? DroppedFiles(System.Windows.IDataObject data)
    {
        var paths = new List<string>();
        if (data.GetData(DataFormats.FileDrop) is string[] files)
            foreach (var f in files)
                if (File.Exists(f) && ScreenshotWatcher.IsCandidate(f)) paths.Add(f);
        return paths;
    }

    public void CatchDrops(bool on)
    {
        // An alpha of 1 is invisible but still hit-testable, so the whole window can catch a drop.
        root.Background = on ? new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) : null;
        if (on) SetPassThrough(false);
    }

    public int? SlotAt(Native.POINT p)
    {
        if (Screen == null || !IsVisible || line.Items.Count == 0) return null;
        var r = FrameInPixels;
        // Right is exclusive and Bottom inclusive, so a point on the bottom edge still counts.
        if (p.X < r.Left || p.X >= r.Right || p.Y < r.Top || p.Y > r.Bottom) return null;

        // Pixels are taken to DIPs and then to stage units. For example, 600 px from the left at
        // 1.5x and card scale 1.25 gives 600 / 1.5 / 1.25 = 320.
        double lineDip = (p.X - r.Left) / Dpi / CardScale;
        double stageW = StageWidth;
        int best = 0;
        double bestDist = double.MaxValue;
        // The slot is the card whose resting x is nearest; with one card it is always slot 0.
        for (int i = 0; i < line.Items.Count; i++)
        {
            double d = Math.Abs(Layout.X(i, line.Items.Count, stageW) - lineDip);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }
    // Shows a card's hover state without the pointer being over it.
    internal void DemoHover(Guid id, bool on) { if (views.TryGetValue(id, out var v)) v.SetHovering(on); }

    public Native.RECT? CardFrame(Guid id)
    {
        int index = line.Items.FindIndex(i => i.Id == id);
        if (index < 0 || !views.TryGetValue(id, out var view) || Screen == null) return null;
        var r = view.RestingCardRect(index, line.Items.Count, StageWidth);
        var frame = FrameInPixels;
        double f = Dpi * CardScale;  // stage DIPs to window pixels
        return new Native.RECT
        {
            Left = frame.Left + (int)Math.Round(r.Left * f),
            Top = frame.Top + (int)Math.Round(r.Top * f),
            Right = frame.Left + (int)Math.Round(r.Right * f),
            Bottom = frame.Top + (int)Math.Round(r.Bottom * f),
        };
    }

    private void Sync() => Sync(quietly: false);
    private void Sync(bool quietly)
    {
        double w = StageWidth;
        var ids = new HashSet<Guid>(line.Items.Select(i => i.Id));

        // ToList copies the keys first, since views changes inside the loop.
        foreach (var removed in views.Keys.Where(k => !ids.Contains(k)).ToList())
        {
            cardsLayer.Children.Remove(views[removed].Holder);
            // The hit rect goes with the view, so a removed card can't keep clicks from passing
            // through.
            views.Remove(removed); line.HitRects.Remove(removed);
        }

        bool added = false;
        for (int i = 0; i < line.Items.Count; i++)
        {
            var item = line.Items[i];
            double target = Layout.X(i, line.Items.Count, w);
            if (!views.TryGetValue(item.Id, out var view))
            {
                view = new PeggedView(item, line, this, target, quietly);
                views[item.Id] = view;
                cardsLayer.Children.Add(view.Holder);
                added = true;
            }
            else view.MoveTo(target);
        }

        hintOpacity.Tween(line.Items.Count == 0 ? 1 : 0, 0.3, Ease.InOut);
        Kick();
        // Only new cards need warming; cards that just move are already rendered.
        if (added) Warm();
    }
    private void Relayout()
    {
        double w = StageWidth;
        rope.Update(w);
        root.Width = ActualWidth; root.Height = ActualHeight;
        for (int i = 0; i < line.Items.Count; i++)
            if (views.TryGetValue(line.Items[i].Id, out var v)) v.X.Set(Layout.X(i, line.Items.Count, w));
        Kick();
    }

    public void Kick() => loop.Start();

    private Size hintSize = Size.Empty;
    private int warming;
    public void SetPassThrough(bool on)
    {
        // The early return skips the native style call when nothing changes, which happens on
        // every mouse move.
        if (passThrough == on) return;
        passThrough = on;
        long ex = Native.ExStyle(Handle);
        Native.SetExStyle(Handle, on ? ex | Native.WS_EX_TRANSPARENT : ex & ~Native.WS_EX_TRANSPARENT);
    }

    private bool passThrough = true;

    // Asks for a few hidden frames, so the cards are already rendered when the
    // line is next shown.
    private void Warm()
    {
        warmPending = true;
        Kick();
    }
    private void StartWarm()
    {
        warmPending = false;
        // Warming runs only on a shown-once, visible but hidden line with cards, and is never
        // restarted while a run is going.
        if (!firstFrameShown || !IsVisible || line.Revealed || reveal.Value > -210 || warming > 0 || views.Count == 0) return;

        // Three frames: the decrement in Frame makes two of them near-transparent at rest, and the
        // third puts opacity back to 1.
        warming = 3;
    }

    private bool Frame(double dt)
    {
        double w = StageWidth;
        bool go = reveal.Step(dt);
        go |= hintOpacity.Step(dt);

        // The reveal slides the whole stage.
        stageShift.Y = reveal.Value * CardScale;

        if (warmPending) StartWarm();
        if (warming > 0)
        {
            // While warming, the stage sits at rest and all but transparent.
            bool active = --warming > 0 && !line.Revealed;
            // Opacity 0.001 rather than 0 keeps the cards drawn while showing nothing.
            stage.Opacity = active ? 0.001 : 1;
            if (active) stageShift.Y = 0;
            go = true;
        }

        hint.Opacity = hintOpacity.Value;
        if (hint.Opacity > 0)
        {
            // The hint's size is measured once and cached; RebuildForTheme clears it to Empty so
            // the new hint is measured again.
            if (hintSize.IsEmpty) { hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); hintSize = hint.DesiredSize; }
            Canvas.SetLeft(hint, w / 2 - hintSize.Width / 2);
            // The hint is centred 34 stage units below the rope's midpoint.
            Canvas.SetTop(hint, Layout.RopeY(w / 2, w) + 34 - hintSize.Height / 2);
        }

        foreach (var view in views.Values) go |= view.Step(dt, w);
        UpdateHitRects();
        // A grab in progress keeps the loop running even when nothing else is animating.
        return go || GrabState.IsDragging;
    }

    private void UpdateHitRects()
    {
        foreach (var (id, view) in views)
        {
            // Falling cards aren't clickable or hoverable, and dropping the rect
            // entirely (rather than leaving their stale resting rect behind)
            // keeps the click-through backstop from being held open by one.
            if (view.Item.Falling) { line.HitRects.Remove(id); continue; }
            try
            {
                var rect = view.Card.TransformToAncestor(root)
                    .TransformBounds(new Rect(0, 0, view.Card.Width, view.Card.Height));
                line.HitRects[id] = rect;
            }
            catch (InvalidOperationException) { }  // not attached yet
        }
    }
}
