namespace Hangshot;

/// Model layer for the tray menu: an entry is one of a handful of row types.
internal abstract record MenuEntry;

internal sealed record MenuHeader(string Title, string Subtitle)      : MenuEntry;
/// <summary>
/// A single row holding several actions side by side.
/// </summary>
internal sealed record MenuTiles(params MenuAction[] Tiles)           : MenuEntry;

/// <summary>
/// Shortcut, Enabled and Tint are optional, and an action is enabled unless told otherwise.
/// </summary>
internal sealed record MenuAction(
    string Glyph, string Text, Action Run,
    string? Shortcut = null, bool Enabled = true, System.Windows.Media.Brush? Tint = null) : MenuEntry;

internal sealed record MenuToggle(
    string Glyph, string Text, bool On, Action<bool> Set)                 : MenuEntry;

internal sealed record MenuSeparator()                                : MenuEntry;
