// Opening a screenshot for marking up.

namespace Hangshot;

internal static class Markup
{
    // Paint first; if it can't be started, the file opens in its default app.
    public static void Edit(string path)
    {
        // The path is quoted so spaces in it still arrive as one argument.
        if (Shell.Start("mspaint.exe", "\"" + path + "\"")) return;
        Shell.Open(path);
    }
}
