/*
 * Builds the list of folders watched for captures: two system capture folders, tool folders found
 * through the registry, their own configuration files or fixed paths, and folders the user added.
 * Each CaptureSource carries an Id that the settings use to switch it off, and Exists checks the
 * folder each time it is read.
 */
using System.IO;

namespace Hangshot;

/// <summary>
/// A capture source: a folder where some capture tool writes its screenshots or recordings.
/// </summary>
internal sealed record CaptureSource(string Id, string Name, string Folder, bool Recursive, bool IsRecording)
{
    public bool Exists => Directory.Exists(Folder);
    /// <summary>On by default; off when disabled by the user or when recordings are turned off.</summary>
    public bool Enabled => !Settings.Current.DisabledSources.Contains(Id) && (!IsRecording || !Settings.Current.RecordingsOff);
}

internal static class CaptureSources
{
    // FOLDERID_Captures: the Game Bar's own choice.
    static readonly Guid CapturesFolderId = new("EDC0FE71-98D8-4F4A-B920-C8DC133CB165");
    static string Videos => Native.KnownFolder(new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC"))
                            ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
    static string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    /// <summary>The folders other tools are known to write to, plus the user's own.</summary>
    public static List<CaptureSource> Detect()
    {
        // The first two entries are listed even when their folders do not exist; the later ones
        // are added only once a folder or configuration for them is found.
        var list = new List<CaptureSource>
        {
            new("snipping", Loc.L("Snipping Tool recordings", "Grabaciones de Recortes", "Enregistrements de l’Outil Capture"), Path.Combine(Videos, "Screen Recordings"), false, true),
            new("gamebar", Loc.L("Xbox Game Bar", "Xbox Game Bar", "Xbox Game Bar"), Native.KnownFolder(CapturesFolderId) ?? Path.Combine(Videos, "Captures"), false, true),
        };
        if (NvidiaFolder() is { } nvidia) list.Add(new CaptureSource("nvidia", "NVIDIA", nvidia, true, true));
        // The pattern only binds the combined path, which is never null; the directory test does
        // the filtering.
        if (Path.Combine(Videos, "Radeon ReLive") is { } amd && Directory.Exists(amd))
            list.Add(new CaptureSource("amd", "AMD Radeon ReLive", amd, true, true));
        foreach (string folder in ObsFolders())
            list.Add(new CaptureSource("obs:" + folder.ToLowerInvariant(), "OBS Studio", folder, false, true));
        if (Path.Combine(Documents, "ShareX", "Screenshots") is { } sharex && Directory.Exists(sharex))
            list.Add(new CaptureSource("sharex", "ShareX", sharex, true, false));
        foreach (string folder in Settings.Current.CustomFolders)
            list.Add(new CaptureSource("custom:" + folder.ToLowerInvariant(), Path.GetFileName(folder.TrimEnd('\\')) is { Length: > 0 } n ? n : folder, folder, false, false));
        return list;
    }

    /// <summary>NVIDIA takes any folder; the driver remembers it in the registry.</summary>
    static string? NvidiaFolder()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\NVIDIA Corporation\Global\ShadowPlay\NVSPCAPS");
            if (key?.GetValue("DefaultPathW") is byte[] bytes)
            {
                // The value is decoded as UTF-16, and its trailing NUL characters are trimmed
                // before environment variables are expanded.
                string value = System.Text.Encoding.Unicode.GetString(bytes).TrimEnd('\0');
                if (value.Length > 0) return Environment.ExpandEnvironmentVariables(value);
            }
            // A key that exists but has no usable path means the default folder, which is returned
            // even if it does not exist yet.
            if (key != null) return Path.Combine(Videos, "NVIDIA");
        }
        catch (Exception ex) { Log.Write("Could not read the NVIDIA capture folder: " + ex.Message); }
        // Reached when the key is missing or reading failed; here the default folder counts only
        // if it exists.
        string fallback = Path.Combine(Videos, "NVIDIA");
        return Directory.Exists(fallback) ? fallback : null;
    }

    /// <summary>Every place OBS Studio writes its recordings, gathered from its own configuration files.</summary>
    static IEnumerable<string> ObsFolders()
    {
        string profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio", "basic", "profiles");
        if (!Directory.Exists(profiles)) return Enumerable.Empty<string>();
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Reads every profile's basic.ini; a read error stops the scan but keeps the folders
            // found so far.
            foreach (string ini in Directory.EnumerateFiles(profiles, "basic.ini", SearchOption.AllDirectories))
                foreach (string line in File.ReadLines(ini))
                {
                    int equal = line.IndexOf('=');
                    // Only the keys FilePath and RecFilePath count, with spaces around the key
                    // ignored; sections are not checked, so either key counts in any section.
                    if (equal < 0 || (line[..equal].Trim() != "FilePath" && line[..equal].Trim() != "RecFilePath")) continue;
                    string value = line[(equal + 1)..].Trim().Replace('/', '\\');
                    // Slashes are turned into backslashes and trailing backslashes trimmed, so the
                    // case-insensitive set keeps one entry per folder.
                    if (value.Length > 0) found.Add(value.TrimEnd('\\'));
                }
        }
        catch (Exception ex) { Log.Write("Could not read OBS settings: " + ex.Message); }
        // When profiles exist but none sets a path, the videos folder is assumed.
        if (found.Count == 0) found.Add(Videos);
        return found;
    }
}
