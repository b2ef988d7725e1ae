using System.Runtime.InteropServices;

namespace Hangshot;

/// <summary>How the app was installed: a Microsoft Store (MSIX) package, or a plain install.</summary>
internal static class Packaged
{
    /// <summary>
    /// Asked once: a package does not come or go while the process runs. Settings reads this
    /// before anything else, so a failed question counts as a plain install rather than throwing.
    /// </summary>
    public static bool IsStore { get; } = Check();

    private static bool Check()
    {
        try
        {
            // With no buffer, a packaged process hears that the buffer is too small (122) and a
            // plain one that it has no package (15700).
            uint length = 0;
            return GetCurrentPackageFullName(ref length, IntPtr.Zero) is 0 or ERROR_INSUFFICIENT_BUFFER;
        }
        // Not logged: the log's folder is itself chosen by this answer.
        catch (Exception)
        {
            return false;
        }
    }

    private const int ERROR_INSUFFICIENT_BUFFER = 122;

    [DllImport("kernel32.dll")] static extern int GetCurrentPackageFullName(ref uint length, IntPtr name);
}
