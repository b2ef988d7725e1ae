using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Hangshot;

// The running app: it makes the line, the tray icon, the shortcuts, the hooks and the folder
// watchers, and joins them to the capture code. Snapshots and the demo make one only to hand to
// a SettingsWindow, so the constructor does nothing and Start builds everything.
internal sealed class AppController
{
    static Settings S => Settings.Current;

    private Line? line;
    private LineWindow? window;
    private Tray? tray;
    private ClickMonitor? clicks;
    // Held for as long as the app runs, so the hook's delegate inside it is never collected.
    private ForegroundMonitor? foreground;
    private PrintScreenKey? printScreen;
    private SettingsWindow? settings;
    private readonly List<HotKey> hotKeys = new();
    private readonly List<ScreenshotWatcher> watchers = new();
    private ScreenshotWatcher? screenshots;
    private DispatcherTimer? pointerWatch;

    // How the line came down decides how it goes back: shown by the shortcut or the menu it stays
    // until asked again; from the hot edge or a peek it tucks away once the pointer leaves it.
    private bool held, filesHovering, stripArmed;
    private DateTime peekUntil;
    private double atEdge, away;

    // The folder whose new screenshots hang: Windows' screenshot folder, or the app's own while
    // the inbox is on.
    public string FolderBeingWatched => screenshots?.Folder ?? ScreenshotWatcher.ScreenshotFolder();

    public void Start()
    {
        // Put Windows' folder on the inbox again: it was given back when the app last quit.
        if (Inbox.IsEnabled) Inbox.Apply();

        line = new Line();
        window = new LineWindow(line);
        var (l, w) = (line, window);
        l.OnFall = item =>
        {
            // A discarded card falls from where it hangs; with no frame there is nothing to animate.
            if (w.CardFrame(item.Id) is not { } rect || w.Screen is not { } screen) return;
            item.Hidden = false;
            CaptureFlight.Fall(item.Thumb, rect, item.Tilt, screen, w.CardScale, () => { item.Hidden = true; w.Kick(); });
        };
        w.PlaceOnScreen();
        // What hung when the app last quit hangs again, quietly, less what has since been deleted.
        // The list is copied first, because each Hang saves the line's paths again.
        foreach (var path in S.Pegged.ToList())
        {
            if (!File.Exists(path)) continue;
            try { l.Hang(path, Images.Thumbnail(path, 480), true, false); }
            catch (Exception e) { Log.Write($"Could not hang {path} again: {e.Message}"); }
        }
        w.ShowQuietly();
        w.FilesHovering += on =>
        {
            // A file dragged onto the strip shows the line, and then the whole line catches it.
            filesHovering = on;
            if (on) l.Revealed = true;
            w.CatchDrops(on);
        };
        w.FilesDropped += async (paths, slot) =>
        {
            filesHovering = false;
            w.CatchDrops(false);
            // Each file hangs at the end and then moves to the slot it was dropped on, in order.
            foreach (var path in paths)
                if (await Hang(path, null, null, false) is { } id) l.Move(id, slot++);
        };

        tray = new Tray(ShowMenu, OpenSettings);
        // A button held anywhere off the shown line arms the drop strip, so a file dragged from
        // Explorer to the top edge is caught; letting go disarms it. The line's own clicks are left alone.
        clicks = new ClickMonitor(p =>
        {
            if (stripArmed || (l.Revealed && w.FrameInPixels.Contains(p))) return;
            stripArmed = true;
            w.ShowDropStrip(true);
        });
        ClickMonitor.AnyUp += _ =>
        {
            if (!stripArmed) return;
            stripArmed = false;
            w.ShowDropStrip(false);
            w.CatchDrops(filesHovering = false);
        };
        foreground = new ForegroundMonitor(() =>
        {
            // A full-screen app that comes to the front sends the line away instead.
            if (Blocked(w.Screen)) l.Revealed = false;
            else w.KeepOnTop();
        });

        Capture.Hang = (path, area, image) => _ = Hang(path, area, image, true);
        Capture.RecordingChanged += () => tray?.SetRecording(Capture.IsRecording);
        Settings.Changed += Changed;
        // A display added, removed or rescaled: the screen the line was on may be gone, so it is
        // placed again as at start.
        SystemEvents.DisplaySettingsChanged += (_, _) => w.Dispatcher.BeginInvoke(() => w.PlaceOnScreen());
        MakeShortcuts();
        MakeWatchers();

        // Twenty looks a second at the pointer: the hot edge, the tuck, and the cards taking clicks.
        pointerWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.05) };
        pointerWatch.Tick += (_, _) => WatchPointer(0.05);
        pointerWatch.Start();

        if (!S.TourSeen)
            TourWindow.Run(Inbox.Available && !S.InboxOffered, !S.PrintScreenOffered, (inbox, printScreen) =>
            {
                if (inbox is { } on) SetInbox(on);
                if (printScreen is { } use) { S.UsePrintScreen = use; S.PrintScreenOffered = true; }
                S.Welcomed = S.TourSeen = true;
                S.Apply(Settings.Area.HotKey);
            });
    }

    public void Stop()
    {
        pointerWatch?.Stop();
        if (Capture.IsRecording) Capture.Stop();
        DropShortcuts();
        foreach (var watcher in watchers) watcher.Stop();
        watchers.Clear();
        clicks?.Dispose();
        tray?.Dispose();
        tray = null;
        // The line keeps Settings.Pegged up to date; this writes the last of it.
        S.Save();
        // Windows gets its own screenshot folder back; Start points it at the inbox again.
        if (Inbox.IsEnabled) Inbox.Restore();
    }

    // One settings window at a time: asking again brings the open one to the front.
    public void OpenSettings()
    {
        if (settings == null)
        {
            settings = new SettingsWindow(this);
            settings.Closed += (_, _) => settings = null;
            settings.Show();
        }
        if (settings.WindowState == WindowState.Minimized) settings.WindowState = WindowState.Normal;
        var shown = settings;
        Native.TakeForeground(new System.Windows.Interop.WindowInteropHelper(shown).Handle, () => shown.Activate());
    }

    public void SetInbox(bool on)
    {
        // A failed switch leaves the setting as Windows actually has it.
        if (on) S.InboxEnabled = Inbox.Apply();
        else { Inbox.Restore(); S.InboxEnabled = false; }
        S.InboxOffered = true;
        // New screenshots now land somewhere else, so the watchers follow them there.
        S.Apply(Settings.Area.Watchers);
    }

    // The tour from Settings: its pages only, without the first run's questions.
    public void StartTour() => TourWindow.Run(false, false, (_, _) => { S.TourSeen = true; S.Save(); });

    private void Changed(Settings.Area area)
    {
        if (area.HasFlag(Settings.Area.HotKey)) MakeShortcuts();
        if (area.HasFlag(Settings.Area.Watchers)) MakeWatchers();
        if (area.HasFlag(Settings.Area.Line)) window?.PlaceOnScreen(window.Screen);
    }

    private void MakeShortcuts()
    {
        DropShortcuts();
        foreach (var (kind, run) in new (Settings.ShortcutKind, Action)[]
        {
            (Settings.ShortcutKind.Screenshot, Capture.Screenshot),
            (Settings.ShortcutKind.FullScreenshot, Capture.ScreenshotWholeScreen),
            (Settings.ShortcutKind.Record, Capture.Record),
            (Settings.ShortcutKind.Line, ToggleLine),
        })
        {
            var (off, modifiers, key) = S.GetShortcut(kind);
            if (!off && key != 0) hotKeys.Add(new HotKey(modifiers, key, run));
        }
        if (S.UsePrintScreen)
            printScreen = new PrintScreenKey(() =>
            {
                if (S.PrintScreenAction == "screen") Capture.ScreenshotWholeScreen();
                else Capture.Screenshot();
            });
    }

    private void DropShortcuts()
    {
        foreach (var hotKey in hotKeys) hotKey.Dispose();
        hotKeys.Clear();
        printScreen?.Dispose();
        printScreen = null;
    }

    // Windows' screenshot folder, and every capture tool's folder that is switched on.
    private void MakeWatchers()
    {
        foreach (var watcher in watchers) watcher.Stop();
        watchers.Clear();
        screenshots = new ScreenshotWatcher(Arrived, Refresh, ScreenshotWatcher.ScreenshotFolder());
        watchers.Add(screenshots);
        foreach (var source in CaptureSources.Detect().Where(s => s.Enabled))
            watchers.Add(new ScreenshotWatcher(Arrived, Refresh, source.Folder, source.Recursive));
        foreach (var watcher in watchers) watcher.Start();
    }

    // A watched folder changed: a card whose file was deleted or moved away meanwhile comes down.
    private void Refresh()
    {
        if (line == null) return;
        foreach (var item in line.Items.Where(i => !i.Falling && !File.Exists(i.Path)).ToList()) line.Drop(item.Id, false);
    }

    // A file another tool saved: it flies from the screen or window it matches, if any.
    private void Arrived(string path) =>
        _ = Hang(path, S.FlyInOff ? null : CaptureArea.Of(path), null, false);

    // Hangs a capture on the line, flying it there from the area it was taken from. The app's
    // own screenshots reach the folder watcher too, and Line.Hang turns the second one away.
    private async Task<Guid?> Hang(string path, Native.RECT? area, BitmapSource? image, bool own)
    {
        try
        {
            if (line is not { } l || window is not { } w || await Images.ThumbnailAsync(path, 480) is not { } thumb) return null;
            bool fly = area != null && !S.FlyInOff;
            // Another tool's file flies as its full picture, read off the UI thread; a video, or a
            // recording whose last frame could not be grabbed, flies with its thumbnail.
            if (fly && image == null && !Images.IsVideo(path)) image = await Task.Run(() => Images.Full(path));
            if (l.Hang(path, thumb, false, fly) is not { } id) return null;
            if (area is not { } from || !fly)
            {
                Peek(w.Screen);
                return id;
            }
            var screen = Screen.FromPoint(new Native.POINT { X = (from.Left + from.Right) / 2, Y = (from.Top + from.Bottom) / 2 });
            w.PlaceOnScreen(screen);
            // With no card on the screen it was taken on (the line is kept on the primary screen,
            // say), it lands at once instead of flying across.
            if (l.Find(id) is not { } item || w.Screen?.SameAs(screen) != true || w.CardFrame(id) is not { } to)
            {
                l.Land(id);
                Peek(w.Screen);
                return id;
            }
            CaptureFlight.Fly(image ?? thumb, from, to, item.Tilt, screen, w.CardScale,
                () => l.Land(id), own && !item.IsVideo, item.IsVideo, () => Peek(screen));
            return id;
        }
        catch (Exception e)
        {
            Log.Write($"Could not hang {path}: {e.Message}");
            return null;
        }
    }

    // A capture that arrives shows the line for a few seconds, unless that is turned off or a
    // full-screen app has the screen.
    private void Peek(Screen? screen)
    {
        if (line == null || S.PeekOff || Blocked(screen)) return;
        peekUntil = DateTime.UtcNow.AddSeconds(S.PeekSeconds);
        away = 0;
        line.Revealed = true;
    }

    private bool Blocked(Screen? screen) => screen != null && !S.ShowOverFullScreen && FullScreen.IsActive(screen);

    private void ToggleLine()
    {
        if (line == null || window == null) return;
        held = !line.Revealed;
        if (held)
        {
            window.PlaceOnScreen();
            if (Blocked(window.Screen)) { held = false; return; }
        }
        line.Revealed = held;
    }

    private void WatchPointer(double dt)
    {
        if (line is not { } l || window is not { } w) return;
        // Once tucked away, however that came about, the next showing decides anew how it goes.
        if (!l.Revealed) held = false;
        var p = Native.Cursor();
        var frame = w.FrameInPixels;
        bool onLine = l.Revealed && frame.Contains(p);

        // The line takes clicks over a card and lets them through everywhere else; LineWindow
        // hands them back once the pointer leaves the cards.
        if (onLine && !stripArmed)
        {
            var at = new Point((p.X - frame.Left) / w.Dpi, (p.Y - frame.Top) / w.Dpi);
            if (l.HitRects.Values.Any(r => r.Contains(at))) w.SetPassThrough(false);
        }

        // The hot edge: the pointer resting against the top of a screen brings the line down there.
        var screen = Screen.FromPoint(p);
        if (!l.Revealed && !S.HotEdgeOff && p.Y <= screen.Bounds.Top && !Blocked(screen))
        {
            atEdge += dt;
            if (atEdge >= S.RevealDelay)
            {
                w.PlaceOnScreen(screen);
                held = false;
                away = 0;
                l.Revealed = true;
            }
        }
        else atEdge = 0;

        // Away from the line long enough, it tucks itself away again; never mid-press, mid-drag,
        // with a menu open, or while a peek is still showing.
        bool busy = held || filesHovering || l.PressedId != null || l.DraggingId != null
            || GrabState.IsDragging || GrabState.MenuOpen || DateTime.UtcNow < peekUntil;
        away = onLine || busy || p.Y <= screen.Bounds.Top ? 0 : away + dt;
        if (l.Revealed && away >= S.RetractDelay) l.Revealed = false;
    }

    private void ShowMenu(Native.POINT at)
    {
        if (line is not { } l) return;
        int count = l.Items.Count(i => !i.Falling);
        var red = new SolidColorBrush(Color.FromRgb(229, 72, 77));
        var entries = new List<MenuEntry>
        {
            new MenuHeader("Hangshot", count == 1
                ? Loc.L("1 capture on the line", "1 captura en el tendedero", "1 capture sur la corde")
                : Loc.L($"{count} captures on the line", $"{count} capturas en el tendedero", $"{count} captures sur la corde")),
            new MenuTiles(
                new MenuAction(TrayMenu.Camera, Loc.L("Screenshot", "Captura", "Capture"), Capture.Screenshot,
                    S.ShortcutText(Settings.ShortcutKind.Screenshot)),
                // A quarter second later, as Screenshot and Record wait, so the menu has faded from the picture.
                new MenuAction(TrayMenu.WholeScreen, Loc.L("Whole screen", "Pantalla completa", "Écran entier"),
                    () => Later.After(0.25, Capture.ScreenshotWholeScreen), S.ShortcutText(Settings.ShortcutKind.FullScreenshot)),
                Capture.IsRecording
                    ? new MenuAction(TrayMenu.Stop, Loc.L("Stop", "Detener", "Arrêter"), Capture.Stop,
                        S.ShortcutText(Settings.ShortcutKind.Record), true, red)
                    : new MenuAction(TrayMenu.Video, Loc.L("Record", "Grabar", "Enregistrer"), Capture.Record,
                        S.ShortcutText(Settings.ShortcutKind.Record), true, red)),
            l.Revealed
                ? new MenuAction(TrayMenu.EyeOff, Loc.L("Hide line", "Ocultar el tendedero", "Masquer la corde"), ToggleLine,
                    S.ShortcutText(Settings.ShortcutKind.Line))
                : new MenuAction(TrayMenu.Eye, Loc.L("Show line", "Mostrar el tendedero", "Afficher la corde"), ToggleLine,
                    S.ShortcutText(Settings.ShortcutKind.Line)),
            new MenuAction(TrayMenu.Clear, Loc.L("Take everything down", "Descolgarlo todo", "Tout décrocher"),
                () => { foreach (var item in l.Items.Where(i => !i.Falling).ToList()) l.Discard(item.Id); }, null, count > 0),
            new MenuAction(TrayMenu.Folder, Loc.L("Open screenshots folder", "Abrir la carpeta de capturas", "Ouvrir le dossier des captures"),
                () => Shell.Open(FolderBeingWatched)),
            new MenuSeparator(),
        };
        if (Inbox.Available)
            entries.Add(new MenuToggle(TrayMenu.Picture, Loc.L("Handle screenshots", "Encargarse de las capturas", "Gérer les captures"),
                Inbox.IsEnabled, SetInbox));
        entries.AddRange(new MenuEntry[]
        {
            new MenuToggle(TrayMenu.Video, Loc.L("Screen recordings", "Grabaciones de pantalla", "Enregistrements d’écran"),
                !S.RecordingsOff, on => { S.RecordingsOff = !on; S.Apply(Settings.Area.Watchers); }),
            new MenuToggle(TrayMenu.Volume, Loc.L("Sounds", "Sonidos", "Sons"),
                !S.SoundOff, on => { S.SoundOff = !on; S.Apply(Settings.Area.None); }),
            new MenuToggle(TrayMenu.SignIn, Loc.L("Open at sign-in", "Abrir al iniciar sesión", "Ouvrir à la connexion"),
                StartupRegistration.IsEnabled, _ => StartupRegistration.Toggle()),
            new MenuSeparator(),
            new MenuAction(TrayMenu.Gear, Loc.L("Settings…", "Configuración…", "Paramètres…"), OpenSettings),
            new MenuAction(TrayMenu.Heart, Loc.L("Donate…", "Donar…", "Faire un don…"), () => Links.Open(Links.Donate),
                null, true, new SolidColorBrush(Color.FromRgb(232, 90, 138))),
            new MenuSeparator(),
            new MenuAction(TrayMenu.Power, Loc.L("Quit Hangshot", "Salir de Hangshot", "Quitter Hangshot"), () => Application.Current.Shutdown()),
        });
        TrayMenu.Show(entries, at);
    }
}
