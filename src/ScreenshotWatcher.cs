using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;

namespace Hangshot;

/// <summary>
/// Watches the Windows screenshot folder and reports screenshots as they appear,
/// whichever tool took them. It knows nothing about thumbnails or queues; the
/// host decides what to do with each file.
/// </summary>
internal sealed class ScreenshotWatcher
{
    static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".heic", ".tif", ".tiff", ".gif", ".webp", ".bmp" };

    public static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4", ".mov", ".mkv", ".webm", ".avi", ".wmv", ".m4v" };

    public static readonly DateTime LaunchDate = DateTime.UtcNow;

    // FOLDERID_Screenshots. Resolves to the redirected folder when the user
    // has moved the Screenshots location.
    public static readonly Guid ScreenshotsFolderId = new("b7bede81-df94-4682-a7d8-57a52620b86f");

    private readonly bool recursive;
    private readonly Action<string> onNew;
    private readonly Action onChange;

    public string Folder { get; }

    private FileSystemWatcher? fsw;
    private DispatcherTimer? pending;
    private DispatcherTimer? waitForFolder;
    private bool stopped;
    private HashSet<string> known = new(StringComparer.OrdinalIgnoreCase);

    // FileSystemWatcher delivers events on a thread-pool thread, but DispatcherTimer
    // is UI-thread-affine. Capturing the creator's dispatcher lets us marshal the
    // event-driven scan post back; without this, the timer silently never fires and
    // the host's OnChange is never invoked.
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

    /// <param name="onNew">Fired once per candidate file, on the UI thread.</param>
    /// <param name="onChange">Fired on every scan, so the host can refresh its list.</param>
    public ScreenshotWatcher(Action<string> onNew, Action onChange, string? folder = null, bool recursive = false)
    {
        this.onNew = onNew;
        this.onChange = onChange;
        this.recursive = recursive;
        Folder = folder ?? ScreenshotFolder();
    }

    public static string ScreenshotFolder()
    {
        string folder = Native.KnownFolder(ScreenshotsFolderId)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch
        {
            // The folder may be on a drive that is not available yet; Start
            // waits for it.
        }
        return folder;
    }

    public void Start()
    {
        stopped = false;

        if (!Directory.Exists(Folder))
        {
            // The timer and its one handler are made on the first call that finds the folder
            // missing; later calls only start it again, so no second watcher is ever made.
            if (waitForFolder == null)
            {
                waitForFolder = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                waitForFolder.Tick += (_, _) =>
                {
                    if (stopped || !Directory.Exists(Folder)) return;
                    waitForFolder.Stop();
                    // Start again once the folder exists, which takes the baseline and begins
                    // watching.
                    Start();
                };
            }
            waitForFolder.Start();
            return;
        }

        // Anything already on disk isn't ours; only what appears after launch is.
        known = new HashSet<string>(
            (Listing() ?? new List<string>()).Where(f => Created(f) < LaunchDate),
            StringComparer.OrdinalIgnoreCase);
        // The initial scan reports files created since launch but before the watcher existed.
        Scan();

        try
        {
            fsw = new FileSystemWatcher(Folder)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = recursive,
                InternalBufferSize = 65536
            };
            // Events arrive on a thread-pool thread; rescheduling on the UI thread lets bursts
            // collapse into one scan.
            FileSystemEventHandler handler = (_, _) => dispatcher.BeginInvoke(() => ScheduleScan());
            fsw.Created += handler;
            fsw.Changed += handler;
            fsw.Deleted += handler;
            fsw.Renamed += (_, _) => dispatcher.BeginInvoke(() => ScheduleScan());
            // A buffer overflow loses events, so a full rescan recovers whatever was missed.
            fsw.Error += (_, _) => dispatcher.BeginInvoke(() => ScheduleScan());
            fsw.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            Log.Write("Cannot watch " + Folder + ": " + ex.Message);
        }
    }

    public void Stop()
    {
        stopped = true;
        pending?.Stop();
        waitForFolder?.Stop();
        if (fsw != null)
        {
            fsw.EnableRaisingEvents = false;
            fsw.Dispose();
            fsw = null;
        }
    }

    private void ScheduleScan(double delay = 0.2)
    {
        if (stopped) return;
        pending?.Stop();
        // Each event replaces the timer, so a scan runs only after 0.2 s without further events.
        pending = new DispatcherTimer { Interval = TimeSpan.FromSeconds(delay) };
        pending.Tick += (_, _) => { pending?.Stop(); Scan(); };
        pending.Start();
    }

    private void Scan()
    {
        // An unreadable folder skips the scan, so known keeps the files already there.
        if (stopped || Listing() is not { } files) return;
        var unfinished = new List<string>();

        foreach (string file in files.Where(f => !known.Contains(f) && IsCandidate(f)))
        {
            if (IsReady(file))
            {
                // Reported files enter known below and are not reported again while they stay on
                // disk.
                onNew(file);
                continue;
            }
            // Still being written: keep it out of the known set so a later scan
            // picks it up once the file is closed.
            unfinished.Add(file);
        }

        // Deleted files drop out of known, so a file that reappears under the same name is
        // reported again.
        known = new HashSet<string>(files.Except(unfinished, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        onChange();

        // Videos take longer to finish writing, so poll them less often.
        if (unfinished.Count > 0)
            ScheduleScan(unfinished.Any(Images.IsVideo) ? 1.0 : 0.3);
    }

    private List<string>? Listing()
    {
        try
        {
            var opt = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var dir = new DirectoryInfo(Folder);
            return dir.EnumerateFiles("*", opt)
                // Hidden and system files aren't captures and must not appear
                // in the queue.
                .Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(f => f.CreationTimeUtc)
                .Select(f => f.FullName)
                .ToList();
        }
        catch
        {
            // An unreadable folder, such as a drive briefly gone, yields no listing at all.
            return null;
        }
    }

    private static DateTime Created(string path)
    {
        // Unreadable creation times count as before launch, so those files join the baseline.
        try { return File.GetCreationTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }

    public static bool IsCandidate(string path)
    {
        string ext = Path.GetExtension(path);
        return ImageExtensions.Contains(ext) || VideoExtensions.Contains(ext);
    }

    // A file is done being written once it can be opened while sharing only
    // reads and is not empty; a writer that still holds it open blocks this.
    private static bool IsReady(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return fs.Length > 0;
        }
        catch (IOException) { return false; }
        catch { return true; }
    }
}
