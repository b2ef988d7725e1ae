/*
 * Appends timestamped lines to log.txt in the settings folder and ignores any failure; the first
 * write of each run deletes the file once it passes 256 KB.
 */
using System;
using System.IO;

namespace Hangshot;

/// <summary>One place that says what went wrong so a failure names itself</summary>
internal static class Log
{
    private static readonly string FilePath = Path.Combine(Settings.Folder, "log.txt");

    private static bool trimmed;

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(Settings.Folder);
            if (!trimmed)
            {
                // Set before checking, so the size check runs at most once per process even if the
                // delete throws.
                trimmed = true;
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 256 * 1024)
                {
                    File.Delete(FilePath);
                }
            }
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
