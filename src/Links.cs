// Links to the product's website, donation and legal pages.

namespace Hangshot;

internal static class Links
{
    public const string Website = "https://product.example";
    public const string Donate = "https://product.example/donate";
    public const string Terms = "https://product.example/terms";
    public const string Privacy = "https://product.example/privacy";

    /// <summary>
    /// The URL is passed with empty arguments.
    /// </summary>
    public static void Open(string url) => Shell.Start(url, "");
}
