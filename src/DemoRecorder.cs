using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using static Hangshot.Native;

namespace Hangshot;

/// <summary>
/// Drives the real app through a scripted walkthrough with faked input (FakePointer),
/// recording it to video or capturing stills for the store listing.
/// </summary>
internal static class DemoRecorder
{
    /// <summary>
    /// All of these fields are static and shared by Run and StoreShots, so only one walkthrough can
    /// run at a time; each entry point reassigns them before use.
    /// </summary>
    static Screen screen = null!;
    static Line line = null!;
    static LineWindow panel = null!;
    static FakePointer pointer = null!;
    static string folder = "";

    public static async Task Run(string output, bool shots = false)
    {
        // Read by Shot. When false, every Shot call returns without scheduling anything.
        DemoRecorder.shots = shots;
        // Fresh settings, no first-run prompts, no screenshot side effects.
        Settings.UseTemporary(new Settings
        {
            Welcomed = true, TourSeen = true, InboxOffered = true, SoundOff = true
        });
        ScreenGrab.Disabled = true;
        ViewerWindow.StayOnTop = true;

        screen = Screen.Primary();
        folder = Path.Combine(Path.GetTempPath(), "Hangshot demo " + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        var samples = SampleImages.Write(folder);

        var stage = new DemoStage(screen, false);
        stage.ShowQuietly();

        line = new Line();
        // A fall needs the card's on-screen frame. With no frame, the item is left as it is and
        // nothing animates.
        line.OnFall = item =>
        {
            // A discarded photo falls from its card.
            var frame = panel.CardFrame(item.Id);
            if (frame is not { } rect)
            {
                return;
            }
            // The item stays visible while the flight carries its thumbnail down. It is hidden
            // again only once the fall finishes, and Kick redraws the line without it.
            item.Hidden = false;
            CaptureFlight.Fall(item.Thumb, rect, item.Tilt, screen, panel.CardScale,
                () =>
                {
                    item.Hidden = true;
                    panel.Kick();
                });
        };
        panel = new LineWindow(line);
        panel.PlaceOnScreen(screen);

        // A line with a few photos already on it.
        foreach (var path in samples.Take(3))
        {
            line.Hang(path, Images.Thumbnail(path, 480), true, false);
        }
        panel.ShowQuietly();

        pointer = new FakePointer();
        pointer.Jump(AtFraction(0.64, 0.66));
        await Wait(0.6);

        // Record the whole screen.
        ScreenRecorder? recorder = null;
        // A null output means probe mode: there is no video and no poster, and FrameProbe and the
        // click-through watch run instead.
        if (output != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // The recorder takes a rectangle relative to the screen's own origin, so the whole
            // screen is 0,0 to its width and height.
            RECT everything = new() { Left = 0, Top = 0, Right = screen.Bounds.Width, Bottom = screen.Bounds.Height };
            recorder = await ScreenRecorder.StartAsync(screen, everything, output,
                false, 2_000_000);
        }
        else
        {
            FrameProbe.Start();
        }

        // Every window the app owns should let clicks through.
        // Polled while probing; blocked points are logged with what was found there.
        var clickWatch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.1) };
        clickWatch.Tick += (_, _) =>
        {
            var blocked = ClickThrough.Blocked(screen);
            if (blocked.Count > 0)
            {
                clickFailures++;
                // Every blocked tick is counted, but only the first five are logged, so a stuck
                // window cannot flood the log.
                if (clickFailures <= 5)
                {
                    Log.Write("[perf] CLICK BLOCKED at " + string.Join(" ", blocked));
                }
            }
            clickChecks++;
        };
        // The click watch only runs while probing. stopCheck stays null when recording, so the
        // invoke at the end does nothing.
        if (output == null)
        {
            clickWatch.Start();
            stopCheck = clickWatch.Stop;
        }

        // Keep the line and the cursor above the other windows.
        var keepOnTop = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.25) };
        keepOnTop.Tick += (_, _) =>
        {
            // While a capture flight is in the air, the line's z-order is left alone. The cursor
            // is raised on every tick regardless.
            if (!CaptureFlight.InFlight)
            {
                panel.KeepOnTop();
            }
            pointer.Raise();
        };
        keepOnTop.Start();

        stage.Heartbeat();
        await Wait(1.5);

        // Reveal.
        FrameProbe.Mark("reveal");
        await pointer.Move(AtFraction(0.56, 0.0), 1.0);
        await Wait(0.35);
        line.Revealed = true;
        // Shot is scheduled from the moment it is called, so the delay counts from here, not from
        // any later await.
        Shot("reveal", 0.12);
        await Wait(0.8);

        // Copy the middle (clipboard) photo.
        var copy = line.Items[1];
        await pointer.Move(Center(copy.Id), 0.8);
        await pointer.Click();
        FrameProbe.Mark("copy");
        line.MarkCopied(copy.Id);
        await Wait(0.5);
        // The poster is grabbed right after the copy mark, while the copied photo is on screen.
        if (output != null)
        {
            SavePoster(Path.ChangeExtension(output, ".jpg"));
        }
        await Wait(1.0);

        // Tuck the line away.
        await pointer.Move(AtFraction(0.72, 0.70), 0.9);
        await Wait(0.6);
        FrameProbe.Mark("tuck");
        line.Revealed = false;
        await Wait(1.0);

        // A photo: Ctrl Alt S, select, fly onto the line from the capture itself.
        await KeyToast.Show(screen, new[] { "Ctrl", "Alt", "S" }, 1.1);
        var area = Area(0.27, 0.27, 0.42, 0.36);
        FrameProbe.Mark("select");
        await Select(area);
        FrameProbe.Mark("fly-in");
        var grabbed = ScreenGrab.Grab(area);
        HangFrom(SaveImage(grabbed, "Screenshot"), area, grabbed);
        Shot("fly-hold", 0.20);
        Shot("fly-mid", 0.60);
        Shot("landed", 1.6);
        await Wait(2.6);

        // The whole screen.
        FrameProbe.Mark("prtscn");
        await pointer.Move(AtFraction(0.70, 0.72), 0.7);
        line.Revealed = false;
        await Wait(0.9);
        await KeyToast.Show(screen, new[] { "PrtScn" }, 0.9);
        // The fake cursor is a window of its own. Hiding it keeps it out of the full-screen grab.
        pointer.Hide();                         // Out of the grab.
        RECT whole = screen.Bounds;
        var full = ScreenGrab.Grab(whole);
        pointer.Show();
        HangFrom(SaveImage(full, "Screenshot full"), whole, full);
        await Wait(2.8);

        // The first photo drags through the stack, the stack visibly reordering.
        FrameProbe.Mark("reorder");
        Shot("reorder", 2.0);
        // Items that are still falling from a discard are skipped by every pick of a card below.
        await Reorder(line.Items.First(i => !i.Falling));
        await Wait(1.0);

        // Mark up a photo.
        FrameProbe.Mark("markup");
        // These delays are measured from the start of Markup, so they must follow its waits. For
        // example, 3.9 s lands during the circle trace, and 6.6 s lands after the save.
        Shot("markup-draw", 3.9);
        Shot("markup-saved", 6.6);
        await Markup(line.Items.Where(i => !i.Falling).ElementAt(1));
        await Wait(1.4);

        // Drags: one photo to each side of the screen.
        await pointer.Move(AtFraction(0.70, 0.72), 0.8);
        line.Revealed = false;
        await Wait(0.8);
        await pointer.Move(AtFraction(0.45, 0.0), 0.9);
        await Wait(0.3);
        line.Revealed = true;
        await Wait(0.8);
        FrameProbe.Mark("drag");
        await DragToEdge(line.Items.First(i => !i.Falling), left: true);
        await Wait(0.5);
        line.Revealed = true;
        await DragToEdge(line.Items.Where(i => !i.Falling).Skip(1).First(), left: false);
        await Wait(2.4);
        FrameProbe.Mark("viewers close");
        ViewerWindow.CloseAll();

        // The folder: drag a photo onto its tile, then drag something out of it.
        await pointer.Move(AtFraction(0.66, 0.70), 0.7);
        line.Revealed = false;
        await Wait(1.0);
        FrameProbe.Mark("folders");
        Shot("folder-in", 2.7);
        Shot("folder-top", 9.0);
        Shot("folder-hung", 11.6);
        await Folders(samples[3]);

        // A recording, for the end of the loop: Ctrl Alt R, select, record, hang.
        await KeyToast.Show(screen, new[] { "Ctrl", "Alt", "R" }, 1.1);
        var recArea = Area(0.22, 0.24, 0.50, 0.42);
        await Select(recArea);
        var clip = Path.Combine(folder, "Screen Recording.mp4");
        // recArea is in absolute screen pixels, but the recorder wants screen-relative ones. For
        // example, with the screen at Left 1920 and recArea.Left 2342, the recorder gets 422.
        var areaRecorder = await ScreenRecorder.StartAsync(screen,
            new RECT { Left = recArea.Left - screen.Bounds.Left, Top = recArea.Top - screen.Bounds.Top,
                       Right = recArea.Right - screen.Bounds.Left,
                       Bottom = recArea.Bottom - screen.Bounds.Top }, clip, false, null);
        FrameProbe.Mark("recording");
        var bar = new RecordingBar(screen, recArea, () => { });
        stage.Typing(3.2);
        await pointer.Move(Px(recArea.Left + recArea.Width * 0.30,
            recArea.Top + recArea.Height * 0.55), 0.8);
        await pointer.Move(Px(recArea.Left + recArea.Width * 0.62,
            recArea.Top + recArea.Height * 0.40), 1.0);
        GetWindowRect(new System.Windows.Interop.WindowInteropHelper(bar).Handle, out var barBox);
        // Clicks 52 DIP in from the bar's right edge, at its vertical middle. At Scale 1.5 that is
        // 78 px in.
        await pointer.Move(Px(barBox.Right - 52 * screen.Scale, (barBox.Top + barBox.Bottom) / 2.0), 1.0);
        await pointer.Click();
        // Grabbed before Stop so the flight starts from the clip's final picture.
        var last = ScreenGrab.Grab(recArea);        // The last frame, for the flight.
        areaRecorder.Stop();
        bar.Close();
        // Waits for the clip file to be finished before it is hung and its thumbnail read.
        await areaRecorder.Finished;
        FrameProbe.Mark("fly-in video");
        HangFrom(clip, recArea, last);
        await Wait(2.8);

        // Discard one: hover its card, then click its corner X.
        FrameProbe.Mark("discard");
        var drop = line.Items.First(i => !i.Falling);
        await pointer.Move(Center(drop.Id), 0.8);
        panel.DemoHover(drop.Id, true);
        await Wait(0.4);
        if (panel.CardFrame(drop.Id) is { } cardFrame)
        {
            // 14 DIP in from the card's top-left corner, scaled to pixels. If the card has no
            // frame, the click happens at its center instead.
            await pointer.Move(Px(cardFrame.Left + 14 * screen.Scale, cardFrame.Top + 14 * screen.Scale), 0.45);
        }
        await pointer.Click();
        line.Discard(drop.Id);
        Shot("fall", 0.15);
        await Wait(1.4);
        await pointer.Move(AtFraction(0.70, 0.72), 0.9);
        await Wait(0.6);
        line.Revealed = false;
        await Wait(1.4);

        keepOnTop.Stop();
        FrameProbe.Stop("demo");
        stopCheck?.Invoke();
        if (output == null)
        {
            Log.Write($"[perf] click-through checks: {clickChecks}, blocked: {clickFailures}");
        }

        if (recorder != null)
        {
            recorder.Stop();
            await recorder.Finished;
        }
        pointer.Close();
        panel.Close();
        stage.Close();
        // A failed delete is ignored so that closing and logging still complete.
        try { Directory.Delete(folder, true); } catch { /* best effort */ }

        if (output != null)
        {
            Log.Write("Demo recorded to " + output);
        }
    }

    // Lifting a photo and sliding it through the stack to the last slot:
    // the most visible drag, the stack itself doing the moving.
    static async Task Reorder(Pegged item)
    {
        var cards = line.Items.Where(i => !i.Falling).ToList();
        // The target is the last card's center, taken before the drag starts. The pointer aims
        // there even as the stack reorders beneath it.
        var to = Center(cards[^1].Id);
        await pointer.Move(Center(item.Id), 0.8);
        await pointer.Press();
        line.DraggingId = item.Id;
        panel.Kick();
        var size = Layout.PhotoSize(new System.Windows.Size(item.Thumb.PixelWidth, item.Thumb.PixelHeight));
        using (var ghost = new DragGhost(item.Thumb, size, new System.Windows.Point(size.Width / 2, size.Height / 2)))
        {
            await pointer.Move(to, 1.6, p =>
            {
                var pt = new POINT { X = (int)p.X, Y = (int)p.Y };
                ghost.MoveTo(pt);
                // Moves only when the slot under the ghost differs from the item's current index,
                // so each slot change reorders once instead of on every pointer step.
                if (panel.SlotAt(pt) is { } slot && slot != line.IndexOf(item.Id))
                {
                    line.Move(item.Id, slot);
                }
            });
            await Wait(0.25);
            await pointer.Release();
        }
        line.DraggingId = null;
        panel.Kick();
    }

    static async Task Markup(Pegged item)
    {
        await pointer.Move(Center(item.Id), 0.8);
        await pointer.Press();
        line.PressedId = item.Id;
        panel.Kick();
        await Wait(0.5);
        line.PressedId = null;
        panel.Kick();
        await pointer.Release();

        var paint = new DemoPaint(screen, item.Path);
        await Wait(0.7);
        // Trace from the window itself: its picture center and circle size.
        var c = paint.PictureCenter;
        (double rx, double ry) = paint.CircleSize;
        // t from 0 to 1 sweeps 2.15π, which is just over one full turn. The stroke therefore
        // overlaps its start and closes the circle. At(0) is the top of the ellipse.
        System.Windows.Point At(double t) => new(c.X + rx * Math.Sin(t * 2.15 * Math.PI),
                                                 c.Y - ry * Math.Cos(t * 2.15 * Math.PI));
        await pointer.Move(At(0), 0.7);
        await pointer.Press();
        await pointer.Trace(At, 1.4, p => paint.Ink(p));
        await pointer.Release();
        await Wait(0.3);
        await KeyToast.Show(screen, new[] { "Ctrl", "S" }, 0.8);
        paint.Save();
        paint.Close();
        // The file was changed by the save, so the card's thumbnail is reloaded from disk.
        line.ReloadThumbnail(item.Path);
    }

    // Drag a line photo onto the folder's tile, then drag the folder's first photo
    // back out onto the line.
    static async Task Folders(string extra)
    {
        var folderWindow = new DemoFolder(screen);
        // A photo that was already in the folder before the scene began.
        folderWindow.Add(Images.Thumbnail(extra, 480), Path.GetFileName(extra));
        await Wait(0.5);
        line.Revealed = true;
        await Wait(0.8);

        // The line's last photo goes into the folder.
        var photo = line.Items.Last(i => !i.Falling);
        await pointer.Move(Center(photo.Id), 0.8);
        await pointer.Press();
        line.DraggingId = photo.Id;
        panel.Kick();
        var photoSize = Layout.PhotoSize(new System.Windows.Size(photo.Thumb.PixelWidth, photo.Thumb.PixelHeight));
        using (var ghost = new DragGhost(photo.Thumb, photoSize, new System.Windows.Point(photoSize.Width / 2, photoSize.Height / 2)))
        {
            await pointer.Move(folderWindow.NextTile, 1.3,
                p => ghost.MoveTo(new POINT { X = (int)p.X, Y = (int)p.Y }));
            await pointer.Release();
        }
        line.DraggingId = null;
        folderWindow.Add(photo.Thumb, Path.GetFileName(photo.Path));
        // The line closes the gap immediately. The folder window already shows the photo, added
        // just above.
        line.Drop(photo.Id, false);                    // The line fills the gap; the folder has it.
        await Wait(1.3);

        // Drag the folder's first photo back out: up to reveal the line, then onto it.
        await pointer.Move(AtFraction(0.5, 0.72), 0.6);
        line.Revealed = false;
        await Wait(1.0);
        await pointer.Move(folderWindow.Tile(0), 0.9);
        await pointer.Press();
        // Tile 0 holds the photo added from extra, so the ghost uses the same image.
        var extraThumb = Images.Thumbnail(extra, 480);
        var tile = DemoFolder.TileSize;
        int slot;
        using (var tileGhost = new DragGhost(extraThumb, tile, new System.Windows.Point(tile.Width / 2, tile.Height / 2)))
        {
            // Top + 2 puts the pointer on the top edge, which reveals the line before the drop.
            await pointer.Move(Px(screen.Bounds.Left + screen.Bounds.Width * 0.55, screen.Bounds.Top + 2), 1.2,
                p => tileGhost.MoveTo(new POINT { X = (int)p.X, Y = (int)p.Y }));
            line.Revealed = true;
            await Wait(0.8);
            // Aim at the second card: the photo takes its slot.
            var row = line.Items.Where(i => !i.Falling).ToList();
            // Aims at the second card, or at the first when only one remains.
            var onLine = Center(row[Math.Min(1, row.Count - 1)].Id);
            await pointer.Move(onLine, 0.8, p => tileGhost.MoveTo(new POINT { X = (int)p.X, Y = (int)p.Y }));
            // If the drop point is over no slot, the photo goes to slot 1.
            slot = panel.SlotAt(new POINT { X = (int)onLine.X, Y = (int)onLine.Y }) ?? 1;
            await pointer.Release();
        }
        // Hang can return null. In that case the photo is not added and no move happens.
        if (await Images.ThumbnailAsync(extra, 480) is { } image && line.Hang(extra, image, false, false) is { } hung)
        {
            line.Move(hung, slot);
        }
        await Wait(1.8);
        folderWindow.Close();
        await pointer.Move(AtFraction(0.66, 0.70), 0.7);
        line.Revealed = false;
        await Wait(1.0);
    }

    static async Task Select(RECT area)
    {
        await pointer.Move(Px(area.Left, area.Top), 0.7);
        var picker = new DemoSelection(screen);
        await pointer.Press();
        await pointer.Move(Px(area.Right, area.Bottom), 1.0,
            p => picker.Update(area.Left, area.Top, (int)p.X, (int)p.Y));
        await pointer.Release();
        picker.Close();
        await Wait(0.08);
    }

    /// <summary>
    /// async void: callers do not await it, so the flight runs while the script carries on. Shots
    /// timed after a HangFrom call land during the flight. Exceptions here never reach the caller.
    /// </summary>
    static async void HangFrom(string path, RECT area, BitmapSource image)
    {
        var thumb = await Images.ThumbnailAsync(path, 480);
        if (thumb == null || line.Hang(path, thumb, false, true) is not { } hung)
        {
            return;
        }
        // Without a card frame there is nothing to fly to. The photo lands in place and the line
        // is revealed at once.
        if (line.Find(hung) is not { } pegged || panel.CardFrame(hung) is not { } target)
        {
            line.Land(hung);
            line.Revealed = true;
            return;
        }
        CaptureFlight.Fly(image, area, target, pegged.Tilt, screen, panel.CardScale,
            () => line.Land(hung), true, pegged.IsVideo,
            // The line is revealed as the flight arrives.
            () => line.Revealed = true);
    }

    // Drag a photo to a screen edge and watch the viewer open on that half.
    static async Task DragToEdge(Pegged item, bool left)
    {
        await pointer.Move(Center(item.Id), 0.7);
        await pointer.Press();
        line.DraggingId = item.Id;
        panel.Kick();
        var size = Layout.PhotoSize(new System.Windows.Size(item.Thumb.PixelWidth, item.Thumb.PixelHeight));
        using var ghost = new DragGhost(item.Thumb, size, new System.Windows.Point(size.Width / 2, size.Height / 2));

        // The viewer's drop preview over that half.
        var preview = new Overlay
        {
            Content = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2),
                Margin = new Thickness(8),
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(48, 91, 108, 245)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(176, 91, 108, 245))
            }
        };
        var half = ViewerWindow.Half(screen, left);
        preview.Place(half.Left, half.Top, half.Width, half.Height);
        var edgeX = left ? screen.Bounds.Left + 30.0 * screen.Scale
                         : screen.Bounds.Right - 30.0 * screen.Scale;
        var previewShown = false;
        await pointer.Move(Px(edgeX, screen.Bounds.Top + screen.Bounds.Height * 0.48), 1.1,
            p =>
            {
                ghost.MoveTo(new POINT { X = (int)p.X, Y = (int)p.Y });
                // The preview appears once the pointer is within 6% of the screen width from the
                // chosen edge, which is 115 px on a 1920 px screen. previewShown makes it, and
                // its still, happen only once per drag.
                bool nearEdge = left ? (p.X < screen.Bounds.Left + screen.Bounds.Width * 0.06) : (p.X > screen.Bounds.Right - screen.Bounds.Width * 0.06);
                if (nearEdge && !previewShown) { previewShown = true; preview.ShowQuietly(); Shot(left ? "drag-left" : "drag-right", 0.1); }
            });
        await Wait(0.25);
        await pointer.Release();
        preview.Close();
        line.DraggingId = null;
        panel.Kick();
        ViewerWindow.Show(item.Path, screen, left);
        pointer.Raise();
    }

    static void Shot(string name, double after)
    {
        if (!shots)
        {
            return;
        }
        // Grabbed on a timer after the given delay and written to a fixed temp folder. A still
        // with the same name overwrites the last one.
        Later.After(after, () =>
        {
            var dir = Path.Combine(Path.GetTempPath(), "Hangshot perf");
            Directory.CreateDirectory(dir);
            var image = ScreenGrab.Grab(screen.Bounds);
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 80 };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using var stream = File.Create(Path.Combine(dir, name + ".jpg"));
            encoder.Save(stream);
        });
    }

    static Task Wait(double seconds) => Task.Delay(TimeSpan.FromSeconds(seconds));

    static Action? stopCheck;
    static bool shots;
    static int clickChecks, clickFailures;

    static System.Windows.Point AtFraction(double fx, double fy) =>
        new(screen.Bounds.Left + screen.Bounds.Width * fx,
            screen.Bounds.Top + Math.Max(1, screen.Bounds.Height * fy));
    static System.Windows.Point Px(double x, double y) => new(x, y);
    static RECT Area(double fx, double fy, double fw, double fh)
    {
        var s = screen.Bounds;
        // Fractions of the screen are truncated to whole pixels. On 1920×1080, Area(0.27, 0.27,
        // 0.42, 0.36) gives Left 518, Top 291, Right 1324 and Bottom 679.
        var left = s.Left + (int)(s.Width * fx);
        var top = s.Top + (int)(s.Height * fy);
        return new RECT { Left = left, Top = top, Right = left + (int)(s.Width * fw), Bottom = top + (int)(s.Height * fh) };
    }
    /// <summary>
    /// When the card has no frame, this falls back to a point near the top middle of the screen.
    /// </summary>
    static System.Windows.Point Center(Guid id) =>
        panel.CardFrame(id) is { } r
            ? new System.Windows.Point((r.Left + r.Right) / 2.0, (r.Top + r.Bottom) / 2.0)
            : AtFraction(0.5, 0.1);

    static string SaveImage(BitmapSource image, string name)
    {
        // Names carry only the time of day to the second, so two saves with the same name in one
        // second share a path.
        var path = Path.Combine(folder, $"{name} {DateTime.Now:HHmmss}.png");
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        using var stream = File.Create(path);
        encoder.Save(stream);
        return path;
    }

    /// <summary>
    /// A failed poster is logged and the recording carries on.
    /// </summary>
    static void SavePoster(string path)
    {
        try
        {
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 88 };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(ScreenGrab.Grab(screen.Bounds)));
            using var stream = File.Create(path);
            encoder.Save(stream);
        }
        catch (Exception ex)
        {
            Log.Write("Poster failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Stills of the live app for the store listing: raw full-screen captures,
    /// composed into the final frames at the end. No recording or probes.
    /// </summary>
    public static async Task StoreShots(string output)
    {
        Settings.UseTemporary(new Settings
        {
            Welcomed = true, TourSeen = true, InboxOffered = true, SoundOff = true
        });
        ScreenGrab.Disabled = true;
        ViewerWindow.StayOnTop = true;
        Inbox.StoreLook = true;

        screen = Screen.Primary();
        folder = Path.Combine(Path.GetTempPath(), "Hangshot shots " + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        // The raw stills live under output, not in the temp folder, so they survive the delete
        // before Compose.
        var raw = Directory.CreateDirectory(Path.Combine(output, "raw")).FullName;
        var samples = ShowcaseImages.Write(folder);

        var stage = new DemoStage(screen, true);
        stage.ShowQuietly();
        stage.Heartbeat();

        line = new Line();
        panel = new LineWindow(line);
        panel.PlaceOnScreen(screen);
        foreach (var path in samples.Take(4))
        {
            line.Hang(path, Images.Thumbnail(path, 480), true, false);
        }
        panel.ShowQuietly();

        pointer = new FakePointer();
        pointer.Jump(AtFraction(0.7, 0.75));
        await Wait(1.5);

        // The line revealed, its second photo copied.
        line.Revealed = true;
        await Wait(1.2);
        var copied = line.Items[1].Id;
        // Jump, not Move, so the card ends up hovered without showing any travel.
        pointer.Jump(Center(copied));        // Resting under the pointer: hovered, not pressed.
        line.MarkCopied(copied);
        await Wait(0.45);
        Save("line");
        await Wait(1.5);
        pointer.Jump(AtFraction(0.7, 0.75));
        line.Revealed = false;
        await Wait(1.0);

        // A capture in flight, in three stills.
        var area = Area(0.24, 0.24, 0.50, 0.42);
        // The selection at rest, under the pointer.
        var picker = new DemoSelection(screen);
        picker.Update(area.Left, area.Top, area.Right, area.Bottom);
        pointer.Jump(Px(area.Right, area.Bottom));
        await Wait(0.6);
        Save("select");
        picker.Close();
        pointer.Hide();
        await Wait(0.3);                        // Out of the grab.
        var grabbed = ScreenGrab.Grab(area);
        HangFrom(SaveImage(grabbed, "Launch plan"), area, grabbed);
        pointer.Show();
        pointer.Jump(Px(area.Right, area.Bottom));
        // The waits add up, so the stills fall 0.30, 0.48 and 0.66 s after the hang.
        foreach (var (delay, name) in new[] { (0.30, "flight-1"), (0.18, "flight-2"), (0.18, "flight-3") })
        {
            await Wait(delay);
            Save(name);
        }
        await Wait(2.5);

        // The viewers: one on each half of the screen.
        ViewerWindow.Show(samples[1], screen, true);
        await Wait(0.4);
        ViewerWindow.Show(samples[2], screen, false);
        pointer.Hide();
        await Wait(1.6);
        Save("sides");
        ViewerWindow.CloseAll();
        await Wait(0.8);

        // Markup: the circle drawn in one go, the cursor resting at its end.
        var paint = new DemoPaint(screen, samples[2]);
        await Wait(0.8);
        var c = paint.PictureCenter;
        (double rx, double ry) = paint.CircleSize;
        // The same ellipse as the animated trace, inked all at once in 0.01 steps so the still
        // shows the finished circle. The step is counted in whole numbers, since adding 0.01 a
        // hundred times lands just past 1 and would skip the last point.
        for (int step = 0; step <= 100; step++)
        {
            double t = step / 100.0;
            paint.Ink(new System.Windows.Point(c.X + rx * Math.Sin(t * 2.15 * Math.PI),
                                                c.Y - ry * Math.Cos(t * 2.15 * Math.PI)));
        }
        pointer.Show();
        // This equals the end of the trace (t = 1), so the cursor rests where the stroke stops.
        pointer.Jump(new System.Windows.Point(c.X + rx * Math.Sin(2.15 * Math.PI),
                                              c.Y - ry * Math.Cos(2.15 * Math.PI)));
        await Wait(0.5);
        Save("markup");
        paint.Close();
        await Wait(0.6);

        // A drag in progress: a photo mid-flight between screen and folder window.
        var folderWindow = new DemoFolder(screen);
        folderWindow.Add(Images.Thumbnail(samples[4], 480), System.IO.Path.GetFileName(samples[4]));
        line.Revealed = true;
        await Wait(1.2);
        var drag = line.Items.Last(i => !i.Falling);
        line.DraggingId = drag.Id;
        panel.Kick();
        var dragSize = Layout.PhotoSize(new System.Windows.Size(drag.Thumb.PixelWidth, drag.Thumb.PixelHeight));
        var dropTile = folderWindow.NextTile;                                        // Mid-air, on the way in.
        // The ghost is placed 60 DIP left of and 110 DIP above the next tile, converted to pixels,
        // so it reads as being on its way in.
        var mid = new System.Windows.Point(dropTile.X - 60 * screen.Scale, dropTile.Y - 110 * screen.Scale);
        using (var ghost = new DragGhost(drag.Thumb, dragSize,
            new System.Windows.Point(dragSize.Width / 2, dragSize.Height / 2)))
        {
            ghost.MoveTo(new POINT { X = (int)mid.X, Y = (int)mid.Y });
            pointer.Jump(mid);
            await Wait(0.8);
            Save("drag");
        }
        line.DraggingId = null;
        panel.Kick();
        folderWindow.Close();
        line.Revealed = false;
        await Wait(1.0);

        // A recording in progress, its bar over the area.
        var recArea = Area(0.22, 0.24, 0.50, 0.42);
        var bar = new RecordingBar(screen, recArea, () => { });
        stage.Typing(1.2);
        pointer.Jump(Px(recArea.Left + recArea.Width * 0.6, recArea.Top + recArea.Height * 0.45));
        await Wait(1.6);
        Save("record");
        bar.Close();
        await Wait(0.6);

        // Settings, centered over the frame.
        pointer.Hide();
        var settingsWindow = new SettingsWindow(new AppController()) { ShowActivated = false };
        settingsWindow.Show();                                     // Shown first so it measures itself.
        settingsWindow.Topmost = true;
        // Bounds are in pixels and the window uses DIPs, hence the division by Scale. For example,
        // 2880 px at Scale 1.5 is 1920 DIP, and a 600 DIP-wide window gets Left 660. This assumes
        // the screen's origin is 0,0.
        settingsWindow.Left = (screen.Bounds.Width / screen.Scale - settingsWindow.ActualWidth) / 2;
        settingsWindow.Top = (screen.Bounds.Height / screen.Scale - settingsWindow.ActualHeight) / 2;
        await Wait(1.4);
        Save("settings");
        settingsWindow.Close();

        pointer.Close();
        panel.Close();
        stage.Close();
        ViewerWindow.StayOnTop = false;
        try { Directory.Delete(folder, true); } catch { /* best effort */ }
        // Composed last, from the raw stills only, once every window is closed.
        StoreFrames.Compose(raw, output);
        Log.Write("Store screenshots written to " + output);

        void Save(string name)
        {
            panel.KeepOnTop();                     // Line and cursor on top before each still.
            pointer.Raise();
            var image = ScreenGrab.Grab(screen.Bounds);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using var stream = File.Create(Path.Combine(raw, name + ".png"));
            encoder.Save(stream);
        }
    }
}
