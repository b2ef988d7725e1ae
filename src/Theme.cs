using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace Hangshot;

/// <summary>
/// The look, light or dark: the font, the text brushes, the glass the cards and pills are made
/// of, and the shadows under them.
/// </summary>
/// <remarks>
/// Every brush is frozen, so it can be shared between windows and read from any thread. The
/// theme is read afresh on each call rather than cached, so a window built after a change always
/// gets the new colours; windows built before it listen to Changed and rebuild.
/// </remarks>
internal static class Theme
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public static readonly FontFamily Font = new("Segoe UI Variable Text, Segoe UI");

    private static readonly Brush LightPrimary = Frozen(0xFF1B1B1B), DarkPrimary = Frozen(0xFFFFFFFF);
    private static readonly Brush LightSecondary = Frozen(0xFF5F5F5F), DarkSecondary = Frozen(0xFFC5C5C5);
    // The same hairlines the tray menu draws around its card, so glass and menus share one edge.
    private static readonly Brush LightEdge = Frozen(0x1F000000), DarkEdge = Frozen(0x40FFFFFF);

    public static Brush Primary => IsDark ? DarkPrimary : LightPrimary;
    public static Brush Secondary => IsDark ? DarkSecondary : LightSecondary;
    public static Brush GlassEdge => IsDark ? DarkEdge : LightEdge;

    /// <summary>
    /// Raised when the theme or language setting changes, or when Windows switches between light
    /// and dark. The Windows notice can come on another thread, so listeners post to their own
    /// dispatcher.
    /// </summary>
    public static event Action? Changed;

    // Windows sends the General preference notice for many things besides the theme (wallpaper,
    // accent, fonts), so it is passed on only when the app's own light or dark actually flips;
    // otherwise the line would rebuild every card for a wallpaper change.
    private static bool lastDark = IsDark;

    static Theme()
    {
        Settings.Changed += area =>
        {
            if (!area.HasFlag(Settings.Area.Look)) return;
            lastDark = IsDark;
            Changed?.Invoke();
        };
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category != UserPreferenceCategory.General) return;
            var dark = IsDark;
            if (dark == lastDark) return;
            lastDark = dark;
            Changed?.Invoke();
        };
    }

    /// <summary>The app's own theme: the setting, or Windows' app theme when it says "system".</summary>
    public static bool IsDark => Settings.Current.ThemeMode switch
    {
        "dark" => true,
        "light" => false,
        // A missing value means a Windows without the switch, which draws apps light.
        _ => ReadPersonalize("AppsUseLightTheme") is 0,
    };

    /// <summary>
    /// Windows' system theme, which colours the taskbar the tray glyph sits on. A missing value
    /// means a Windows 10 from before 1903, whose taskbar was always dark.
    /// </summary>
    public static bool TaskbarIsDark => ReadPersonalize("SystemUsesLightTheme") is not int light || light == 0;

    private static int? ReadPersonalize(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue(name) as int?;
        }
        catch (Exception e)
        {
            Log.Write($"Theme: could not read {name}: {e.Message}");
            return null;
        }
    }

    /// <summary>The body of a glass surface for the current theme, at its usual strength.</summary>
    public static Brush GlassFill() => Fill(1);

    /// <summary>
    /// A piece of glass: the fill, a soft highlight across its top half and a hairline edge,
    /// stacked as Rectangles so a caller can reshape every layer at once.
    /// </summary>
    /// <remarks>
    /// <paramref name="radius"/> rounds the corners; <paramref name="round"/> ignores it and keeps
    /// the corners at half the shorter side, so a square becomes a circle and a wide box a pill
    /// (the play badge passes 0 and is a 28 x 28 circle). <paramref name="strength"/> scales the
    /// fill's opacity, so glass that sits on a busy photo or desktop can be made denser.
    /// </remarks>
    public static Grid Glass(double radius, bool round, double strength)
    {
        // The sheen fades out by the middle, the way light catches only the top of a pane.
        var highlight = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb((byte)(IsDark ? 0x1C : 0x73), 255, 255, 255), 0),
            new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.55),
        }, 90);
        highlight.Freeze();
        var grid = new Grid();
        grid.Children.Add(new Rectangle { Fill = Fill(strength) });
        grid.Children.Add(new Rectangle { Fill = highlight });
        grid.Children.Add(new Rectangle { Stroke = GlassEdge, StrokeThickness = 1 });
        foreach (Rectangle r in grid.Children) r.RadiusX = r.RadiusY = radius;
        if (round)
            grid.SizeChanged += (_, e) =>
            {
                // Half the shorter side: 28 x 28 gives 14, a circle; 120 x 28 gives 14, a pill.
                var half = Math.Min(e.NewSize.Width, e.NewSize.Height) / 2;
                foreach (Rectangle r in grid.Children) r.RadiusX = r.RadiusY = half;
            };
        return grid;
    }

    /// <summary>
    /// The glass body, brighter at the top. WPF cannot blur what is behind a window, so the frost
    /// is a nearly opaque tint; strength multiplies its alpha, so at 1.2 the light top's 0xD0
    /// (208) becomes 249 and the desktop barely shows through.
    /// </summary>
    private static Brush Fill(double strength)
    {
        byte A(int alpha) => (byte)Math.Clamp(alpha * strength, 0, 255);
        var brush = IsDark
            ? new LinearGradientBrush(Color.FromArgb(A(0xD0), 0x3A, 0x3A, 0x3E), Color.FromArgb(A(0xD0), 0x2A, 0x2A, 0x2E), 90)
            : new LinearGradientBrush(Color.FromArgb(A(0xD0), 0xFF, 0xFF, 0xFF), Color.FromArgb(A(0xD0), 0xF1, 0xF2, 0xF5), 90);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A soft shadow of a rounded rectangle of the given size, in DIPs, for the caller to place
    /// under a card and fade with Opacity.
    /// </summary>
    /// <remarks>
    /// WPF applies an effect's radius in device pixels, not DIPs, so the blur is multiplied by the
    /// screen's scale to look the same on every monitor: a 20-DIP blur at 1.5x is a radius of 30.
    /// The drop is a render transform rather than a margin, so it never changes the layout slot.
    /// </remarks>
    public static FrameworkElement ShadowFor(double width, double height, double radius, double blur,
                                             double offsetY, double dpiScale) => new Border
    {
        Width = width,
        Height = height,
        CornerRadius = new CornerRadius(radius),
        Background = Brushes.Black,
        Effect = new BlurEffect { Radius = blur * dpiScale, RenderingBias = RenderingBias.Performance },
        RenderTransform = new TranslateTransform(0, offsetY),
        IsHitTestVisible = false,
    };

    /// <summary>
    /// Wraps an element in a drop shadow cast straight down. The shadow is drawn from the
    /// element's own shape, so rounded corners and translucent edges shade correctly.
    /// </summary>
    /// <remarks>
    /// The wrapper adds no room of its own: callers give the element a margin wide enough for the
    /// blur (the tray menu's card has 18), so the wrapper lines up exactly where the element
    /// would have been.
    /// </remarks>
    public static FrameworkElement WithShadow(FrameworkElement element, double blur, double offsetY, double alpha) => new Border
    {
        Child = element,
        Effect = new DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = blur,
            ShadowDepth = offsetY,
            // 270 degrees points straight down.
            Direction = 270,
            Opacity = alpha,
        },
    };

    private static Brush Frozen(uint argb)
    {
        var brush = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        return brush;
    }
}
