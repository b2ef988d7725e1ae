/*
 * Registers a global hot key against a hidden zero-size window and runs the action when WM_HOTKEY
 * arrives carrying this class's id. MOD_NOREPEAT is always added, so holding the keys fires only
 * once. Dispose unregisters the key before destroying the window.
 */
using System;
using System.Windows.Interop;

namespace Hangshot;

internal sealed class HotKey : IDisposable
{
    private const int Id = 0x7E7E;

    private readonly HwndSource source;
    private readonly Action action;

    public bool Registered { get; }

    public HotKey(uint modifiers, uint key, Action action)
    {
        this.action = action;
        source = new HwndSource(new HwndSourceParameters("HangshotHotKey")
        {
            WindowStyle = 0,
            Width = 0,
            Height = 0,
            ParentWindow = new IntPtr(-3),
        });
        source.AddHook(Hook);
        Registered = Native.RegisterHotKey(source.Handle, Id, modifiers | Native.MOD_NOREPEAT, key);
        // A failed registration leaves Registered false, but the window still exists and Dispose
        // still tears it down.
        if (!Registered) Log.Write("The shortcut is taken by another app");
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == Native.WM_HOTKEY && wParam.ToInt32() == Id)
        {
            handled = true;
            // The action runs synchronously on the window's thread while the message is being
            // handled.
            action();
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        Native.UnregisterHotKey(source.Handle, Id);
        source.Dispose();
    }
}
