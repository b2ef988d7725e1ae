using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Hangshot;

/// <summary>
/// "Handle screenshots": while it is on, Windows' Screenshots folder points at the app's own
/// folder, so Win+Print Screen and the Snipping Tool save there instead of Pictures and only what
/// the user drags out is kept. The user's own value waits in Settings and goes back on quit.
/// </summary>
internal static class Inbox
{
    const string ShellFolders = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";

    // The value under User Shell Folders is named after FOLDERID_Screenshots in braces.
    static readonly string ValueName = ScreenshotWatcher.ScreenshotsFolderId.ToString("B").ToUpperInvariant();

    /// <summary>
    /// Beside the sounds under Local AppData\Hangshot, so removing the settings on uninstall takes
    /// it too; Installer moves the captures out first when they are to be kept.
    /// </summary>
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Settings.AppName, "Inbox");

    /// <summary>Set for the store stills: the Settings page shows the switch, on, and Windows is left alone.</summary>
    public static bool StoreLook { get; set; }

    /// <summary>
    /// A Store package's registry writes land in its private copy of the registry, so Windows would
    /// never see the new folder; the switch is only offered to the downloaded copy.
    /// </summary>
    public static bool Available => StoreLook || !Packaged.IsStore;

    /// <summary>The user's choice; Capture also sends recordings to Folder while this is true.</summary>
    public static bool IsEnabled => StoreLook || (Available && Settings.Current.InboxEnabled);

    /// <summary>True when Windows' Screenshots folder points at Folder right now.</summary>
    public static bool IsApplied
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(ShellFolders);
                // GetValue expands %USERPROFILE% and the like, which SHSetKnownFolderPath may have
                // written in place of the profile path.
                return key?.GetValue(ValueName) is string path && Same(path, Folder);
            }
            catch (Exception ex)
            {
                Log.Write("Could not read the Screenshots folder: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Keeps the user's value in Settings, then points the Screenshots folder at Folder. Returns
    /// false, with the reason logged, when Windows refused. InboxEnabled is the caller's to set.
    /// </summary>
    public static bool Apply()
    {
        if (StoreLook) return true;
        try
        {
            Directory.CreateDirectory(Folder);
            // Already pointing here (turned on twice, or the app ended without restoring): what is
            // in the registry is our own path, so the value saved earlier stays the user's.
            if (!IsApplied)
            {
                var s = Settings.Current;
                using (var key = Registry.CurrentUser.OpenSubKey(ShellFolders))
                {
                    // Raw, so "%USERPROFILE%\Pictures\Screenshots" comes back as written, not expanded.
                    var raw = key?.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    // Null means there was no value, and Restore removes the one written here.
                    s.InboxSavedRaw = (raw as string)!;
                    s.InboxSavedRawKind = raw is null ? RegistryValueKind.ExpandString : key!.GetValueKind(ValueName);
                    s.InboxSavedRawKnown = true;
                }
                s.InboxSavedFolder = ScreenshotWatcher.ScreenshotFolder();
                // Saved before Windows is changed, so a crash in between cannot lose the user's value.
                s.Save();
            }
            int hr = SHSetKnownFolderPath(ScreenshotWatcher.ScreenshotsFolderId, 0, IntPtr.Zero, Folder);
            if (hr >= 0) return true;
            Log.Write($"Could not point the Screenshots folder at the inbox: 0x{hr:X8}");
        }
        catch (Exception ex) { Log.Write("Could not point the Screenshots folder at the inbox: " + ex.Message); }
        return false;
    }

    /// <summary>
    /// Puts the user's Screenshots value back exactly as it was, or removes it when there was
    /// none. Nothing happens unless it points at Folder, so a folder the user chose meanwhile stays.
    /// </summary>
    public static void Restore()
    {
        if (StoreLook || !IsApplied) return;
        var s = Settings.Current;
        try
        {
            // The documented call first, so Windows' own records and anyone listening learn the
            // folder; the raw write after it makes the value and its kind exactly the user's.
            var folder = string.IsNullOrEmpty(s.InboxSavedFolder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots")
                : s.InboxSavedFolder;
            int hr = SHSetKnownFolderPath(ScreenshotWatcher.ScreenshotsFolderId, 0, IntPtr.Zero, folder);
            if (hr < 0) Log.Write($"Could not set the Screenshots folder back to {folder}: 0x{hr:X8}");

            using var key = Registry.CurrentUser.CreateSubKey(ShellFolders);
            if (s.InboxSavedRawKnown && s.InboxSavedRaw is { } raw)
                key.SetValue(ValueName, raw, s.InboxSavedRawKind);
            // With no value saved and Windows refusing, removing ours still leaves Windows' default
            // under Pictures rather than the inbox.
            else if (s.InboxSavedRawKnown || hr < 0)
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.Write("Could not restore the Screenshots folder: " + ex.Message); }
    }

    static bool Same(string a, string b) => string.Equals(
        Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHSetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, string path);
}
