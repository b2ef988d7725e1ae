using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Hangshot;

// What a card answers to. Click: copy. Press and hold: mark up in Paint. Double-click: open.
// Drag: along the line to reorder, out into an app, a folder or the Recycle Bin, or to a screen
// edge to open it on that half. The cross: let it go.
internal sealed partial class PeggedView
{
    // Held this long without moving, a press opens Paint.
    private const double HoldSeconds = 0.55;
    // Saves are followed this long after Paint opens: a markup session rarely lasts longer.
    private const double WatchSeconds = 20 * 60;

    private static readonly Dictionary<string, FileSystemWatcher> Watched = new(StringComparer.OrdinalIgnoreCase);

    private bool pressing;
    private int presses;
    private Native.POINT pressedAt;
    private Point grab;
    private Task<BitmapSource?>? full;
    private DragGhost? ghost;

    private void WireGestures()
    {
        // The window takes the mouse once the pointer is over a card (AppController watches the
        // pointer against Line.HitRects); from then on the card hears it come and go.
        card.MouseEnter += delegate
        {
            window.SetPassThrough(false);
            SetHovering(true);
        };
        card.MouseLeave += delegate { SetHovering(false); };
        card.MouseLeftButtonDown += OnDown;
        card.MouseMove += OnMove;
        card.MouseLeftButtonUp += OnUp;
        card.LostMouseCapture += delegate { if (pressing) EndPress(); };
        // Through the system's drag, the ghost follows the pointer and the line makes room.
        card.QueryContinueDrag += delegate { Follow(); };
        card.GiveFeedback += delegate { Follow(); };

        // The cross takes its own press, so the card under it neither copies nor drags.
        cross.MouseLeftButtonDown += (_, e) => e.Handled = true;
        cross.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            line.Discard(Item.Id);
        };
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (hidden) return;
        presses++;
        if (e.ClickCount == 2)
        {
            // The first click of the two has already copied it.
            EndPress();
            Shell.Open(Item.Path);
            return;
        }
        pressing = true;
        pressedAt = Native.Cursor();
        grab = e.GetPosition(card);
        card.CaptureMouse();
        line.PressedId = Item.Id;
        window.Kick();
        // The full picture is decoded while the button is down, for the clipboard or a drag.
        var path = Item.Path;
        full = Item.IsVideo ? null : Task.Run(() => Images.Full(path));
        int press = presses;
        Later.After(HoldSeconds, () => { if (pressing && press == presses) Hold(); });
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!pressing) return;
        // The system's drag distance is in DIPs: 4 at 1.5x is 6 pixels.
        var p = Native.Cursor();
        double slop = SystemParameters.MinimumHorizontalDragDistance * window.Dpi;
        if (Math.Abs(p.X - pressedAt.X) <= slop && Math.Abs(p.Y - pressedAt.Y) <= slop) return;
        EndPress();
        Drag(p);
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (!pressing) return;
        e.Handled = true;
        EndPress();
        Copy();
    }

    private void EndPress()
    {
        pressing = false;
        if (line.PressedId == Item.Id) line.PressedId = null;
        card.ReleaseMouseCapture();
        window.Kick();
    }

    // A click: the picture goes on the clipboard, off the UI thread as Capture does it (a slow
    // clipboard can stall a beat). A recording goes as the file, which chats and folders take.
    private void Copy()
    {
        var path = Item.Path;
        var picture = full;
        // A card whose file has gone has nothing to copy.
        if (!File.Exists(path)) return;
        Images.OnSta(() =>
        {
            try
            {
                if (picture == null) Clipboard.SetFileDropList(new StringCollection { path });
                else if (picture.Result is { } image) Clipboard.SetImage(image);
            }
            catch (Exception error) { Log.Write("Copy failed: " + error.Message); }
            return true;
        });
        line.MarkCopied(Item.Id);
    }

    // Press and hold: Paint opens the capture, and each save puts the new picture on the card.
    // Paint cannot open a recording, so that opens in its own app.
    private void Hold()
    {
        EndPress();
        if (Item.IsVideo)
        {
            Shell.Open(Item.Path);
            return;
        }
        Markup.Edit(Item.Path);
        WatchSaves(line, Item.Path, window.Dispatcher);
    }

    private static void WatchSaves(Line line, string path, Dispatcher dispatcher)
    {
        if (Watched.ContainsKey(path) || Path.GetDirectoryName(path) is not { } folder) return;
        try
        {
            var watcher = new FileSystemWatcher(folder, Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
            };
            // One save raises several events; the picture is read once they have been quiet for
            // 0.4 s. They arrive on a pool thread, so they are posted to the UI first.
            int saves = 0;
            void Saved() => dispatcher.InvokeAsync(() =>
            {
                int mine = ++saves;
                Later.After(0.4, () => { if (mine == saves) line.ReloadThumbnail(path); });
            });
            watcher.Changed += delegate { Saved(); };
            watcher.Created += delegate { Saved(); };
            watcher.Renamed += delegate { Saved(); };
            watcher.EnableRaisingEvents = true;
            Watched[path] = watcher;
            Later.After(WatchSeconds, () =>
            {
                watcher.Dispose();
                Watched.Remove(path);
            });
        }
        catch (Exception error)
        {
            Log.Write($"Could not watch {path} for saves: {error.Message}");
        }
    }

    // A drag is the system's own file drag from the start, so any app or folder can take it, with
    // the photo under the pointer (DragGhost) and snap zones on the screen edges. The three kinds
    // are told apart by where it is let go:
    // - on a screen edge, a snap zone takes the drop: the capture opens on that half of the screen
    //   and stays on the line;
    // - inside the line's own window it was a reorder, done on the way: while the pointer is over
    //   the line, the card moves to the slot under it (SlotAt is null anywhere else);
    // - anywhere else, the drop target decided what happens to the file (Settle).
    private void Drag(Native.POINT start)
    {
        var id = Item.Id;
        var path = Item.Path;
        double s = window.CardScale;
        var data = new DataObject(DataFormats.FileDrop, new[] { path });
        // Apps that want an image get the full picture if it is decoded by now, the card's
        // thumbnail otherwise, rather than the drag stalling for it.
        if (!Item.IsVideo)
            data.SetImage(full is { IsCompletedSuccessfully: true, Result: { } image } ? image : Item.Thumb);

        line.DraggingId = id;
        GrabState.IsDragging = true;
        // The whole strip catches the drop, so letting go between two cards is still a reorder
        // rather than a drop on whatever lies under the line.
        window.CatchDrops(true);
        window.Kick();
        var zones = new SnapZones();
        try
        {
            // The ghost is the card at its size on screen, held where the pointer took it.
            ghost = new DragGhost(Item.Thumb, new Size(card.Width * s, card.Height * s), new Point(grab.X * s, grab.Y * s));
            ghost.MoveTo(start);
            DragDrop.DoDragDrop(card, data, DragDropEffects.Copy | DragDropEffects.Move);
        }
        catch (Exception error)
        {
            Log.Write("Drag failed: " + error.Message);
        }
        finally
        {
            ghost?.Dispose();
            ghost = null;
            zones.Dispose();
            if (line.DraggingId == id) line.DraggingId = null;
            GrabState.IsDragging = false;
            window.CatchDrops(false);
            // Clicks pass through again; the pointer watch hands them back if it is still on a card.
            window.SetPassThrough(true);
            window.Kick();
        }

        if (zones.Chosen is { } half)
            ViewerWindow.Show(path, half.Screen, half.Left);
        else if (!window.FrameInPixels.Contains(Native.Cursor()))
            Settle(line, id, path, true);
    }

    private void Follow()
    {
        if (ghost == null) return;
        var p = Native.Cursor();
        ghost.MoveTo(p);
        if (window.SlotAt(p) is { } slot && slot != line.IndexOf(Item.Id)) line.Move(Item.Id, slot);
    }

    // After a drop outside the line, the file tells what happened, not the reported effect:
    // Explorer moving a file itself (same drive, or the Recycle Bin) reports None or Copy. Still at
    // its path: an app took a copy (or a folder on another drive did), and the card stays. Gone: it
    // was moved into a folder, where it is kept, or into the Recycle Bin; either way the card leaves
    // the line, with the crumple for the bin. Explorer can finish a move just after the drag
    // returns, so a file still there is looked at once more a second later.
    private static void Settle(Line line, Guid id, string path, bool lookAgain)
    {
        if (!File.Exists(path)) line.Drop(id, Recycled(path));
        else if (lookAgain) Later.After(1, () => Settle(line, id, path, false));
    }

    // A file gone to the Recycle Bin looks the same as one moved to a folder; the bin tells them
    // apart. Each recycled file leaves a "$I" record in <drive>\$Recycle.Bin\<user's SID> holding
    // the path it came from: UTF-16 after a 24-byte header, plus a 4-byte length from version 2
    // (Windows 10) on.
    private static bool Recycled(string path)
    {
        try
        {
            var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
            var root = Path.GetPathRoot(path);
            if (sid == null || string.IsNullOrEmpty(root)) return false;
            var bin = new DirectoryInfo(Path.Combine(root, "$Recycle.Bin", sid));
            if (!bin.Exists) return false;
            foreach (var record in bin.EnumerateFiles("$I*"))
            {
                // Only records written in the last minute can be this drop.
                if (DateTime.UtcNow - record.LastWriteTimeUtc > TimeSpan.FromMinutes(1)) continue;
                var bytes = File.ReadAllBytes(record.FullName);
                if (bytes.Length < 28) continue;
                int start = BitConverter.ToInt64(bytes, 0) >= 2 ? 28 : 24;
                var from = Encoding.Unicode.GetString(bytes, start, bytes.Length - start);
                if (from.IndexOf('\0') is var end and >= 0) from = from[..end];
                if (string.Equals(from, path, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch (Exception error)
        {
            Log.Write("Could not read the Recycle Bin: " + error.Message);
        }
        return false;
    }
}
