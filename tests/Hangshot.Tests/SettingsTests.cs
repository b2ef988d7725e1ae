using Hangshot;
using Xunit;

namespace Hangshot.Tests;

public class SettingsTests
{
    // The kinds go in as numbers, because the enum is internal and a test method is public.
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void SetShortcutChangesOnlyItsOwnKind(int number)
    {
        var kind = (Settings.ShortcutKind)number;
        var settings = new Settings();
        // Each kind's value is read before the change, so the loop can check that the others are
        // untouched.
        var defaults = Enum.GetValues<Settings.ShortcutKind>().ToDictionary(k => k, settings.GetShortcut);

        settings.SetShortcut(kind, true, 12u, 99u);

        foreach (var other in Enum.GetValues<Settings.ShortcutKind>())
            Assert.Equal(other == kind ? (true, 12u, 99u) : defaults[other], settings.GetShortcut(other));
    }

    [Fact]
    public void ShortcutTextIsNullWhenOffOrWithoutAKey()
    {
        var settings = new Settings();
        settings.SetShortcut(Settings.ShortcutKind.Record, true, 3u, 82u);
        // This one is off and has key 0.
        settings.SetShortcut(Settings.ShortcutKind.Screenshot, false, 3u, 0u);

        Assert.Null(settings.ShortcutText(Settings.ShortcutKind.Record));
        Assert.Null(settings.ShortcutText(Settings.ShortcutKind.Screenshot));
    }

    [Fact]
    public void ResetRestoresPreferencesButKeepsFirstRunAndInboxStateAndThePeggedPaths()
    {
        var settings = new Settings
        {
            SoundOff = true, Volume = 0.2, Language = "fr", ThemeMode = "dark", RecordingsOff = true,
            FlyInOff = true, PeekOff = true, PeekSeconds = 7, DisabledSources = ["gamebar"],
            CustomFolders = [@"C:\Shots"], UsePrintScreen = true, PrintScreenAction = "screen",
            HotEdgeOff = true, RevealDelay = 0.9, RetractDelay = 2, CardScale = 1.4, MaxItems = 5,
            ScreenMode = "primary", BreezeOff = true, ShowOverFullScreen = true,
            Welcomed = true, TourSeen = true, InboxEnabled = true, InboxOffered = true,
            PrintScreenOffered = true, InboxSavedFolder = @"D:\Pictures\Screenshots",
            InboxSavedRaw = @"%USERPROFILE%\Pictures\Screenshots", InboxSavedRawKnown = true,
            Pegged = [@"C:\a.png"],
        };
        // Every shortcut is moved off its default, so the reset has something to undo.
        settings.SetShortcut(Settings.ShortcutKind.Line, true, 1u, 65u);
        settings.SetShortcut(Settings.ShortcutKind.Screenshot, true, 1u, 66u);
        settings.SetShortcut(Settings.ShortcutKind.FullScreenshot, true, 1u, 67u);
        settings.SetShortcut(Settings.ShortcutKind.Record, true, 1u, 68u);

        settings.ResetPreferences();

        var fresh = new Settings();
        // Reflection covers every writable instance property, so a newly added setting is checked
        // without editing this test. Any setting that should survive a reset has to join the kept
        // list.
        foreach (var property in typeof(Settings).GetProperties().Where(p => p.CanWrite && p.GetMethod!.IsStatic == false))
        {
            // First-run flags, inbox state and pegged paths survive a reset.
            var kept = property.Name is nameof(Settings.Welcomed) or nameof(Settings.TourSeen)
                or nameof(Settings.InboxEnabled) or nameof(Settings.InboxOffered) or nameof(Settings.PrintScreenOffered)
                or nameof(Settings.InboxSavedFolder) or nameof(Settings.InboxSavedRaw)
                or nameof(Settings.InboxSavedRawKnown) or nameof(Settings.InboxSavedRawKind) or nameof(Settings.Pegged);
            var value = property.GetValue(settings);
            if (kept) continue;
            // A fresh list is a different object and List's Equals compares references, so lists
            // are checked for emptiness instead.
            if (value is List<string> list) Assert.Empty(list);
            else Assert.True(Equals(property.GetValue(fresh), value), $"{property.Name} was not reset");
        }
        Assert.True(settings.Welcomed && settings.TourSeen && settings.InboxEnabled && settings.InboxOffered && settings.PrintScreenOffered);
        Assert.Equal(@"D:\Pictures\Screenshots", settings.InboxSavedFolder);
        Assert.Equal([@"C:\a.png"], settings.Pegged);
    }
}
