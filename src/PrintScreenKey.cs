/*
 * Takes over the Print Screen key with a low-level keyboard hook. An unmodified press is swallowed
 * and the action is queued on the dispatcher of the thread that built the object. If Shift, Ctrl,
 * Alt or a Windows key is held, the key passes on to the next hook. Active reports whether the
 * hook was installed.
 */
using System;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace Hangshot;

internal sealed class PrintScreenKey : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x100;
    private const int WM_SYSKEYDOWN = 0x104;
    private const uint VK_SNAPSHOT = 0x2C;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    /// <summary>
    /// Captured at construction so that presses are posted to the creating thread and not to
    /// whichever thread runs the callback.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly Native.HookProc proc;
    private readonly IntPtr hook;
    private readonly Action pressed;

    public PrintScreenKey(Action pressed)
    {
        this.pressed = pressed;
        proc = Callback;
        hook = Native.SetWindowsHookEx(WH_KEYBOARD_LL, proc, Native.GetModuleHandle(null), 0);
        if (hook == IntPtr.Zero) Log.Write("Could not take the Print Screen key");
    }

    public bool Active => hook != IntPtr.Zero;

    private IntPtr Callback(int code, IntPtr wParam, IntPtr lParam)
    {
        // The first field of the low-level keyboard structure is the virtual-key code.
        if (code >= 0 && Marshal.ReadInt32(lParam) == VK_SNAPSHOT && !ModifierHeld())
        {
            int msg = wParam.ToInt32();
            if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN) dispatcher.BeginInvoke(pressed);
            // Returning nonzero blocks both key-down and key-up, so the release is swallowed too,
            // although only presses trigger the action.
            return new IntPtr(1);
        }
        return Native.CallNextHookEx(hook, code, wParam, lParam);
    }

    private static bool ModifierHeld()
    {
        foreach (int vk in new[] { 0x10, 0x11, 0x12, 0x5B, 0x5C }) // shift ctrl alt both win keys
        {
            // The high bit being set means the key is down at this moment.
            if ((GetAsyncKeyState(vk) & 0x8000) != 0) return true;
        }
        return false;
    }

    public void Dispose()
    {
        // Skipped when the hook was never installed, since there is no handle to remove.
        if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
    }
}
