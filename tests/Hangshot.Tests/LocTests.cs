using Hangshot;
using Xunit;

namespace Hangshot.Tests;

// Settings.Current is shared by the whole run, so the tests that swap it run one at a time.
[Collection("Settings.Current")]
public class LocTests
{
    [Theory]
    [InlineData("en", "Stop")]
    [InlineData("es", "Detener")]
    [InlineData("fr", "Arrêter")]
    public void AChosenLanguageWins(string language, string expected)
    {
        Settings.UseTemporary(new Settings { Language = language });
        // Loc.L takes the English, Spanish and French text in that order and returns the one for
        // the current language.
        Assert.Equal(expected, Loc.L("Stop", "Detener", "Arrêter"));
    }

    [Fact]
    public void AnUnsupportedOrAutomaticChoiceFallsBackToWindowsOrEnglish()
    {
        // German is not offered, so it resolves like "auto": the Windows language when that is
        // Spanish or French, otherwise English.
        Settings.UseTemporary(new Settings { Language = "de" });
        var fallback = Loc.Language;
        Settings.UseTemporary(new Settings { Language = "auto" });

        Assert.Equal(fallback, Loc.Language);
        Assert.Contains(fallback, new[] { "en", "es", "fr" });
        var system = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        Assert.Equal(system is "es" or "fr" ? system : "en", fallback);
    }
}
