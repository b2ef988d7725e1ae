using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Hangshot;

internal sealed class Pegged
{
    static readonly Random Rng = new();

    public string Path { get; }
    public Guid Id { get; } = Guid.NewGuid();

    // A small random roll, so each image hangs slightly crooked, the way a hurried hand pins it.
    public double Tilt { get; } = Rng.NextDouble() * 5 - 2.5;

    public BitmapSource Thumb { get; set; }

    // The image's last saved time, taken when it was added.
    public DateTime Stamp { get; set; }

    // True while the image is sliding down off the line on removal, then it is taken away.
    public bool Falling { get; set; }

    public bool Hidden { get; set; }
    public bool IsVideo => Images.IsVideo(Path);

    // True while it flies off the line, the short twirl away when a video starts playing.
    public bool Flying { get; set; }

    public Pegged(string path, BitmapSource thumb)
    {
        Path = path;
        Thumb = thumb;
        // Read once here, so later saves of the file do not change Stamp.
        Stamp = Stamped(path);
    }

    public static DateTime Stamped(string path)
    {
        // Failing to read the time, such as on a malformed path, gives MinValue instead of an
        // exception.
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }
}
