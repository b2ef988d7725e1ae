using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Hangshot;

/// <summary>Everything about how the app behaves, saved to disk</summary>
internal sealed class Settings
{
    /// <summary>
    /// Bit values so one Apply call can report several changed areas at once by combining them with
    /// OR; None means nothing changed.
    /// </summary>
    [Flags]
    public enum Area
    {
        None = 0,
        Watchers = 1,
        HotKey = 2,
        Line = 4,
        Look = 8
    }

    public const string AppName = "Hangshot";

    /// <summary>
    /// A packaged store install must use its own app data folder, so the path depends on how the
    /// app was installed; the settings file and the log both live here.
    /// </summary>
    public static readonly string Folder = Packaged.IsStore
        ? Windows.Storage.ApplicationData.Current.LocalFolder.Path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);

    private static readonly string FilePath = Path.Combine(Folder, "settings.json");

    private static bool temporary;

    /// <summary>
    /// Loaded once on first use of the class; Load never throws and always returns an object, so
    /// Current is never null after startup.
    /// </summary>
    public static Settings Current { get; private set; } = Load();

    public bool SoundOff { get; set; }

    public double Volume { get; set; } = 1.0;

    public string Language { get; set; } = "auto";

    public string ThemeMode { get; set; } = "system";

    public string ScreenMode { get; set; } = "pointer";

    /// <summary>True once the welcome was read</summary>
    public bool Welcomed { get; set; }

    /// <summary>True once the wider tour has been read</summary>
    public bool TourSeen { get; set; }

    public bool InboxEnabled { get; set; }

    /// <summary>True when saving screenshots and recordings is switched off</summary>
    public bool RecordingsOff { get; set; }

    /// <summary>True once the inbox question was asked</summary>
    public bool InboxOffered { get; set; }

    public string InboxSavedFolder { get; set; }

    /// <summary>Raw Screenshots key value to restore</summary>
    public string InboxSavedRaw { get; set; }

    /// <summary>True when the raw value was captured</summary>
    public bool InboxSavedRawKnown { get; set; }

    /// <summary>Kind of the raw Screenshots value</summary>
    public RegistryValueKind InboxSavedRawKind { get; set; } = RegistryValueKind.ExpandString;

    public bool FlyInOff { get; set; }

    public bool PeekOff { get; set; }

    public double PeekSeconds { get; set; } = 2.5;

    public List<string> Pegged { get; set; } = new List<string>();

    public List<string> DisabledSources { get; set; } = new List<string>();

    public List<string> CustomFolders { get; set; } = new List<string>();

    public bool HotKeyOff { get; set; }

    /// <summary>
    /// Modifier and key codes are stored as raw numbers; each of the four shortcuts defaults to
    /// modifiers 3 with its own key code.
    /// </summary>
    public uint HotKeyModifiers { get; set; } = 3u;

    public uint HotKeyKey { get; set; } = 84u;

    public bool ShotHotKeyOff { get; set; }

    public uint ShotHotKeyModifiers { get; set; } = 3u;

    public uint ShotHotKeyKey { get; set; } = 83u;

    public bool RecordHotKeyOff { get; set; }

    public uint RecordHotKeyModifiers { get; set; } = 3u;

    public uint RecordHotKeyKey { get; set; } = 82u;

    /// <summary>Full-screen screenshot shortcut is switched off</summary>
    public bool FullShotHotKeyOff { get; set; }

    /// <summary>Full-screen screenshot modifiers</summary>
    public uint FullShotHotKeyModifiers { get; set; } = 3u;

    /// <summary>Full-screen screenshot key</summary>
    public uint FullShotHotKeyKey { get; set; } = 70u;

    /// <summary>Which kind the Print Screen key drives</summary>
    public string PrintScreenAction { get; set; } = "area";

    public bool PrintScreenOffered { get; set; }

    /// <summary>True when the Windows Print Screen key was taken over</summary>
    public bool UsePrintScreen { get; set; }

    /// <summary>The hot edge at the top of the screen is switched off</summary>
    public bool HotEdgeOff { get; set; }

    /// <summary>Seconds the pointer lingers at the edge before the line comes down</summary>
    public double RevealDelay { get; set; } = 0.25;

    /// <summary>Seconds the pointer must stay away before the line tucks away again</summary>
    public double RetractDelay { get; set; } = 0.5;

    /// <summary>Card size scale</summary>
    public double CardScale { get; set; } = 1.0;

    /// <summary>Most cards the line hangs; 0 hangs as many as fit</summary>
    public int MaxItems { get; set; }

    public bool BreezeOff { get; set; }

    /// <summary>Fires after settings are applied</summary>
    public static event Action<Area> Changed;

    /// <summary>Use these settings from now on without ever saving them</summary>
    public static void UseTemporary(Settings settings)
    {
        // Current is replaced before the flag is set, and nothing clears the flag, so every later
        // Save for the rest of the run writes nothing.
        Current = settings;
        temporary = true;
    }

    /// <summary>Put the preferences back to their defaults</summary>
    public void ResetPreferences()
    {
        // A new instance supplies the defaults, so a changed property initializer is picked up
        // here without editing this method.
        Settings fresh = new Settings();
        SoundOff = fresh.SoundOff;
        Volume = fresh.Volume;
        Language = fresh.Language;
        ThemeMode = fresh.ThemeMode;
        RecordingsOff = fresh.RecordingsOff;
        FlyInOff = fresh.FlyInOff;
        PeekOff = fresh.PeekOff;
        PeekSeconds = fresh.PeekSeconds;
        // New lists rather than the fresh instance's, so this object never shares a list with the
        // throwaway one.
        DisabledSources = new List<string>();
        CustomFolders = new List<string>();
        HotKeyOff = fresh.HotKeyOff;
        HotKeyModifiers = fresh.HotKeyModifiers;
        HotKeyKey = fresh.HotKeyKey;
        ShotHotKeyOff = fresh.ShotHotKeyOff;
        ShotHotKeyModifiers = fresh.ShotHotKeyModifiers;
        ShotHotKeyKey = fresh.ShotHotKeyKey;
        RecordHotKeyOff = fresh.RecordHotKeyOff;
        RecordHotKeyModifiers = fresh.RecordHotKeyModifiers;
        RecordHotKeyKey = fresh.RecordHotKeyKey;
        UsePrintScreen = fresh.UsePrintScreen;
        PrintScreenAction = fresh.PrintScreenAction;
        FullShotHotKeyOff = fresh.FullShotHotKeyOff;
        FullShotHotKeyModifiers = fresh.FullShotHotKeyModifiers;
        FullShotHotKeyKey = fresh.FullShotHotKeyKey;
        HotEdgeOff = fresh.HotEdgeOff;
        RevealDelay = fresh.RevealDelay;
        RetractDelay = fresh.RetractDelay;
        CardScale = fresh.CardScale;
        // The welcome, tour, inbox, offered flags and Pegged are left alone, so a reset does not
        // ask those questions again or lose saved-folder details.
        MaxItems = fresh.MaxItems;
        ScreenMode = fresh.ScreenMode;
        BreezeOff = fresh.BreezeOff;
        ShowOverFullScreen = fresh.ShowOverFullScreen;
    }

    /// <summary>Show over apps that fill the screen</summary>
    public bool ShowOverFullScreen { get; set; }

    /// <summary>One of the hotkeys; off or key zero mean unset</summary>
    public enum ShortcutKind { Line, Screenshot, FullScreenshot, Record }

    /// <summary>
    /// Line and any unmatched value fall through to the plain HotKey trio; SetShortcut routes the
    /// same way, so the two stay paired.
    /// </summary>
    public (bool off, uint modifiers, uint key) GetShortcut(ShortcutKind kind) => kind switch
    {
        ShortcutKind.Screenshot => (ShotHotKeyOff, ShotHotKeyModifiers, ShotHotKeyKey),
        ShortcutKind.Record => (RecordHotKeyOff, RecordHotKeyModifiers, RecordHotKeyKey),
        ShortcutKind.FullScreenshot => (FullShotHotKeyOff, FullShotHotKeyModifiers, FullShotHotKeyKey),
        _ => (HotKeyOff, HotKeyModifiers, HotKeyKey),
    };

    public void SetShortcut(ShortcutKind kind, bool off, uint modifiers, uint key)
    {
        switch (kind)
        {
            case ShortcutKind.Screenshot:
                ShotHotKeyOff = off;
                ShotHotKeyModifiers = modifiers;
                ShotHotKeyKey = key;
                break;
            case ShortcutKind.Record:
                RecordHotKeyOff = off;
                RecordHotKeyModifiers = modifiers;
                RecordHotKeyKey = key;
                break;
            case ShortcutKind.FullScreenshot:
                FullShotHotKeyOff = off;
                FullShotHotKeyModifiers = modifiers;
                FullShotHotKeyKey = key;
                break;
            default:
                HotKeyOff = off;
                HotKeyModifiers = modifiers;
                HotKeyKey = key;
                break;
        }
    }

    public string ShortcutText(ShortcutKind kind)
    {
        (bool off, uint modifiers, uint key) = GetShortcut(kind);
        // Returns null rather than text when the shortcut is off or has key zero, so callers show
        // no shortcut.
        return !off && key != 0 ? HotKeyText.Describe(modifiers, key) : null;
    }

    private static Settings Load()
    {
        try
        {
            // A missing file is not an error and gives defaults without writing to the log.
            if (File.Exists(FilePath))
            {
                // A file holding the JSON literal null deserializes to null, so that case also
                // falls back to defaults.
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
            }
        }
        catch (Exception exception)
        {
            // A corrupt or unreadable file is logged and replaced by defaults rather than stopping
            // startup; the bad file stays until the next save.
            Log.Write("Could not read settings: " + exception.Message);
        }
        return new Settings();
    }

    public void Save()
    {
        if (temporary)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Folder);
            // Writing to a side file and then moving it over the real one means a failed write
            // leaves the previous settings whole.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception exception)
        {
            // Save failures are only logged; the in-memory settings stay as they are and callers
            // are not told.
            Log.Write("Could not save settings: " + exception.Message);
        }
    }

    public void Apply(Area area)
    {
        // Saving happens before listeners run, so a handler that reads the file sees the new
        // values; in temporary mode only the event fires.
        Save();
        Changed?.Invoke(area);
    }
}
