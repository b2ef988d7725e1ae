using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Hangshot;

/// <summary>
/// The installer is this same executable. It copies Hangshot to a folder, adds the shortcuts
/// that were chosen, and records itself in the Add/Remove programs list.
/// </summary>
static class Installer
{
    public const string Publisher = "Riley Morgan";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Hangshot";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>An event the installer sets so a running copy quits before its files are replaced.</summary>
    public const string QuitSignal = @"Local\Hangshot.Quit";

    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "Hangshot");

    /// <summary>
    /// Three parts only, e.g. 1.4.2, for DisplayVersion; "1.0.0" when the assembly has no version.
    /// </summary>
    public static string Version => typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// True when this process should act as setup rather than run as the app, from either the
    /// command line or the file name.
    /// </summary>
    public static bool IsSetup(string[] args) =>
        args.Contains("--install", StringComparer.OrdinalIgnoreCase)
        || Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "").Contains(
               "setup", StringComparison.OrdinalIgnoreCase);

    public sealed record Installed(string Folder, string Version);

    public sealed record Options(string Folder, bool StartMenu, bool Desktop, bool OpenAtSignIn);

    /// <summary>Where Hangshot is installed for this user, when it is.</summary>
    public static Installed? Current()
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        // Without an InstallLocation string the program counts as not installed, even if other
        // values remain in the key.
        if (key?.GetValue("InstallLocation") is not string folder) return null;
        return new Installed(folder, key.GetValue("DisplayVersion") as string ?? "");
    }

    public static string ExeIn(string folder) => Path.Combine(folder, "Hangshot.exe");

    static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Hangshot.lnk");

    static string DesktopShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Hangshot.lnk");

    public static bool HasDesktopShortcut => File.Exists(DesktopShortcut);

    /// <summary>
    /// Copies this program to the chosen folder and records it.
    /// </summary>
    public static async Task Install(Options options, IProgress<double> progress)
    {
        var source = Environment.ProcessPath
            ?? throw new InvalidOperationException("Can't find this program's own file.");
        var folder = options.Folder;
        Directory.CreateDirectory(folder);
        var target = ExeIn(folder);

        await QuitRunning();

        // Copy to a file beside the target, then swap it in.
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target),
                StringComparison.OrdinalIgnoreCase))
        {
            // The copy is written to a sibling file and moved over the target only when complete,
            // so an interrupted copy never leaves a half-written Hangshot.exe in place.
            var temp = target + ".new";
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read,
                             FileShare.ReadWrite | FileShare.Delete, 1 << 20, useAsync: true))
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write,
                             FileShare.None, 1 << 20, useAsync: true))
            {
                var buffer = new byte[1 << 20];
                long done = 0, total = input.Length;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // The copy is reported as the first 90% of progress; the final 1 is reported
                    // only after shortcuts and registry values are written.
                    progress.Report(0.9 * done / total);
                }
            }

            File.Move(temp, target, overwrite: true);
            // A downloaded file carries a "this came from the internet" mark in an alternate data
            // stream; removing it clears the mark, and a missing stream or a failure here must not
            // stop the install.
            try { File.Delete(target + ":Zone.Identifier"); }
            catch { }
        }

        // Both shortcuts are simply where that choice says they should be, on every install.
        if (options.StartMenu) Shortcut(StartMenuShortcut, target, folder);
        else TryDelete(StartMenuShortcut);

        if (options.Desktop) Shortcut(DesktopShortcut, target, folder);
        else TryDelete(DesktopShortcut);

        // The Run value always matches the current choice, so reinstalling with the option off
        // removes an earlier entry.
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
        if (options.OpenAtSignIn) run.SetValue("Hangshot", $"\"{target}\"");
        else run.DeleteValue("Hangshot", throwOnMissingValue: false);

        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "Hangshot");
        key.SetValue("DisplayVersion", Version);
        key.SetValue("Publisher", Publisher);
        key.SetValue("DisplayIcon", $"\"{target}\",0");
        key.SetValue("InstallLocation", folder);
        // The installed copy handles removal itself through the --uninstall switch.
        key.SetValue("UninstallString", $"\"{target}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{target}\" --uninstall --quiet");
        key.SetValue("URLInfoAbout", "https://screenshots.example");
        key.SetValue("HelpLink", "https://screenshots.example/support/");
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        // EstimatedSize is in kilobytes; a 3,145,728-byte exe records 3072.
        key.SetValue("EstimatedSize",
            (int)(new FileInfo(target).Length / 1024), RegistryValueKind.DWord);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

        progress.Report(1);
    }

    /// <summary>Opens Hangshot at its installed location.</summary>
    public static void Launch(string folder)
    {
        try
        {
            Process.Start(new ProcessStartInfo(ExeIn(folder)) { UseShellExecute = false, WorkingDirectory = folder });
        }
        catch (Exception ex) { Log.Write("Could not open Hangshot after installing: " + ex.Message); }
    }

    /// <summary>How many captures are waiting in the inbox.</summary>
    public static int HeldCaptures() =>
        Directory.Exists(Inbox.Folder) ? Directory.EnumerateFiles(Inbox.Folder).Count() : 0;

    public sealed record RemoveOptions(bool KeepCaptures, bool RemoveSettings);

    public static async Task Uninstall(RemoveOptions options, IProgress<double> progress)
    {
        // Read before the uninstall key is deleted below, since the install folder is only known
        // from that key.
        var installed = Current();
        await QuitRunning();
        progress.Report(0.2);

        // Restore the Screenshots folder first, because the captures in the inbox might be
        // kept and moving them needs somewhere real to go.
        if (Inbox.IsApplied)
            Inbox.Restore();

        if (options.KeepCaptures) MoveCaptures();
        progress.Report(0.5);

        TryDelete(StartMenuShortcut);
        TryDelete(DesktopShortcut);
        // OpenSubKey returns null when the Run key is absent, and removal must not create it.
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
            run?.DeleteValue("Hangshot", throwOnMissingValue: false);
        // Removing this key also removes the entry from the installed-programs list and makes
        // Current return null afterwards.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        progress.Report(0.7);

        if (options.RemoveSettings)
        {
            TryDeleteFolder(Settings.Folder);
            TryDeleteFolder(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hangshot"));
        }
        progress.Report(0.9);

        // Nothing is deleted when no install was recorded, so an unknown folder is never removed.
        if (installed != null) DeleteAfterExit(installed.Folder);

        progress.Report(1);
    }

    /// <summary>
    /// Moves the captures from the inbox into the user's own Screenshots folder, so keeping
    /// them really does mean keeping them and not throwing the files away with the program.
    /// </summary>
    static void MoveCaptures()
    {
        if (!Directory.Exists(Inbox.Folder)) return;

        var destination = ScreenshotWatcher.ScreenshotFolder();
        // When the Screenshots folder still points at the inbox, use the Screenshots folder
        // under Pictures instead.
        if (string.Equals(Path.GetFullPath(destination).TrimEnd('\\'),
                          Path.GetFullPath(Inbox.Folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            destination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "Screenshots");
        Directory.CreateDirectory(destination);

        // The list is taken before moving so the enumeration does not walk a folder that is
        // changing under it.
        foreach (var file in Directory.EnumerateFiles(Inbox.Folder).ToList())
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var extension = Path.GetExtension(file);
            var target = Path.Combine(destination, name + extension);
            // Names already in the destination are never overwritten; "shot.png" becomes "shot
            // (2).png", then "shot (3).png", until a free name is found.
            for (var n = 2; File.Exists(target); n++)
                target = Path.Combine(destination, $"{name} ({n}){extension}");
            // One file that cannot be moved is logged and skipped, so the rest are still kept.
            try { File.Move(file, target); }
            catch (Exception ex) { Log.Write("Could not keep " + file + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// The installed files are in use until this process exits, so a detached shell command
    /// removes them a moment later. Only Hangshot.exe is deleted, and the folder only when that
    /// leaves it empty, since the chosen folder may hold the user's own files too.
    /// </summary>
    static void DeleteAfterExit(string folder)
    {
        // The ping waits about two seconds so this process can exit and release its files before
        // del runs. The folder is passed through an environment variable rather than spliced
        // into the command text. rmdir without /s fails on a folder that isn't empty.
        var command = "/c ping -n 3 127.0.0.1 >nul & del /f /q \"%REMOVE_FOLDER%\\Hangshot.exe\" & rmdir \"%REMOVE_FOLDER%\"";
        try
        {
            var start = new ProcessStartInfo("cmd.exe", command)
            {
                CreateNoWindow = true, UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            };
            // Expanded by cmd.exe inside the quotes, so spaces or other characters in the folder
            // path do not change the command.
            start.Environment["REMOVE_FOLDER"] = folder;
            Process.Start(start);
        }
        catch (Exception ex) { Log.Write("Could not remove " + folder + ": " + ex.Message); }
    }

    /// <summary>
    /// Asks a running Hangshot to quit and waits for it, killing it if it takes too long,
    /// because its files are about to be replaced.
    /// </summary>
    public static async Task QuitRunning()
    {
        var mine = Environment.ProcessId;
        // The current process is excluded so that running setup as Hangshot.exe does not wait on
        // or kill itself.
        var others = Process.GetProcessesByName("Hangshot").Where(p => p.Id != mine).ToList();
        if (others.Count == 0) return;

        // An event that only that copy listens for, rather than a window message sent to every
        // window on the machine.
        if (EventWaitHandle.TryOpenExisting(QuitSignal, out var quit)) quit.Set();

        foreach (var p in others)
        {
            // Each other copy gets up to eight seconds to quit after the signal; only then is it
            // killed, with a further three-second wait.
            try { await p.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(8)).Token); }
            catch (OperationCanceledException)
            {
                try { p.Kill(); p.WaitForExit(3000); }
                catch { }
            }
        }
    }

    static void Shortcut(string path, string target, string folder)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // WScript.Shell is reached through COM late binding; any failure is logged and the
            // install continues without that shortcut.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new InvalidOperationException("No shell."))!;
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = target;
            link.WorkingDirectory = folder;
            link.IconLocation = target + ",0";
            link.Description = "Screenshots, hung out to dry.";
            link.Save();
        }
        catch (Exception ex) { Log.Write("Could not create " + path + ": " + ex.Message); }
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    static void TryDeleteFolder(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch (Exception ex) { Log.Write("Could not remove " + path + ": " + ex.Message); }
    }
}
