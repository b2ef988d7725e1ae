/*
 * Builds a readable shortcut label such as "Ctrl+Shift+PrtScn" from modifier flags and a
 * virtual-key code. Modifiers always come in the order Ctrl, Alt, Shift, Win, and the key name is
 * always last.
 */
using System.Collections.Generic;

namespace Hangshot;

internal static class HotKeyText
{
    public static string Describe(uint modifiers, uint key)
    {
        var parts = new List<string>();
        if ((modifiers & Native.MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((modifiers & Native.MOD_ALT) != 0) parts.Add("Alt");
        if ((modifiers & Native.MOD_SHIFT) != 0) parts.Add("Shift");
        if ((modifiers & Native.MOD_WIN) != 0) parts.Add("Win");
        parts.Add(KeyName(key));
        return string.Join("+", parts);
    }

    private static string KeyName(uint vk)
    {
        // The WPF Key name is the starting point, and digit keys come back as D0 to D9, so 0x35
        // gives "D5", which is cut to "5".
        var name = System.Windows.Input.KeyInterop.KeyFromVirtualKey((int)vk).ToString();
        if (name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1])) return name[1].ToString();
        // OEM and legacy key names are mapped to symbols or familiar labels, and any other name
        // such as "F5" or "A" passes through unchanged.
        return name switch
        {
            "Oem3" => "`",
            "Oem2" => "/",
            "Oem5" => "\\",
            "Oem1" => ";",
            "Oem7" => "'",
            "Oem4" => "[",
            "Oem6" => "]",
            "Next" => "PgDn",
            "Back" => "Backspace",
            "OemMinus" => "-",
            "OemComma" => ",",
            "Snapshot" => "PrtScn",
            "OemPlus" => "=",
            "OemPeriod" => ".",
            "Prior" => "PgUp",
            "Return" => "Enter",
            _ => name,
        };
    }
}
