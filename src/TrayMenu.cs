using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using MediaBrush = System.Windows.Media.Brush;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using WpfButton = System.Windows.Controls.Button;
using static Hangshot.Native;

namespace Hangshot;

// ===========================================================================
//  TrayMenu - the menu that appears where the mouse is when you right-click
//  the tray icon. A borderless, topmost window styled like the Windows 11
//  start menu / context menu: solid card, one-pixel border, soft shadow,
//  eased open/close, colored icons. Rebuilt on every open.
// ===========================================================================

internal sealed class TrayMenu : Window
{
    static readonly System.Windows.Media.SolidColorBrush Accent = new(System.Windows.Media.Color.FromRgb(91, 108, 245));
    public static void Show(IEnumerable<MenuEntry> entries, POINT at)
    {
        // Only one menu exists at a time: the old one is closed before the new one is assigned,
        // and its Closed handler clears the field.
        open?.Close();                        // right-click elsewhere = new menu
        open = new TrayMenu(entries);
        GrabState.MenuOpen = true;
        // Closed runs after the Close above has finished, so it never clears a newer menu that has
        // not yet been assigned.
        open.Closed += (_, _) => { open = null; GrabState.MenuOpen = false; };
        open.ShowAt(at);
    }

    /// <summary>Builds the menu fully visible but far off screen, without
    /// activating it, so it can be captured as an image.</summary>
    internal static TrayMenu ForSnapshot(IEnumerable<MenuEntry> entries)
    {
        // Left = -20000 keeps the window off every monitor, and Opacity = 1 overrides the 0 set in
        // the constructor so the image is not blank. ShowActivated = false keeps the Deactivated
        // handler from closing it.
        var menu = new TrayMenu(entries) { Opacity = 1, Left = -20000, Top = 0, ShowActivated = false };
        menu.Show();
        return menu;
    }

    // ---- glyphs: Segoe Fluent Icons on Win 11, Segoe MDL2 everywhere else --

    public const string Camera = "\uE722", Video = "\uE714", Eye = "\uE890",
        EyeOff = "\uED1A", Clear = "\uE74D", Folder = "\uE838", Picture = "\uE8B9",
        Volume = "\uE767", SignIn = "\uE823", Gear = "\uE713", Heart = "\uEB52",
        Power = "\uE7E8", Globe = "\uE774", Stop = "\uE71A", WholeScreen = "\uE7F4";

    static readonly System.Windows.Media.FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);

    static TrayMenu? open;

    readonly Border card;
    bool closing;
    readonly bool dark = Theme.IsDark;
    readonly TranslateTransform slide = new();

    TrayMenu(IEnumerable<MenuEntry> entries)
    {
        // ---- window ---------------------------------------------------------
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        // The window starts invisible. ShowAt shows it, measures it and moves it while it is still
        // transparent, then fades it in.
        Opacity = 0;
        UseLayoutRounding = true;

        var panel = new StackPanel { Width = 300 };
        foreach (var entry in entries) panel.Children.Add(Build(entry));

        card = new Border
        {
            Child = panel,                    // menu rows
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(5),       // breathing room between rows and card edge
            Background = new System.Windows.Media.SolidColorBrush(dark
                ? System.Windows.Media.Color.FromRgb(0x2C, 0x2C, 0x2C)
                : System.Windows.Media.Color.FromRgb(0xF9, 0xF9, 0xF9)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(dark
                ? System.Windows.Media.Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)
                : System.Windows.Media.Color.FromArgb(0x1F, 0x00, 0x00, 0x00)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(18),       // room for the shadow
        };

        // The transform is on the wrapper, so the card and its shadow slide together.
        var wrapper = Theme.WithShadow(card, blur: 28, offsetY: 8, alpha: dark ? 0.50 : 0.22);
        wrapper.RenderTransform = slide;
        Content = wrapper;
        UseLayoutRounding = true;

        // Losing focus, Escape and an outside click all go through Dismiss, which ignores repeat
        // calls once a close has started.
        Deactivated += (_, _) => Dismiss();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Dismiss(); };

        // Any mouse-down outside the menu closes it.
        Action<POINT>? outside = (p) =>
        {
            // The window rectangle includes the transparent shadow margin, so a click within 18
            // units of the card still counts as inside.
            Native.GetWindowRect(new WindowInteropHelper(this).Handle, out var r);
            if (!r.Contains(p)) Dismiss();
        };
        ClickMonitor.AnyDown += outside;
        // The handler is removed on close, or the static event would keep every closed menu alive
        // and keep calling Dismiss on it.
        Closed += (_, _) => { ClickMonitor.AnyDown -= outside; };
    }

    void ShowAt(POINT at)
    {
        // Show first, then measure - ActualWidth is useless before the window
        // has laid itself out. The window is still fully transparent here, so
        // there is no flash at the wrong spot.
        Show();
        UpdateLayout();

        var hwnd = new WindowInteropHelper(this).Handle;
        var screen = Screen.FromPoint(at);

        // Measured in device pixels: the DPI is per-monitor here.
        var w = (int)Math.Ceiling(ActualWidth * screen.Scale);
        var h = (int)Math.Ceiling(ActualHeight * screen.Scale);

        // The card sits inside a margin left for its shadow, so the real card
        // is a little in from the window edge. Clamp the *visible* card to the
        // work area, not the window rectangle.
        var pad = (int)(18 * screen.Scale);
        var work = screen.Work;

        // x puts the cursor at the card's bottom-right corner: the window's right edge is pad past
        // the card, so at.X - w + pad lines the card's right edge up with the cursor. The clamp
        // bounds let the shadow margin hang past the work area while the card itself stays inside.
        var x = Math.Clamp(at.X - w + pad, work.Left - pad, work.Right - w + pad);
        var y = at.Y - h + pad;                                 // grows up from the tray
        var up = true;
        // When the menu does not fit above the cursor it opens downward instead, and the slide
        // animation then comes from above, so the flag must be set with the position.
        if (y < work.Top - pad) { y = at.Y - pad; up = false; } // no room above: below
        // Clamped again after the flip, since a tall menu opened below can run past the bottom of
        // the work area.
        y = Math.Clamp(y, work.Top - pad, work.Bottom - h + pad);

        // HWND_TOPMOST, so the menu sits above the taskbar the tray icon is
        // part of. Placed twice, without activating.
        for (var i = 0; i < 2; i++)
            SetWindowPos(hwnd, HWND_TOPMOST, x, y, w, h, SWP_NOACTIVATE);

        Activate();
        SetForegroundWindow(hwnd);              // ...and bring it forward so keys land here

        slide.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(up ? 10 : -10, 0, TimeSpan.FromSeconds(0.20))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.14)));
    }

    void Dismiss()
    {
        // Several triggers can fire together, such as a click outside that also takes away focus.
        // The flag makes sure only one fade starts and Close runs once.
        if (closing) return;
        closing = true;
        var fade = new DoubleAnimation(0, TimeSpan.FromSeconds(0.10));
        // The window closes only after the fade ends, so the Closed cleanup runs after the
        // animation.
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }

    // ---- menu actions: close the menu, then let it animate away ------------

    void Run(Action action)
    {
        Dismiss();
        // The action is queued on the dispatcher rather than called directly, so it runs after the
        // current mouse event has finished while the menu fades.
        Dispatcher.BeginInvoke(action);
    }

    // ---- one menu entry per line --------------------------------------------

    System.Windows.Media.Brush Text => Theme.Primary;
    System.Windows.Media.Brush Subtle => Theme.Secondary;
    /// <summary>
    /// A new brush is made each time the property is read, following the theme captured when the
    /// menu was built.
    /// </summary>
    System.Windows.Media.Brush Hover => new System.Windows.Media.SolidColorBrush(dark
        ? System.Windows.Media.Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)
        : System.Windows.Media.Color.FromArgb(0x0F, 0x00, 0x00, 0x00));

    /// <summary>
    /// Entry types not matched here give an empty Border, so they take up no space and do nothing.
    /// </summary>
    UIElement Build(MenuEntry entry) => entry switch
    {
        MenuHeader h   => Header(h),
        MenuTiles t    => Tiles(t),
        MenuAction a   => Row(a.Glyph, a.Text, a.Shortcut, a.Enabled, a.Tint, null, () => Run(a.Run)),
        MenuToggle t   => ToggleRow(t),
        MenuSeparator  => new Border { Height = 1, Margin = new Thickness(8, 4, 8, 4), Background = new System.Windows.Media.SolidColorBrush(dark
            ? System.Windows.Media.Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF)
            : System.Windows.Media.Color.FromArgb(0x14, 0x00, 0x00, 0x00)) },
        _              => new Border(),
    };

    UIElement Header(MenuHeader h)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(10, 8, 10, 10) };
        var icon = InboxDialog.AppIcon();
        if (icon != null)
            row.Children.Add(new System.Windows.Controls.Image
            {
                Source = icon, Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0),
            });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = h.Title, FontFamily = Theme.Font, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Text });
        text.Children.Add(new TextBlock { Text = h.Subtitle, FontFamily = Theme.Font, FontSize = 12, Foreground = Subtle });
        row.Children.Add(text);
        return row;
    }

    /// <summary>A row of big vertical buttons, one per action. The whole tile
    /// is one hit target, the icon is 20px in the accent (or the action's own
    /// tint), and the shortcut sits on its own line below the label.</summary>
    UIElement Tiles(MenuTiles tiles)
    {
        var grid = new Grid { Margin = new Thickness(4, 0, 4, 6) };
        // One equal star column per tile. With zero tiles the grid is empty and has no height.
        for (var i = 0; i < tiles.Tiles.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var t = tiles.Tiles[i];

            var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            var glyph = new TextBlock
            {
                Text = t.Glyph, FontFamily = Icons, FontSize = 20, Foreground = t.Tint ?? Accent,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6)
            };
            stack.Children.Add(glyph);
            stack.Children.Add(new TextBlock
            {
                Text = t.Text, FontFamily = Theme.Font, FontSize = 12.5, Foreground = Text,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap
            });
            if (t.Shortcut != null)
                stack.Children.Add(new TextBlock
                {
                    Text = t.Shortcut, FontFamily = Theme.Font, FontSize = 11, Foreground = Subtle,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0)
                });

            // Resting lift: the inside surface is a hair brighter than the card
            // so it reads as a button at REST, not only when the cursor crosses
            // it. Hover brightens.
            var normal = new System.Windows.Media.SolidColorBrush(dark
                ? System.Windows.Media.Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF)
                : System.Windows.Media.Color.FromArgb(0x08, 0x00, 0x00, 0x00));
            var tile = new Border
            {
                Child = stack, CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 12, 8, 10),
                Margin = new Thickness(i == 0 ? 0 : 4, 0, i == tiles.Tiles.Length - 1 ? 0 : 4, 0),
                Background = normal, Cursor = System.Windows.Input.Cursors.Hand,
                BorderBrush = new System.Windows.Media.SolidColorBrush(dark
                    ? System.Windows.Media.Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)
                    : System.Windows.Media.Color.FromArgb(0x10, 0x00, 0x00, 0x00)),
                BorderThickness = new Thickness(1),
            };
            var scale = new ScaleTransform(1, 1);
            glyph.RenderTransform = scale;
            // Scaling from the centre keeps the icon in place as it grows on hover.
            glyph.RenderTransformOrigin = new Point(0.5, 0.5);
            tile.MouseEnter += (_, _) =>
            {
                tile.Background = Hover;
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.12, TimeSpan.FromSeconds(0.15)));
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.12, TimeSpan.FromSeconds(0.15)));
            };
            tile.MouseLeave += (_, _) =>
            {
                tile.Background = normal;
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.0, TimeSpan.FromSeconds(0.15)));
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.0, TimeSpan.FromSeconds(0.15)));
            };
            // The click runs on button up, not down, which matches the rows.
            tile.MouseLeftButtonUp += (_, _) => Run(t.Run);
            Grid.SetColumn(tile, i);
            grid.Children.Add(tile);
        }
        return grid;
    }

    Border Row(string glyph, string text, string? shortcut, bool enabled, MediaBrush? tint, UIElement? trailing, Action click)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = Icons, FontSize = 15, Foreground = tint ?? Text,
            VerticalAlignment = VerticalAlignment.Center
        });

        var label = new TextBlock
        {
            Text = text, FontFamily = Theme.Font, FontSize = 13.5, Foreground = Text,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        // When a trailing element is given, such as a toggle track, it takes the right-hand column
        // and any shortcut text is not shown.
        UIElement? right = trailing ?? (shortcut == null ? null : new TextBlock
        {
            Text = shortcut, FontFamily = Theme.Font, FontSize = 12, Foreground = Subtle,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)
        });
        if (right != null) { Grid.SetColumn(right, 2); grid.Children.Add(right); }

        var row = new Border
        {
            Child = grid, CornerRadius = new CornerRadius(5), Padding = new Thickness(10, 7, 10, 8),
            Margin = new Thickness(0, 1, 0, 1), Background = Brushes.Transparent,
            Cursor = enabled ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
            Opacity = enabled ? 1 : 0.4,
        };
        // Disabled rows get no handlers at all, so they have no hover effect and do nothing when
        // clicked; only their opacity and cursor mark them.
        if (enabled)
        {
            row.MouseEnter += (_, _) => row.Background = Hover;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            row.MouseLeftButtonUp += (_, _) => click();
        }
        return row;
    }

    UIElement ToggleRow(MenuToggle t)
    {
        // A switch that STAYS open: flip, apply, keep the menu. The animation
        // is the feedback - the knob glides over through the accent colour,
        // which is how every Windows toggle has always answered a click.
        var on = t.On;
        // 16 is the distance the knob travels: a 34-unit track, minus the 1-unit borders, the
        // 3-unit left margin and the 10-unit knob, leaves 16 units to the far end.
        var knobShift = new TranslateTransform(on ? 16 : 0, 0);
        var knob = new System.Windows.Shapes.Ellipse
        {
            Width = 10, Height = 10, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(3, 0, 0, 0), RenderTransform = knobShift
        };
        var track = new Border
        {
            Width = 34, Height = 18, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1),
            Child = knob, VerticalAlignment = VerticalAlignment.Center,
        };
        void Paint()
        {
            track.Background = on ? Accent : Brushes.Transparent;
            track.BorderBrush = on ? Accent : Subtle;
            knob.Fill = on ? Brushes.White : Subtle;
        }
        Paint();

        // The click goes straight to the toggle and not through Run, so the menu stays open after
        // the toggle flips.
        return Row(t.Glyph, t.Text, null, true, null, track, () =>
        {
            // The on state lives in the closure from here on; t.On is read only once, when the row
            // is built.
            on = !on;
            Paint();
            knobShift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(on ? 16 : 0, TimeSpan.FromSeconds(0.15))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            // Set is called after the visuals change, so the switch moves at once even if applying
            // the setting takes time.
            t.Set(on);
        });
    }

}

static class GrabState
{
    public static bool IsDragging, MenuOpen;
}
