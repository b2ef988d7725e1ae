using System;
using System.IO;

namespace Hangshot;

internal static class Legal
{
    public static string Text(string name)
    {
        using var stream = typeof(Legal).Assembly.GetManifestResourceStream(name);
        // A missing resource yields empty text instead of an error, so the licence file is still
        // written.
        return stream is null ? "" : new StreamReader(stream).ReadToEnd();
    }

    public static void Show()
    {
        try
        {
            var path = Path.Combine(Settings.Folder, "Licenses.txt");
            // The folder may not exist yet, and WriteAllText does not create it.
            Directory.CreateDirectory(Settings.Folder);
            File.WriteAllText(path, Text("LICENSE.txt") + Environment.NewLine + Environment.NewLine + Text("THIRD-PARTY-NOTICES.txt"));
            Shell.Open(path);
        }
        catch (Exception error)
        {
            Log.Write("Could not show the licenses: " + error.Message);
        }
    }
}
