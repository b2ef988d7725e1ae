/*
 * Runs the given action on every system foreground-window change, ignoring all event details; the
 * delegate field keeps the callback reachable by native code.
 */
using System;

namespace Hangshot;

internal sealed class ForegroundMonitor
{
    private readonly Native.WinEventProc proc;
    private readonly IntPtr hook;

    public ForegroundMonitor(Action changed)
    {
        proc = (_, _, _, _, _, _, _) => changed();
        hook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, proc, 0, 0, 0);
    }
}
