/*
 * Installs a system-wide low-level mouse hook that reports each left, right or middle button press
 * and release as a screen point. Each report is queued onto the dispatcher of the thread running
 * the callback. Presses go to the constructor's handler and then the static AnyDown event, while
 * releases go only to AnyUp. Dispose removes the hook.
 */
using System;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace Hangshot;

internal sealed class ClickMonitor : IDisposable
{
    /// <summary>
    /// Held in a field so the delegate handed to native code stays reachable for as long as the
    /// hook is installed.
    /// </summary>
    private readonly Native.HookProc proc;
    private readonly IntPtr hook;
    private readonly Action<Native.POINT> onDown;

    public static event Action<Native.POINT>? AnyDown;
    public static event Action<Native.POINT>? AnyUp;

    public ClickMonitor(Action<Native.POINT> onDown)
    {
        // Combining the delegates runs the caller's handler first and then forwards the same point
        // to any AnyDown subscribers.
        this.onDown = onDown + (p => AnyDown?.Invoke(p));
        proc = Callback;
        hook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, proc, Native.GetModuleHandle(null), 0);
    }

    private IntPtr Callback(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            int msg = wParam.ToInt32();
            if (msg is Native.WM_LBUTTONDOWN or Native.WM_RBUTTONDOWN or Native.WM_MBUTTONDOWN)
            {
                // The point is read here, inside the callback, and only the copied value goes into
                // the queued lambda.
                var info = Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(lParam);
                Dispatcher.CurrentDispatcher.BeginInvoke(() => onDown(info.pt));
            }
            else if (msg is Native.WM_LBUTTONUP or Native.WM_RBUTTONUP or Native.WM_MBUTTONUP)
            {
                var info = Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(lParam);
                Dispatcher.CurrentDispatcher.BeginInvoke(() => AnyUp?.Invoke(info.pt));
            }
        }
        return Native.CallNextHookEx(hook, code, wParam, lParam);
    }

    public void Dispose() => Native.UnhookWindowsHookEx(hook);
}
