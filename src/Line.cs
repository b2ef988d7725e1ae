using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Hangshot;

// The model behind the line: what hangs on it, left to right, and what is happening to each card.
// LineWindow lays it out and PeggedView draws each card; both redraw on Changed, which is raised
// after every change of Items or of an item. The paths that hang are kept in Settings.Pegged, so
// the owner can hang them again, quietly, at the next start.
internal sealed class Line
{
    // Thumbnails are decoded to at most 480 pixels, as every caller hangs them.
    private const int ThumbPixels = 480;
    // CaptureFlight's fall takes 0.55 s once its window is up; by 0.6 s the card is nearly out of
    // sight, so the card leaves Items then and the others close the gap.
    private const double FallSeconds = 0.6;
    // The copied mark stays long enough to read.
    private const double CopiedSeconds = 1.4;

    private static readonly Random Rng = new();
    private readonly HashSet<Guid> quiet = [];
    private readonly DispatcherTimer breeze = new();
    private bool revealed;
    private int copies;

    public List<Pegged> Items { get; } = [];
    // Each card's rect in the line window's DIPs, kept by LineWindow from frame to frame.
    public Dictionary<Guid, Rect> HitRects { get; } = [];
    public Guid? DraggingId { get; set; }
    public Guid? PressedId { get; set; }
    // The card showing the copied mark, for CopiedSeconds after MarkCopied.
    public Guid? CopiedId { get; private set; }
    // Set by the owner to animate a card falling from where it hangs (CaptureFlight.Fall).
    public Action<Pegged>? OnFall { get; set; }

    public event Action? Changed, Gust, RevealedChanged;

    public bool Revealed
    {
        get => revealed;
        set
        {
            if (revealed == value) return;
            revealed = value;
            RevealedChanged?.Invoke();
        }
    }

    public Line()
    {
        // A gust every 5 to 14 seconds, each gap drawn afresh; only a line in sight with cards on
        // it sways, so a tucked-away line costs no frames.
        breeze.Interval = TimeSpan.FromSeconds(5 + Rng.NextDouble() * 9);
        breeze.Tick += delegate
        {
            breeze.Interval = TimeSpan.FromSeconds(5 + Rng.NextDouble() * 9);
            if (revealed && !Settings.Current.BreezeOff && Items.Any(i => !i.Hidden && !i.Falling)) Gust?.Invoke();
        };
        breeze.Start();
    }

    public Pegged? Find(Guid id) => Items.Find(i => i.Id == id);

    public int IndexOf(Guid id) => Items.FindIndex(i => i.Id == id);

    // Hangs a capture at the right-hand end and returns its id, or null when it is not hung: the
    // path already hangs (the app's own screenshots reach the folder watcher too) or the file is
    // gone. quietly: no swing and no sound, as when the line is restored at start. flying: it
    // waits hidden until Land, while its flight is on the way.
    public Guid? Hang(string path, BitmapSource thumb, bool quietly, bool flying)
    {
        if (Items.Any(i => !i.Falling && string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)) || !File.Exists(path))
            return null;

        // When it is full, the oldest falls off the left end. Room is made before the new card is
        // counted, so the fall starts from where that card hangs now; it leaves Items at once, so
        // the new card's place (where a flight is aimed) is already final.
        int limit = Settings.Current.MaxItems > 0 ? Settings.Current.MaxItems : Capacity();
        while (Items.Count(i => !i.Falling) >= limit && Items.FirstOrDefault(i => !i.Falling) is { } oldest)
        {
            if (!quietly)
            {
                oldest.Falling = true;
                OnFall?.Invoke(oldest);
            }
            Remove(oldest);
        }

        var item = new Pegged(path, thumb) { Hidden = flying };
        Items.Add(item);
        if (quietly) quiet.Add(item.Id);
        else if (!flying) Sounds.Tink();
        Commit();
        return item.Id;
    }

    // Whether a card was hung quietly, so its view comes in without a swing.
    public bool HungQuietly(Guid id) => quiet.Contains(id);

    // A flying capture has arrived: it shows, swings on its pin (PeggedView) and tinks.
    public void Land(Guid id)
    {
        if (Find(id) is not { Hidden: true, Falling: false } item) return;
        item.Hidden = false;
        Sounds.Tink();
        Changed?.Invoke();
    }

    public void Move(Guid id, int slot)
    {
        int from = IndexOf(id);
        if (from < 0) return;
        slot = Math.Clamp(slot, 0, Items.Count - 1);
        if (slot == from) return;
        var item = Items[from];
        Items.RemoveAt(from);
        Items.Insert(slot, item);
        Commit();
    }

    public void MarkCopied(Guid id)
    {
        CopiedId = id;
        // A later copy restarts the count, so only the last one clears the mark.
        int mine = ++copies;
        Changed?.Invoke();
        Later.After(CopiedSeconds, () =>
        {
            if (mine != copies) return;
            CopiedId = null;
            Changed?.Invoke();
        });
    }

    // The cross: the card falls (OnFall draws the fall, its view hides meanwhile) with a pop, and
    // leaves Items when the fall is done. A capture in the app's inbox is deleted with it: only
    // what is dragged out of the inbox is kept.
    public void Discard(Guid id)
    {
        if (Find(id) is not { Falling: false } item) return;
        item.Falling = true;
        OnFall?.Invoke(item);
        Sounds.Pop();
        Commit();
        Later.After(FallSeconds, () =>
        {
            Remove(item);
            // Not when the same capture was hung again meanwhile.
            if (InInbox(item.Path) && !Items.Any(i => string.Equals(i.Path, item.Path, StringComparison.OrdinalIgnoreCase)))
            {
                try { File.Delete(item.Path); }
                catch (Exception error) { Log.Write($"Could not delete {item.Path}: {error.Message}"); }
            }
            Changed?.Invoke();
        });
    }

    // Taken off at once because a drag took the file elsewhere: moved into a folder, where it is
    // kept, or into the Recycle Bin (trashed), which gets the crumple.
    public void Drop(Guid id, bool trashed)
    {
        if (Find(id) is not { } item) return;
        Remove(item);
        if (trashed) Sounds.Trash();
        Commit();
    }

    // The file was saved again (Paint): every card of that path shows the new picture. Paint may
    // still hold the file, so an unreadable one is tried again, up to four times half a second
    // apart.
    public async void ReloadThumbnail(string path)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            if (await Images.ThumbnailAsync(path, ThumbPixels) is { } thumb)
            {
                foreach (var item in Items.Where(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)))
                    item.Thumb = thumb;
                Changed?.Invoke();
                return;
            }
            await Task.Delay(500);
        }
    }

    private void Remove(Pegged item)
    {
        Items.Remove(item);
        quiet.Remove(item.Id);
        if (DraggingId == item.Id) DraggingId = null;
        if (PressedId == item.Id) PressedId = null;
    }

    // Saves the paths in line order when they changed (a card on its way in counts, a falling one
    // does not), then tells the window.
    private void Commit()
    {
        var paths = Items.Where(i => !i.Falling).Select(i => i.Path).ToList();
        if (!paths.SequenceEqual(Settings.Current.Pegged ?? []))
        {
            Settings.Current.Pegged = paths;
            Settings.Current.Save();
        }
        Changed?.Invoke();
    }

    // With no limit set, as many as hang at the full spacing on the narrowest screen at the
    // current card size, so the line is never crowded on whichever screen it shows: a 1920-DIP
    // screen at card size 1 holds 8, at 0.6 its stage is 3200 wide and holds 14.
    private static int Capacity()
    {
        double scale = Math.Clamp(Settings.Current.CardScale, 0.6, 1.6);
        return Layout.Fit(Screen.All().Min(s => s.Work.Width / s.Scale) / scale);
    }

    private static bool InInbox(string path) =>
        Inbox.IsEnabled && string.Equals(Path.GetDirectoryName(path),
            Path.TrimEndingDirectorySeparator(Inbox.Folder), StringComparison.OrdinalIgnoreCase);
}
