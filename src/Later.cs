using System;
using System.Windows.Threading;

namespace Hangshot;

/// <summary>A one-shot delay.</summary>
internal static class Later
{
    /// <summary>
    /// Run an action once after a delay, on the dispatcher thread.
    /// </summary>
    public static void After(double seconds, Action action)
    {
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(Math.Max(0, seconds))
        };
        // The tick stops the timer before the action runs, so the action fires only once even if
        // it throws or is slow. The closure keeps the timer referenced while it runs.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            action();
        };
        timer.Start();
    }
}
