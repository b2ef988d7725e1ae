// The one translation table: everything user-facing goes through L, so a new
// language is a new branch here rather than a hunt through the UI. English,
// Spanish and French, following the language setting, or else the language
// Windows is set to, which is read once.
using System.Globalization;

namespace Hangshot;

internal static class Loc
{
    /// <summary>
    /// The system language is read once at startup; settings changes don't refresh it.
    /// </summary>
    private static readonly string SystemLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    public static string Language
    {
        get
        {
            string l = Settings.Current.Language;
            // An explicit setting wins only when it is one of the three supported languages;
            // anything else falls back.
            if (l == "en" || l == "es" || l == "fr") return l;
            string sys = SystemLanguage;
            return sys == "es" || sys == "fr" ? sys : "en";
        }
    }

    /// <summary>
    /// Any language other than es or fr gets the English text.
    /// </summary>
    public static string L(string english, string spanish, string french) =>
        Language switch { "es" => spanish, "fr" => french, _ => english };
}
