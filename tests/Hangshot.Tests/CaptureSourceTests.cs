using Hangshot;
using Xunit;

namespace Hangshot.Tests;

// The folder watchers follow CaptureSource.Enabled, which reads Settings.Current.
[Collection("Settings.Current")]
public class CaptureSourceTests
{
    /// <summary>
    /// Only the source built with the last flag true is treated as a recording source, and
    /// RecordingsOff switches off only that kind.
    /// </summary>
    static readonly CaptureSource Recordings = new("gamebar", "Xbox Game Bar", "/nowhere/Captures", false, true);
    static readonly CaptureSource Screenshots = new("sharex", "ShareX", "/nowhere/ShareX", true, false);

    [Fact]
    public void SourcesAreWatchedUntilSwitchedOff()
    {
        Settings.UseTemporary(new Settings());
        Assert.True(Recordings.Enabled && Screenshots.Enabled);

        // The source is disabled by its id, "gamebar", not by its display name.
        Settings.UseTemporary(new Settings { DisabledSources = ["gamebar"] });
        Assert.False(Recordings.Enabled);
        Assert.True(Screenshots.Enabled);
    }

    [Fact]
    public void TurningRecordingsOffStopsOnlyRecordingSources()
    {
        Settings.UseTemporary(new Settings { RecordingsOff = true });
        Assert.False(Recordings.Enabled);
        Assert.True(Screenshots.Enabled);
    }
}
