using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace Hangshot;

internal static class Shell
{
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);

    // Open a file how Windows would open it: try its own app first,
    // then for an image Paint next, and finally the Open with... dialog that lets you choose.
    public static void Open(string path)
    {
        if (Start(path))
            return;

        // Paint is tried only for existing non-video files; the quotes keep a path with spaces as
        // one argument.
        if (File.Exists(path) && !Images.IsVideo(path) && Start("mspaint.exe", "\"" + path + "\""))
            return;

        Start("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path);
    }

    // Used both to open a folder in Explorer and to open a file in its own app.
    public static bool Start(string file, string arguments="")
    {
        try
        {
            // -1 lets any process take the foreground, including the one started next.
            AllowSetForegroundWindow(-1);
            // Needed so documents and folders open in their associated app.
            Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true });
            return true;
        }
        catch (Exception error)
        {
            Log.Write($"Could not start {file} {arguments}: {error.Message}");
            return false;
        }
    }
}
