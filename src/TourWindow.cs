/*
 * Builds a borderless, always-on-top tour window. It steps through a list of pages, and each page
 * has a localized title, a body text and an animated scene drawn in code on a small desktop. The
 * constructor builds the page list, notes which page indices are yes/no questions, and then shows
 * page 0. Go sets the texts, rebuilds the scene, redraws the progress dots and picks the footer
 * buttons. Every scene is made from shared builders such as Screen, Line, Card, Pointer and FlyIn,
 * and their keyframe animations loop on a period set per scene through Anim. Answers to the
 * question pages are kept in two nullable fields and passed to the Run callback when the window
 * closes.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MediaColor = System.Windows.Media.Color;
using MediaPath = System.Windows.Shapes.Path;
using MediaRectangle = System.Windows.Shapes.Rectangle;

namespace Hangshot;

// A short tour of the app. Each page pairs a title and a text with a small animated scene.
internal sealed partial class TourWindow : Window
{
    /// <summary>
    /// One static accent brush serves the current-page dot, primary buttons, ripples, edge glows
    /// and highlights in every scene.
    /// </summary>
    private static readonly SolidColorBrush Accent = new(MediaColor.FromRgb(0x5B, 0x6C, 0xF5));
    /// <summary>
    /// Slots sit at W/4, W/2 and 3W/4 (110, 220, 330) and RopeY divides by W, so changing W means
    /// moving those too.
    /// </summary>
    private const double W = 440, H = 180;           // the little screen each scene is drawn on
    private const double CardW = 88, CardH = 60;      // a screenshot card

    /// <summary>
    /// Anim gives Smooth to any keyframe that passes no easing. Out slows down into a value and In
    /// speeds up away from one.
    /// </summary>
    private static readonly IEasingFunction Smooth = new CubicEase { EasingMode = EasingMode.EaseInOut };
    private static readonly IEasingFunction Out = new CubicEase { EasingMode = EasingMode.EaseOut };
    private static readonly IEasingFunction In = new CubicEase { EasingMode = EasingMode.EaseIn };
    /// <summary>
    /// A power ease with power 1 is a straight line, so keyframes marked Linear move at constant
    /// speed. The pen stroke in MarkupScene relies on this to keep the pointer and the drawn line
    /// in step.
    /// </summary>
    private static readonly IEasingFunction Linear = new PowerEase { Power = 1, EasingMode = EasingMode.EaseIn };
    /// <summary>
    /// A back ease with a small amplitude goes slightly past its target before it settles. It is
    /// used for drops and small hops.
    /// </summary>
    private static readonly IEasingFunction Bounce = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 };

    // Where the scenes hang their photos: centres along the rope, and a small tilt for each.
    private static readonly double[] Slots = [110, 220, 330];
    /// <summary>
    /// Read together with Slots: Tilts[i] is the resting angle in degrees of the card hung at
    /// Slots[i].
    /// </summary>
    private static readonly double[] Tilts = [-3, 1, 4];

    private readonly bool askInbox;
    private readonly bool dark;
    /// <summary>
    /// Each scene is a factory, not an element. Go calls it on every visit, so the scene's
    /// animations start again from their first keyframe.
    /// </summary>
    private readonly List<(string Title, string Body, Func<FrameworkElement> Scene)> pages = [];
    /// <summary>
    /// Index of the page on show. Go sets it first, and the keyboard and button handlers step from
    /// it.
    /// </summary>
    private int page;
    /// <summary>
    /// Each answer stays null unless the user presses one of its two buttons. Closing early, or
    /// moving past the question with the keyboard, leaves it null for the Run callback.
    /// </summary>
    private bool? inboxAnswer;
    private bool? printScreenAnswer;
    private readonly bool askPrintScreen;
    /// <summary>
    /// Each key is written as pages.Count just before its page is added, so the key equals that
    /// page's index in pages.
    /// </summary>
    private readonly Dictionary<int, Action<bool>> questions = [];   // page index -> records its yes/no

    private readonly ContentControl sceneHost;
    private readonly TextBlock title;
    private readonly TextBlock body;
    private readonly StackPanel dots;
    private readonly StackPanel buttons;
    private readonly StackPanel content;

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(nint handle);

    /// <summary>
    /// Shows a live tour. The callback runs after the window closes, however it closes, and gets
    /// both answers; each is null if its question was never asked or never answered.
    /// </summary>
    public static void Run(bool askInbox, bool askPrintScreen, Action<bool?, bool?> done)
    {
        var tour = new TourWindow(askInbox, askPrintScreen);
        // The fields are read inside the Closed handler, not when it subscribes, so the callback
        // sees whatever the buttons recorded while the window was open.
        tour.Closed += (_, _) => done(tour.inboxAnswer, tour.printScreenAnswer);
        tour.Show();
        tour.Activate();
    }

    /// <summary>
    /// Builds a tour that asks both questions and shows it far off-screen without activating it.
    /// Its pages can then be walked through PageCount and ShowPage while it stays out of view.
    /// </summary>
    internal static TourWindow ForSnapshot()
    {
        // The object initializer runs after the constructor, which set CenterScreen. Switching to
        // Manual is what makes Left and Top take effect.
        var tour = new TourWindow(true, true)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000,
            Top = 0,
            ShowActivated = false,
        };
        tour.Show();
        return tour;
    }

    internal int PageCount => pages.Count;

    /// <summary>
    /// Goes through the same Go as the buttons, so index must be in 0..PageCount−1. Go indexes the
    /// list directly, and an out-of-range value throws.
    /// </summary>
    internal void ShowPage(int index) => Go(index);

    /// <summary>
    /// The theme brushes are fetched on each access, not cached, so each element built later takes
    /// whatever Theme.Primary and Theme.Secondary return at that moment.
    /// </summary>
    private Brush Text => Theme.Primary;

    private Brush Subtle => Theme.Secondary;

    private TourWindow(bool askInbox, bool askPrintScreen)
    {
        // Read once. Every colour choice below and in the scenes that depends on dark or light
        // uses this copy.
        dark = Theme.IsDark;
        this.askInbox = askInbox;
        this.askPrintScreen = askPrintScreen;

        Title = Loc.L("Welcome to Hangshot", "Bienvenido a Hangshot", "Bienvenue dans Hangshot");
        Width = 560;
        SizeToContent = SizeToContent.Height;
        // WPF only allows AllowsTransparency when WindowStyle is None. Together with the
        // transparent background, this leaves only the rounded panel and its shadow visible.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        ShowInTaskbar = true;

        // The app's own icon, when there is one.
        if (InboxDialog.AppIcon() is { } appIcon)
            Icon = appIcon;

        // Left null when the hotkey is switched off.
        var hotkey = Settings.Current.HotKeyOff
            ? null
            : HotKeyText.Describe(Settings.Current.HotKeyModifiers, Settings.Current.HotKeyKey);

        // Pages go in display order. The eight fixed pages take indices 0 to 7, so the Print
        // Screen page is index 8 and the optional inbox question is index 9, for nine or ten pages
        // in all.
        pages.Add((Loc.L("Welcome to Hangshot", "Bienvenido a Hangshot", "Bienvenue dans Hangshot"),
            Loc.L("Every screenshot you take hangs on a line at the top of your screen. Out of sight, always within reach.",
                  "Cada captura que hagas se cuelga en un tendedero arriba de tu pantalla. Fuera de la vista, siempre a mano.",
                  "Chaque capture que vous prenez s’accroche à une corde en haut de votre écran. Hors de vue, toujours à portée."),
            WelcomeScene));

        // The body names the hotkey only when one is set. The lambda passes the same described
        // hotkey to RevealScene, which draws it as keycaps.
        pages.Add((Loc.L("Bring it down", "Bájalo", "Faites-la descendre"),
            hotkey == null
                ? Loc.L("Rest the pointer against the top edge of the screen. Move away and it tucks itself back up.",
                        "Apoya el puntero en el borde superior de la pantalla. Aléjate y se recoge solo.",
                        "Posez le pointeur contre le bord supérieur de l’écran. Éloignez-vous et elle se range toute seule.")
                : Loc.L($"Rest the pointer against the top edge of the screen, or press {hotkey}. Move away and it tucks itself back up.",
                        $"Apoya el puntero en el borde superior de la pantalla, o pulsa {hotkey}. Aléjate y se recoge solo.",
                        $"Posez le pointeur contre le bord supérieur de l’écran, ou appuyez sur {hotkey}. Éloignez-vous et elle se range toute seule."),
            () => RevealScene(hotkey)));

        pages.Add((Loc.L("A gesture for everything", "Un gesto para cada cosa", "Un geste pour chaque chose"),
            Loc.L("No buttons to hunt for. Each photo answers to your mouse.",
                  "Sin botones que buscar. Cada foto responde a tu ratón.",
                  "Aucun bouton à chercher. Chaque photo répond à votre souris."),
            GesturesScene));

        pages.Add((Loc.L("Mark it up", "Anótala", "Annotez-la"),
            Loc.L("Press and hold a photo to open it in Paint. Draw, save, and the photo on the line updates.",
                  "Mantén pulsada una foto para abrirla en Paint. Dibuja, guarda y la foto del tendedero se actualiza.",
                  "Maintenez une photo enfoncée pour l’ouvrir dans Paint. Dessinez, enregistrez, et la photo sur la corde se met à jour."),
            MarkupScene));

        pages.Add((Loc.L("Put them in order", "Ordénalas", "Rangez-les"),
            Loc.L("Drag a photo along the line to move it. The others make room.",
                  "Arrastra una foto a lo largo del tendedero para moverla. Las demás le hacen sitio.",
                  "Glissez une photo le long de la corde pour la déplacer. Les autres lui font de la place."),
            ReorderScene));

        pages.Add((Loc.L("Folders, both ways", "Carpetas, en los dos sentidos", "Dossiers, dans les deux sens"),
            Loc.L("Drag a photo into a folder to keep it there. Drag pictures or videos from a folder up to the top of the screen to hang them.",
                  "Arrastra una foto a una carpeta para guardarla allí. Arrastra imágenes o vídeos desde una carpeta hasta arriba de la pantalla para colgarlos.",
                  "Glissez une photo dans un dossier pour l’y garder. Glissez des images ou des vidéos depuis un dossier vers le haut de l’écran pour les accrocher."),
            FolderScene));

        pages.Add((Loc.L("Side by side", "Lado a lado", "Côte à côte"),
            Loc.L("Drag a screenshot to the left or right edge of the screen to open it on that half. Drag another to the other side to compare them.",
                  "Arrastra una captura al borde izquierdo o derecho de la pantalla para abrirla en esa mitad. Arrastra otra al otro lado para compararlas.",
                  "Glissez une capture vers le bord gauche ou droit de l’écran pour l’ouvrir sur cette moitié. Glissez-en une autre de l’autre côté pour les comparer."),
            SideBySideScene));

        // Either shortcut text may be null. The extra sentence is added only when both exist;
        // otherwise recordHint is empty and the tray text is unchanged.
        var screenshotKey = Settings.Current.ShortcutText(Settings.ShortcutKind.Screenshot);
        var recordKey = Settings.Current.ShortcutText(Settings.ShortcutKind.Record);
        var recordHint = screenshotKey != null && recordKey != null
            ? Loc.L($" Or press {screenshotKey} for a screenshot and {recordKey} to record.",
                    $" O pulsa {screenshotKey} para una captura y {recordKey} para grabar.",
                    $" Ou appuyez sur {screenshotKey} pour une capture et {recordKey} pour enregistrer.")
            : "";
        pages.Add((Loc.L("Capture from the tray", "Captura desde la bandeja", "Capturez depuis la barre des tâches"),
            Loc.L("Right-click the Hangshot icon in the corner of the taskbar to take a screenshot or record your screen.",
                  "Haz clic derecho en el icono de Hangshot en la esquina de la barra de tareas para hacer una captura o grabar la pantalla.",
                  "Faites un clic droit sur l’icône de Hangshot dans le coin de la barre des tâches pour faire une capture ou enregistrer l’écran.")
                + recordHint,
            TrayScene));

        // When asked, the Print Screen page becomes a question with Not now and Turn on. Otherwise
        // the same scene shows as a plain page, and its text follows the current UsePrintScreen
        // setting.
        if (askPrintScreen)
        {
            // Registered before Add, so the key is the index the page is about to take, which is 8
            // here.
            questions[pages.Count] = yes => printScreenAnswer = yes;
            pages.Add((Loc.L("Use the Print Screen key?", "¿Usar la tecla Impr Pant?", "Utiliser la touche Impr. écran ?"),
                Loc.L("Press PrtScn to take a Hangshot screenshot instead of opening the Snipping Tool. Win+PrtScn and Alt+PrtScn keep working as before, and you can change this any time in Settings.",
                      "Pulsa Impr Pant para hacer una captura de Hangshot en lugar de abrir Recortes. Win+Impr Pant y Alt+Impr Pant siguen funcionando como siempre, y puedes cambiarlo cuando quieras en la configuración.",
                      "Appuyez sur Impr. écran pour faire une capture Hangshot au lieu d’ouvrir l’Outil Capture. Win+Impr. écran et Alt+Impr. écran fonctionnent comme avant, et vous pouvez changer cela à tout moment dans les paramètres."),
                PrintScreenScene));
        }
        else
        {
            // The sentence about the whole-screen shortcut is added only when that shortcut has a
            // text.
            var fullKey = Settings.Current.ShortcutText(Settings.ShortcutKind.FullScreenshot);
            var fullHint = fullKey == null ? "" : Loc.L($" {fullKey} captures the whole screen.", $" {fullKey} captura toda la pantalla.", $" {fullKey} capture tout l’écran.");
            pages.Add((Loc.L("The Print Screen key", "La tecla Impr Pant", "La touche Impr. écran"),
                (Settings.Current.UsePrintScreen
                    ? Loc.L("PrtScn takes a Hangshot screenshot. Win+PrtScn and Alt+PrtScn work as before.",
                            "Impr Pant hace una captura de Hangshot. Win+Impr Pant y Alt+Impr Pant funcionan como siempre.",
                            "Impr. écran fait une capture Hangshot. Win+Impr. écran et Alt+Impr. écran fonctionnent comme avant.")
                    : Loc.L("PrtScn still opens the Snipping Tool. To have it take Hangshot screenshots instead, turn it on in Settings.",
                            "Impr Pant sigue abriendo Recortes. Para que haga capturas de Hangshot, actívalo en la configuración.",
                            "Impr. écran ouvre toujours l’Outil Capture. Pour qu’il fasse des captures Hangshot, activez-le dans les paramètres.")) + fullHint,
                PrintScreenScene));
        }

        // Follows the same pattern: the key is 9 and the page is the last one, so Record in Go
        // closes the window instead of moving on.
        if (askInbox)
            questions[pages.Count] = yes => inboxAnswer = yes;

        if (askInbox)
            pages.Add((Loc.L("Let it handle your screenshots?", "¿Dejas que se encargue de tus capturas?", "Lui confier vos captures ?"),
                Loc.L("Screenshots will skip your Pictures folder. Drag one to a folder to keep it, or let it go with the cross. Your setting comes back when you quit, and you can change it any time in Settings.",
                      "Las capturas no pasarán por tu carpeta Imágenes. Arrastra una a una carpeta para guardarla, o suéltala con la cruz. Tu ajuste vuelve al salir, y puedes cambiarlo cuando quieras en la configuración.",
                      "Les captures éviteront votre dossier Images. Glissez-en une dans un dossier pour la garder, ou laissez-la partir avec la croix. Votre réglage revient quand vous quittez, et vous pouvez le changer à tout moment dans les paramètres."),
                InboxScene));

        title = new TextBlock
        {
            FontFamily = Theme.Font,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = Text,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };

        // MinHeight equal to a card's height sets a floor under short bodies. The window sizes its
        // height to its content, so this stops one-line texts from shrinking it.
        body = new TextBlock
        {
            FontFamily = Theme.Font,
            FontSize = 13.5,
            Foreground = Subtle,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            Margin = new Thickness(12, 8, 12, 24),
            MinHeight = CardH,
        };

        dots = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        content = new StackPanel();
        // The scene area has a fixed height of H + 10. Scenes of different sizes therefore never
        // move the title, body or footer; only the text can change the window height.
        content.Children.Add(sceneHost = new ContentControl { Height = H + 10, Margin = new Thickness(0, 0, 0, 18) });
        content.Children.Add(title);
        content.Children.Add(body);

        // Dots and buttons share one grid cell. The dots lay out from the left edge and the
        // buttons are right-aligned.
        var footer = new Grid();
        footer.Children.Add(dots);
        footer.Children.Add(buttons);
        content.Children.Add(footer);

        var panel = new Border
        {
            Background = new SolidColorBrush(dark ? MediaColor.FromRgb(0x2B, 0x2B, 0x2E) : MediaColor.FromRgb(0xF9, 0xF9, 0xFB)),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(28, 26, 28, 22),
            Margin = new Thickness(24),
            BorderBrush = new SolidColorBrush(dark ? MediaColor.FromArgb(0x33, 255, 255, 255) : MediaColor.FromArgb(0x1A, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            Child = content,
        };
        // Dragging anywhere on the panel moves the borderless window. DragMove throws unless the
        // left button is down, so the state is checked first.
        panel.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        Content = Theme.WithShadow(panel, 36, 10, 0.3);

        UseLayoutRounding = true;
        // Escape closes at once. Enter and Right move forward only while a later page exists, and
        // Left only after the first page. On a question page these keys move on without recording
        // an answer.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); return; }
            if (e.Key is Key.Enter or Key.Right && page < pages.Count - 1) { Go(page + 1); return; }
            if (e.Key == Key.Left && page > 0) Go(page - 1);
        };

        // Must run after title, body, dots, buttons and sceneHost are all assigned, since Go
        // writes to each of them.
        Go(0);
    }

    /// <summary>
    /// Shows one page. It sets both texts, mounts a freshly built scene that fades in over 0.25 s,
    /// redraws the dots and chooses the footer buttons.
    /// </summary>
    private void Go(int index)
    {
        page = index;
        var (pageTitle, pageBody, scene) = pages[index];
        title.Text = pageTitle;
        body.Text = pageBody;

        // Builds new elements with new animations each time, so returning to a page replays its
        // scene from the start instead of resuming it.
        var view = scene();
        view.HorizontalAlignment = HorizontalAlignment.Center;
        sceneHost.Content = view;
        // The animation has only a To value and starts from the current opacity, so it is set to 0
        // first.
        view.Opacity = 0;
        view.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(0.25)));

        dots.Children.Clear();
        // One dot per page. The current one is 18 wide against 7 and uses the accent.
        for (var i = 0; i < pages.Count; i++)
            dots.Children.Add(new Ellipse
            {
                Width = i == index ? 18 : 7,
                Height = 7,
                Fill = i == index ? Accent : new SolidColorBrush(MediaColor.FromArgb(0x50, 0x80, 0x80, 0x80)),
                Margin = new Thickness(0, 0, 6, 0),
            });
        // The current dot is always an Ellipse here, so it is always replaced. The new Border has
        // a corner radius of 3.5, half its 7-pixel height, which gives a capsule instead of a
        // stretched oval.
        if (dots.Children[index] is Ellipse)
        {
            dots.Children.RemoveAt(index);
            dots.Children.Insert(index, new Border
            {
                Width = 18,
                Height = 7,
                CornerRadius = new CornerRadius(3.5),
                Background = Accent,
                Margin = new Thickness(0, 0, 6, 0),
            });
        }

        buttons.Children.Clear();
        var last = index == pages.Count - 1;

        // Question pages get only the two answer buttons, with no Back. The early return skips the
        // usual navigation pair.
        if (questions.TryGetValue(index, out var answer))
        {
            // Stores the answer through the page's setter, then moves on. If the question is the
            // last page it closes the window instead, which ends the tour and hands the answer to
            // Run's callback.
            void Record(bool yes)
            {
                answer(yes);
                if (last) Close(); else Go(page + 1);
            }
            buttons.Children.Add(Button(Loc.L("Not now", "Ahora no", "Plus tard"), false, () => Record(false)));
            buttons.Children.Add(Button(Loc.L("Turn on", "Activar", "Activer"), true, () => Record(true)));
            return;
        }

        // The first page offers Skip, which closes the tour at once; later pages offer Back.
        if (index > 0)
            buttons.Children.Add(Button(Loc.L("Back", "Atrás", "Retour"), false, () => Go(page - 1)));
        else
            buttons.Children.Add(Button(Loc.L("Skip", "Omitir", "Passer"), false, Close));

        // On the last page the primary button closes the window; on the others it moves forward
        // one page.
        buttons.Children.Add(last
            ? Button(Loc.L("Get started", "Empezar", "C’est parti"), true, Close)
            : Button(Loc.L("Next", "Siguiente", "Suivant"), true, () => Go(page + 1)));
    }

    /// <summary>
    /// Builds a clickable pill from a Border rather than a WPF Button. Primary pills have the
    /// accent fill and white semibold text; hovering dims any pill to 0.88.
    /// </summary>
    private UIElement Button(string text, bool primary, Action click)
    {
        var border = new Border
        {
            Background = primary ? Accent : new SolidColorBrush(dark ? MediaColor.FromArgb(0x26, 255, 255, 255) : MediaColor.FromArgb(0x12, 0, 0, 0)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 7, 18, 8),
            Margin = new Thickness(8, 0, 0, 0),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = text,
                FontFamily = Theme.Font,
                FontSize = 13,
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = primary ? Brushes.White : Text,
            },
        };
        border.MouseEnter += (_, _) => border.Opacity = 0.88;
        border.MouseLeave += (_, _) => border.Opacity = 1;
        // Marking the press handled keeps it from bubbling up to the panel, whose handler would
        // otherwise start moving the window.
        border.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // The action fires when the left button is released over the border. Only the up event is
        // checked.
        border.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            click();
        };
        return border;
    }

    // ------------------------------------------------------------------
    // Small visual builders shared by the scenes.
    // ------------------------------------------------------------------

    // One keyframe: a time, a value and an optional easing.
    private readonly record struct Frame(double T, double V, IEasingFunction? E);

    /// <summary>
    /// Short constructor used by every scene. A null easing is replaced by Smooth when Anim builds
    /// the keyframe.
    /// </summary>
    private static Frame K(double t, double v, IEasingFunction? e = null) => new(t, v, e);

    // Every scene is a loop: each property is keyed explicitly and repeats forever with the scene's period.
    private static void Anim(IAnimatable target, DependencyProperty property,
                             double loop, params Frame[] keys)
    {
        // Duration equals the loop, so keyframe times are seconds within one cycle. After the last
        // keyframe the value holds until the cycle restarts at 0.
        var anim = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(loop),
            RepeatBehavior = RepeatBehavior.Forever,
        };
        // Each keyframe eases from the previous value into its own, so the easing given to K
        // shapes the segment that ends at that time. For example, K(1.85, 0, Bounce) makes the
        // move that reaches 0 at 1.85 s overshoot first.
        foreach (var f in keys)
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(f.V, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(f.T)), f.E ?? Smooth));
        // Replaces any animation already running on that property.
        target.BeginAnimation(property, anim);
    }

    // The same keyframes moved by a fixed offset, so a carried copy follows the pointer exactly.
    private static Frame[] Shift(Frame[] keys, double by) =>
        keys.Select(f => f with { V = f.V + by }).ToArray();

    // The little desktop a scene is drawn on: a gradient wallpaper with rounded corners.
    private Canvas Screen()
    {
        var canvas = new Canvas { Width = W, Height = H, ClipToBounds = true };

        var wallpaper = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop(dark ? MediaColor.FromRgb(0x2A, 0x2F, 0x4A) : MediaColor.FromRgb(0xDC, 0xE2, 0xFC), 0),
                new GradientStop(dark ? MediaColor.FromRgb(0x3A, 0x2C, 0x45) : MediaColor.FromRgb(0xF6, 0xE4, 0xEC), 1),
            },
        };
        canvas.Children.Add(new MediaRectangle { Width = W, Height = H, RadiusX = 14, RadiusY = 14, Fill = wallpaper });
        // ClipToBounds alone clips to the rectangle. This rounded clip also trims cards, flashes
        // and pointers at the 14-pixel corners.
        canvas.Clip = new RectangleGeometry(new Rect(0, 0, W, H), 14, 14);

        // A soft highlight across the top, like light catching a window.
        var shine = new MediaRectangle { Width = W, Height = 14, Fill = new SolidColorBrush(MediaColor.FromArgb((byte)(dark ? 48 : 128), 255, 255, 255)) };
        canvas.Children.Add(shine);

        return canvas;
    }

    // The rope's height at a given point, an approximation of the curve drawn in Line.
    private static double RopeY(double x)
    {
        // With t = x / W, the term t(1 − t) peaks at 0.25 in the middle. So RopeY(220) = 26 +
        // 36·0.25 = 35, and RopeY(110) = RopeY(330) = 26 + 36·0.1875 = 32.75. The Bézier in Line
        // also gives (26 + 2·44 + 26) / 4 = 35 at its midpoint.
        var t = x / W;
        return 26 + 36 * t * (1 - t);
    }

    // The top edge of a card centred at cx, sitting just on the rope.
    private static double CardTop(double cx) => RopeY(cx) + 2;

    /// <summary>
    /// Returns new brushes on each call, so each scene owns its three photo fills. An angle of 90
    /// runs each gradient from top to bottom.
    /// </summary>
    private Brush[] CardFills()
    {
        var light = new LinearGradientBrush(MediaColor.FromRgb(0xFA, 0xFA, 0xFC), MediaColor.FromRgb(0xE2, 0xE5, 0xEF), 90);
        var sunset = new LinearGradientBrush(MediaColor.FromRgb(0x7B, 0x5C, 0xD6), MediaColor.FromRgb(0xFF, 0x8A, 0x6B), 90);
        var night = new LinearGradientBrush(MediaColor.FromRgb(0x2B, 0x2E, 0x40), MediaColor.FromRgb(0x1A, 0x1B, 0x24), 90);
        return [light, sunset, night];
    }

    // A screenshot card: the picture with a white edge, a shadow and a clothespin at the top.
    private static Canvas Card(Brush fill, double w = CardW, double h = CardH)
    {
        // The picture is added first and the pin second. FolderScene relies on this order when it
        // removes child 1 to drop the pin.
        var card = new Canvas { Width = w, Height = h };
        card.Children.Add(new MediaRectangle
        {
            Width = w,
            Height = h,
            RadiusX = 7,
            RadiusY = 7,
            Fill = fill,
            Stroke = new SolidColorBrush(MediaColor.FromArgb(0xE0, 255, 255, 255)),
            StrokeThickness = 2.5,
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 3, Direction = 270, Opacity = 0.22 },
        });

        var pin = new MediaRectangle
        {
            Width = 5,
            Height = 14,
            RadiusX = 2,
            RadiusY = 2,
            Fill = new LinearGradientBrush(MediaColor.FromRgb(0xB8, 0xB8, 0xB8), MediaColor.FromRgb(0xF0, 0xF0, 0xF0), 0),
        };
        // The pin is centred on the card's width and starts 7 above its top, so half of its
        // 14-pixel height sits above the edge where the rope runs.
        Canvas.SetLeft(pin, w / 2 - 2.5);
        Canvas.SetTop(pin, -7);
        card.Children.Add(pin);
        return card;
    }

    /// <summary>
    /// Draws the rope across the whole screen and hangs one card per tuple at its X, tilted by its
    /// angle. With no tuples it draws only the rope, which scenes using loose cards rely on.
    /// Returns the rope canvas so Sway can find the cards.
    /// </summary>
    private Canvas Line(Canvas parent, params (double X, Brush Fill, double Rotate)[] cards)
    {
        var rope = new Canvas { Width = W, Height = H };

        // The rope starts and ends 4 pixels outside the screen so its ends never show. The control
        // point (220, 44) sags the midpoint to 35, the curve RopeY follows.
        var figure = new PathFigure { StartPoint = new Point(-4, 26) };
        figure.Segments.Add(new QuadraticBezierSegment(new Point(220, 44), new Point(444, 26), true));
        rope.Children.Add(new MediaPath
        {
            Data = new PathGeometry([figure]),
            Stroke = new SolidColorBrush(MediaColor.FromArgb(0xC0, 0x80, 0x80, 0x88)),
            StrokeThickness = 1.4,
        });

        foreach (var card in cards)
        {
            var hung = Card(card.Fill, CardW, CardH);
            hung.RenderTransform = new RotateTransform(card.Rotate, CardW / 2, 0);   // pivot at the clothespin
            // Left is X − 44, so the card is centred on X. For X = 110 the card's left is 66 and
            // its top is CardTop(110) = 34.75.
            Canvas.SetLeft(hung, card.X - CardW / 2);
            Canvas.SetTop(hung, CardTop(card.X));
            rope.Children.Add(hung);
        }

        parent.Children.Add(rope);
        return rope;
    }

    // Sets every card on a line swinging gently, each at a slightly different pace.
    private static void Sway(Canvas line)
    {
        // i counts only cards, so they swing over 1.5, 1.7 and 1.9 s. The rope is a Path, not a
        // Canvas, so the type test skips it.
        var i = 0;
        foreach (var child in line.Children)
        {
            if (child is Canvas card && card.RenderTransform is RotateTransform rotate)
            {
                // Swings from 1.8 degrees below to 1.8 above the card's tilt, read before the
                // animation starts. AutoReverse makes one full back-and-forth twice the stated
                // duration.
                rotate.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(rotate.Angle - 1.8, rotate.Angle + 1.8, TimeSpan.FromSeconds(1.5 + 0.2 * i++))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                    });
            }
        }
    }

    // A mouse pointer on top of the scene: a translate to move it and a scale to press with.
    private static (TranslateTransform Move, ScaleTransform Press) Pointer(Canvas canvas)
    {
        var arrow = new MediaPath
        {
            Data = Geometry.Parse("M 0,0 L 0,17 L 4.2,13 L 7.2,20 L 10,18.8 L 7,12 L 12.5,12 Z"),
            Fill = Brushes.White,
            Stroke = Brushes.Black,
            StrokeThickness = 1.1,
            StrokeLineJoin = PenLineJoin.Round,
            Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 1.5, Direction = 270, Opacity = 0.35 },
        };
        var pointer = new Canvas();
        pointer.Children.Add(arrow);

        var press = new ScaleTransform(1, 1);
        var move = new TranslateTransform();
        // The scale comes before the translate, so pressing shrinks the arrow about its own origin
        // and the translate then places that origin. Pointer keyframes are therefore canvas
        // positions of the arrow's origin.
        pointer.RenderTransform = new TransformGroup { Children = { press, move } };
        // Within its panel, z-index 100 keeps the pointer above the ripple (99), the flash (98)
        // and every other z-index the scenes use.
        Panel.SetZIndex(pointer, 100);
        canvas.Children.Add(pointer);
        return (move, press);
    }

    // A ring that spreads out where a click lands.
    private static void Ripple(Canvas canvas, double loop, double t, double x, double y)
    {
        // The scale pivots on (13, 13), the ring's centre, and the ring is placed so that centre
        // lands on (x, y). Its diameter grows from about 7.8 (26 × 0.3) to 41.6 (26 × 1.6).
        var grow = new ScaleTransform(0.3, 0.3, 13, 13);
        var ring = new Ellipse { Width = 26, Height = 26, Stroke = Accent, StrokeThickness = 2, Opacity = 0, RenderTransform = grow };
        Canvas.SetLeft(ring, x - 13);
        Canvas.SetTop(ring, y - 13);
        Panel.SetZIndex(ring, 99);
        canvas.Children.Add(ring);

        // The ring stays invisible until t, jumps to 0.9 within 0.02 s and fades out by t + 0.5
        // while it spreads. Both scale axes share the same keys, so it stays round.
        Anim(ring, OpacityProperty, loop,
             K(0, 0), K(t, 0), K(t + 0.02, 0.9), K(t + 0.5, 0, Out));
        Anim(grow, ScaleTransform.ScaleXProperty, loop,
             K(0, 0.3), K(t, 0.3), K(t + 0.5, 1.6, Out));
        Anim(grow, ScaleTransform.ScaleYProperty, loop,
             K(0, 0.3), K(t, 0.3), K(t + 0.5, 1.6, Out));
    }

    // The pointer shrinks a little while the button is held, once for each (down, up) pair.
    private static void Press(ScaleTransform press, double loop, params (double Down, double Up)[] presses)
    {
        // Each (down, up) pair adds four keyframes: full size 0.05 s before down, 0.86 at down,
        // held until up, and back to 1 by up + 0.08. For (1, 1.1) that gives 0.95→1, 1→0.86,
        // 1.1→0.86 and 1.18→1. Every caller passes its pairs in time order.
        var keys = new List<Frame> { K(0, 1) };
        foreach (var (down, up) in presses)
        {
            keys.Add(K(down - 0.05, 1));
            keys.Add(K(down, 0.86));
            keys.Add(K(up, 0.86));
            keys.Add(K(up + 0.08, 1));
        }
        // A final key at loop holds full size through the rest of the cycle.
        keys.Add(K(loop, 1));
        Anim(press, ScaleTransform.ScaleXProperty, loop, keys.ToArray());
        Anim(press, ScaleTransform.ScaleYProperty, loop, keys.ToArray());
    }

    // A white shutter flash over the whole screen.
    private static void Flash(Canvas canvas, double loop, double t)
    {
        // Takes no mouse input, and z-index 98 keeps it under the ripple and pointer. It peaks at
        // 0.8 opacity at t + 0.08 and is gone by t + 0.45.
        var flash = new MediaRectangle { Width = W, Height = H, Fill = Brushes.White, Opacity = 0, IsHitTestVisible = false };
        Panel.SetZIndex(flash, 98);
        canvas.Children.Add(flash);
        Anim(flash, OpacityProperty, loop,
             K(0, 0), K(t, 0), K(t + 0.08, 0.8), K(t + 0.45, 0, Out));
    }

    // A new screenshot: starts large in the middle, shrinks onto its slot on the rope and swings to rest.
    private void FlyIn(Canvas canvas, double loop, double start, double slot, double tilt, Brush fill)
    {
        var card = Card(fill, CardW, CardH);
        // The card has no Canvas position, so it sits at the origin and the translate alone places
        // it. It starts at 2.4 times its size about the pin point, at X 176, which centres the
        // 88-wide card on 220, the middle of the screen.
        var scale = new ScaleTransform(2.4, 2.4, CardW / 2, 0);
        var rotate = new RotateTransform(0, CardW / 2, 0);
        var move = new TranslateTransform();
        card.RenderTransform = new TransformGroup { Children = { scale, rotate, move } };
        card.Opacity = 0;
        Panel.SetZIndex(card, 50);
        canvas.Children.Add(card);

        // The flight takes 0.9 s. X ends at slot − 44 (286 for slot 330) and Y ends at
        // CardTop(slot) (34.75 for 330), the same spot Line would hang a card there.
        var landed = start + 0.9;
        Anim(move, TranslateTransform.XProperty, loop,
             K(0, 176), K(start, 176), K(landed, slot - CardW / 2), K(loop, slot - CardW / 2));
        // Y first rises from 30 to 6, easing out, then drops onto the rope, easing in. This makes
        // a small arc while the scale shrinks from 2.4 to 1.
        Anim(move, TranslateTransform.YProperty, loop,
             K(0, 30), K(start, 30), K(start + 0.45, 6, Out), K(landed, CardTop(slot), In), K(loop, CardTop(slot)));
        Anim(scale, ScaleTransform.ScaleXProperty, loop,
             K(0, 2.4), K(start, 2.4), K(landed, 1), K(loop, 1));
        Anim(scale, ScaleTransform.ScaleYProperty, loop,
             K(0, 2.4), K(start, 2.4), K(landed, 1), K(loop, 1));
        // On landing the card overshoots its rest angle by +7, −4, +2.5 and −1 degrees, then
        // settles at landed + 1.9.
        Anim(rotate, RotateTransform.AngleProperty, loop,
             K(0, 0), K(start, 0), K(landed, tilt), K(landed + 0.3, tilt + 7), K(landed + 0.7, tilt - 4),
             K(landed + 1.1, tilt + 2.5), K(landed + 1.5, tilt - 1), K(landed + 1.9, tilt), K(loop, tilt));
        // The card appears 0.02 s before start and fades out between 0.6 and 0.2 s before the loop
        // ends, so it is invisible when the loop jumps back to the large centred start.
        Anim(card, OpacityProperty, loop,
             K(0, 0), K(start - 0.02, 0), K(start, 1), K(loop - 0.6, 1), K(loop - 0.2, 0), K(loop, 0));
    }

    // Two photos already hang on the line; a flash, and the new screenshot flies in beside them.
    private FrameworkElement WelcomeScene()
    {
        // In the 6 s loop the flash at 0.5 s comes just before the fly-in at 0.6 s. The card lands
        // in the empty third slot at 1.5 s and settles by 3.4 s.
        var cards = CardFills();
        var canvas = Screen();
        Sway(Line(canvas, (Slots[0], cards[0], Tilts[0]), (Slots[1], cards[1], Tilts[1])));
        Flash(canvas, 6.0, 0.5);
        FlyIn(canvas, 6.0, 0.6, Slots[2], Tilts[2], cards[2]);
        return canvas;
    }

    private FrameworkElement RevealScene(string? hotkey)
    {
        var cards = CardFills();
        var canvas = Screen();

        var line = Line(canvas, (Slots[0], cards[0], Tilts[0]), (Slots[1], cards[1], Tilts[1]), (Slots[2], cards[2], Tilts[2]));
        // The whole line starts 90 pixels above its place. It drops with an overshoot between 1.35
        // and 1.85 s, stays until 4.0 s, and is pulled back up by 4.4 s.
        var lineShift = new TranslateTransform(0, -90);
        line.RenderTransform = lineShift;
        Anim(lineShift, TranslateTransform.YProperty, 5.8,
             K(0, -90), K(1.35, -90), K(1.85, 0, Bounce), K(4.0, 0), K(4.4, -90, In), K(5.8, -90));

        // The top edge of the screen lights up as the pointer touches it.
        var edge = new MediaRectangle { Width = W, Height = 3, Fill = Accent, Opacity = 0 };
        canvas.Children.Add(edge);
        // Lit from 0.95 to 1.7 s, around the moment the pointer reaches y = 1 at 1.0 s.
        Anim(edge, OpacityProperty, 5.8,
             K(0, 0), K(0.95, 0), K(1.05, 0.9), K(1.4, 0.9), K(1.7, 0), K(5.8, 0));

        var (pointer, _) = Pointer(canvas);
        // The pointer reaches (300, 1) on the top edge by 1.0 s and waits. It then moves onto the
        // middle card at (226, 66) while the line is down, and leaves toward the bottom at 3.9 s,
        // just before the line rises at 4.0 s.
        Anim(pointer, TranslateTransform.XProperty, 5.8,
             K(0, 340), K(0.2, 340), K(1.0, 300), K(1.6, 300), K(2.4, Slots[1] + 6), K(3.2, Slots[1] + 6), K(3.9, 380), K(5.8, 340));
        Anim(pointer, TranslateTransform.YProperty, 5.8,
             K(0, 150), K(0.2, 150), K(1.0, 1), K(1.6, 1), K(2.4, 66), K(3.2, 66), K(3.9, 172), K(5.8, 150));
        Ripple(canvas, 5.8, 1.05, 300, 1);

        // The hotkey, drawn as keycaps along the bottom.
        if (hotkey is not null)
        {
            var keystrip = new StackPanel
            {
                Orientation = Orientation.Horizontal,
            };
            // One keycap per '+'-separated part of the hotkey text, in order, in a row at (14,
            // 144) near the bottom-left.
            foreach (var part in hotkey.Split('+'))
                keystrip.Children.Add(new Border
                {
                    Background = new SolidColorBrush(dark ? MediaColor.FromRgb(0x3A, 0x3A, 0x40) : Colors.White),
                    BorderBrush = new SolidColorBrush(MediaColor.FromArgb(0x40, 0, 0, 0)),
                    BorderThickness = new Thickness(1, 1, 1, 2.5),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(9, 3, 9, 4),
                    Margin = new Thickness(0, 0, 6, 0),
                    Child = new TextBlock { Text = part, FontFamily = Theme.Font, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Text },
                });
            Canvas.SetLeft(keystrip, 14);
            Canvas.SetTop(keystrip, 144);
            canvas.Children.Add(keystrip);
        }

        return canvas;
    }

    private FrameworkElement GesturesScene()
    {
        (string Glyph, string Name, string Action)[] gestures =
        [
            ("\uE8C8", Loc.L("Click", "Clic", "Clic"), Loc.L("Copy", "Copiar", "Copier")),
            ("\uE70F", Loc.L("Press and hold", "Mantener pulsado", "Appui long"), Loc.L("Mark up", "Anotar", "Annoter")),
            ("\uE8A7", Loc.L("Double-click", "Doble clic", "Double-clic"), Loc.L("Open", "Abrir", "Ouvrir")),
            ("\uE72D", Loc.L("Drag into an app", "Arrastrar a una app", "Glisser dans une app"), Loc.L("Share a copy", "Compartir una copia", "Partager une copie")),
            ("\uE8B7", Loc.L("Drag into a folder", "Arrastrar a una carpeta", "Glisser dans un dossier"), Loc.L("Keep it there", "Guardarla allí", "La garder là")),
            ("\uE711", Loc.L("The cross", "La cruz", "La croix"), Loc.L("Let it go", "Soltarla", "La laisser partir")),
        ];

        // Six gestures in a 2x3 grid, each highlighted in turn.
        const double stepT = 0.9;
        // Six gestures at 0.9 s each make a 5.4 s loop, so one card is highlighted at a time apart
        // from the 0.2 s cross-fades.
        var loop = stepT * gestures.Length;
        var grid = new Grid { Width = W, Height = H };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var r = 0; r < 3; r++)
            grid.RowDefinitions.Add(new RowDefinition());

        for (var i = 0; i < gestures.Length; i++)
        {
            var (glyph, name, action) = gestures[i];

            var highlight = new Border { CornerRadius = new CornerRadius(10), Background = Accent, Opacity = 0 };
            var t = i * stepT;
            // Highlight i rises to 0.16 over 0.2 s from i × 0.9 and fades after its turn. For the
            // last card, 4.5 + 0.9 + 0.2 = 5.6 is past the 5.4 s loop, so its fade-out key is
            // clamped to 5.4.
            Anim(highlight, OpacityProperty, loop,
                 K(0, 0), K(t, 0), K(t + 0.2, 0.16), K(t + stepT, 0.16), K(t + stepT + 0.2 > loop ? loop : t + stepT + 0.2, 0), K(loop, 0));
            // A small bounce of the icon as its highlight comes in.
            var bounce = new TranslateTransform();
            // The icon rises 4 pixels in 0.15 s, then comes back with the back ease by t + 0.4.
            Anim(bounce, TranslateTransform.YProperty, loop,
                 K(0, 0), K(t, 0), K(t + 0.15, -4, Out), K(t + 0.4, 0, Bounce), K(loop, 0));

            var icon = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 18,
                Foreground = Accent,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                RenderTransform = bounce,
            };

            var labels = new StackPanel();
            labels.Children.Add(new TextBlock { Text = name, FontFamily = Theme.Font, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Text });
            labels.Children.Add(new TextBlock { Text = action, FontFamily = Theme.Font, FontSize = 12, Foreground = Subtle });

            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 8, 12, 8) };
            row.Children.Add(icon);
            row.Children.Add(labels);

            var card = new Grid { Margin = new Thickness(4) };
            card.Children.Add(new Border { CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(dark ? MediaColor.FromArgb(0x1C, 255, 255, 255) : MediaColor.FromArgb(0x0C, 0, 0, 0)) });
            card.Children.Add(highlight);
            card.Children.Add(row);
            // The entrance fade and slide run once, outside the loop, staggered 0.06 s per card,
            // so on each visit the cards rise 10 pixels into place one after another.
            card.RenderTransform = new TranslateTransform(0, 10);
            card.Opacity = 0;
            var start = TimeSpan.FromSeconds(0.06 * i);
            card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3)) { BeginTime = start });
            card.RenderTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromSeconds(0.35)) { BeginTime = start, EasingFunction = Out });
            // i % 2 and i / 2 fill the grid row by row; for example, gesture 3 goes to column 1,
            // row 1.
            Grid.SetColumn(card, i % 2);
            Grid.SetRow(card, i / 2);
            grid.Children.Add(card);
        }

        return grid;
    }

    private FrameworkElement TrayScene()
    {
        var cards = CardFills();
        var canvas = Screen();
        Sway(Line(canvas, (Slots[0], cards[0], Tilts[0]), (Slots[1], cards[1], Tilts[1])));

        // A taskbar along the bottom edge, with the app's icon in its notification area.
        var taskbar = new MediaRectangle
        {
            Width = W,
            Height = 22,
            Fill = new SolidColorBrush(dark
                ? MediaColor.FromArgb(0xD0, 32, 32, 36)
                : MediaColor.FromArgb(0xE6, 243, 243, 246)),
        };
        // The 22-pixel bar placed at 158 fills the bottom of the 180-high screen exactly.
        Canvas.SetTop(taskbar, 158);
        canvas.Children.Add(taskbar);

        // The tray glyph is drawn as a 32-pixel System.Drawing image, written to PNG in memory and
        // decoded as a WPF image shown at 18 × 18. Rewinding the stream lets decoding read from
        // the start. BitmapCacheOption.OnLoad decodes everything at creation, so both usings can
        // dispose the image and stream right after.
        using (var indicator = Tray.Draw(32, dark ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(28, 28, 30)))
        using (var stream = new MemoryStream())
        {
            indicator.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            stream.Position = 0;
            var chip = new Image
            {
                Source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad),
                Width = 18,
                Height = 18,
            };
            Canvas.SetLeft(chip, 368);
            Canvas.SetTop(chip, 160);
            canvas.Children.Add(chip);
        }

        var menu = new StackPanel();
        var captureRow = new Grid { Margin = new Thickness(4, 4, 4, 4) };
        captureRow.ColumnDefinitions.Add(new ColumnDefinition());
        captureRow.ColumnDefinitions.Add(new ColumnDefinition());

        Border? screenshotButton = null;
        // Two capture cells in a two-column grid. Only column 0, the Screenshot cell, is kept in
        // screenshotButton for the border set below.
        foreach (var (column, glyph, label) in new[]
        {
            (0, TrayMenu.Camera, Loc.L("Screenshot", "Captura", "Capture")),
            (1, TrayMenu.Video, Loc.L("Record", "Grabar", "Enregistrer")),
        })
        {
            var cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            cell.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 15, Foreground = column == 0 ? Accent : new SolidColorBrush(MediaColor.FromRgb(0xE5, 0x48, 0x4D)), HorizontalAlignment = HorizontalAlignment.Center });
            cell.Children.Add(new TextBlock { Text = label, FontFamily = Theme.Font, FontSize = 10.5, Foreground = Text, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });

            var button = new Border
            {
                Child = cell,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4, 7, 4, 6),
                Margin = new Thickness(column == 0 ? 0 : 3, 0, column == 0 ? 3 : 0, 0),
                Background = new SolidColorBrush(dark ? MediaColor.FromArgb(0x14, 255, 255, 255) : MediaColor.FromArgb(0x0A, 0, 0, 0)),
            };
            if (column == 0) screenshotButton = button;

            Grid.SetColumn(button, column);
            captureRow.Children.Add(button);
        }
        menu.Children.Add(captureRow);

        foreach (var item in new[] { Loc.L("Show line", "Mostrar tendedero", "Afficher la corde"), Loc.L("Settings…", "Configuración…", "Paramètres…") })
            menu.Children.Add(new TextBlock { Text = item, FontFamily = Theme.Font, FontSize = 11.5, Foreground = Text, Margin = new Thickness(10, 3, 10, 4) });

        // The chip is 18 wide at (368, 160), so these point the pointer and first ripple at its
        // centre, (377, 169).
        const double chipX = 368 + 9;
        const double chipY = 160 + 9;            // centre of the tray icon

        // The tray menu, opening above the taskbar.
        var border = new Border
        {
            Child = menu,
            Width = 176,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2, 2, 2, 4),
            Background = new SolidColorBrush(dark ? MediaColor.FromRgb(0x2C, 0x2C, 0x2C) : MediaColor.FromRgb(0xF9, 0xF9, 0xF9)),
            BorderBrush = new SolidColorBrush(MediaColor.FromArgb(0x30, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 3, Direction = 270, Opacity = 0.25 },
            Opacity = 0,
        };
        // The menu scales from 0.92 about (176, 110) in its own space, at its right edge, which is
        // (406, 154) on the screen, near the tray icon. It also rises from 6 pixels lower, so it
        // seems to open out of the tray.
        var opened = new ScaleTransform(0.92, 0.92, 176, 110);
        var dropDown = new TranslateTransform(0, 6);
        border.RenderTransform = new TransformGroup { Children = { opened, dropDown } };
        Canvas.SetLeft(border, 230);
        Canvas.SetTop(border, 44);
        Panel.SetZIndex(border, 70);
        canvas.Children.Add(border);

        // Visible from 1.25 to 2.05 s. It opens after the tray click at 1.0 s and fades out after
        // the Screenshot click at 1.95 s.
        Anim(border, OpacityProperty, 7.6,
             K(0, 0), K(1.05, 0), K(1.25, 1), K(2.05, 1), K(2.2, 0), K(7.6, 0));
        Anim(opened, ScaleTransform.ScaleXProperty, 7.6,
             K(0, 0.92), K(1.05, 0.92), K(1.3, 1, Out), K(7.6, 1));
        Anim(opened, ScaleTransform.ScaleYProperty, 7.6,
             K(0, 0.92), K(1.05, 0.92), K(1.3, 1, Out), K(7.6, 1));
        Anim(dropDown, TranslateTransform.YProperty, 7.6,
             K(0, 6), K(1.05, 6), K(1.3, 0, Out), K(7.6, 0));

        screenshotButton!.BorderBrush = new SolidColorBrush(MediaColor.FromArgb(0, 91, 108, 245));
        screenshotButton.BorderThickness = new Thickness(1.5);

        // (281, 68) falls inside the highlight rectangle placed below at (236, 50), 79 × 44.
        const double shotX = 281, shotY = 68;   // the Screenshot button in the menu
        var screenshotHighlight = new Border { CornerRadius = new CornerRadius(6), Background = Accent, Opacity = 0, IsHitTestVisible = false };
        // These fixed numbers sit over the Screenshot cell by hand, not from layout. Changing the
        // menu's width, position, padding or margins means moving them too.
        Canvas.SetLeft(screenshotHighlight, 236);
        Canvas.SetTop(screenshotHighlight, 50);
        screenshotHighlight.Width = 79;
        screenshotHighlight.Height = 44;
        Panel.SetZIndex(screenshotHighlight, 71);
        canvas.Children.Add(screenshotHighlight);
        // Lit from 1.6 to 2.05 s, as the pointer arrives at the button (1.7 s) and clicks it (1.95
        // s).
        Anim(screenshotHighlight, OpacityProperty, 7.6,
             K(0, 0), K(1.6, 0), K(1.75, 0.18), K(2.05, 0.18), K(2.2, 0), K(7.6, 0));

        // Click the tray icon, then the Screenshot button: a flash, and the new photo hangs on the line.
        var (pointer, press) = Pointer(canvas);
        // The pointer reaches the tray icon by 0.85 s and clicks at 1.0 s, reaches the Screenshot
        // button by 1.7 s and clicks at 1.95 s, then moves away. The Press pairs and Ripple times
        // below use the same instants.
        Anim(pointer, TranslateTransform.XProperty, 7.6,
             K(0, 220), K(0.85, chipX), K(1.1, chipX), K(1.7, shotX), K(2.2, shotX), K(3.2, 300), K(7.6, 220));
        Anim(pointer, TranslateTransform.YProperty, 7.6,
             K(0, 120), K(0.85, chipY), K(1.1, chipY), K(1.7, shotY), K(2.2, shotY), K(3.2, 140), K(7.6, 120));
        Press(press, 7.6, (1, 1.1), (1.95, 2.05));
        Ripple(canvas, 7.6, 1, chipX, chipY);
        Ripple(canvas, 7.6, 1.95, shotX, shotY);
        // The flash comes at 2.45 s, after the menu has faded by 2.2 s. The new card then flies in
        // at 2.6 s and lands at 3.5 s.
        Flash(canvas, 7.6, 2.45);
        FlyIn(canvas, 7.6, 2.6, Slots[2], Tilts[2], cards[2]);

        return canvas;
    }

    // A card hung on its own, so it can be moved and swung on its own: returns the card,
    // a translate (to move it) and a rotate (to swing it).
    private static (Canvas View, TranslateTransform Move, RotateTransform Rotate) LooseCard(Canvas parent, Brush fill, double cx, double tilt)
    {
        var card = Card(fill, CardW, CardH);
        var rotate = new RotateTransform(tilt, CardW / 2, 0);
        var move = new TranslateTransform();
        // Rotation comes before the translate, so moving the card keeps its pivot at the pin.
        // Callers animate the translate as an offset from the hung spot, and may insert more
        // transforms into the group, as MarkupScene does.
        card.RenderTransform = new TransformGroup { Children = { rotate, move } };
        Canvas.SetLeft(card, cx - CardW / 2);
        Canvas.SetTop(card, CardTop(cx));
        parent.Children.Add(card);
        return (card, move, rotate);
    }

    // A card swinging back and forth from t and settling on its tilt again.
    private static void Swing(RotateTransform rotate, double loop, double t, double tilt, double size = 6)
    {
        // Swings +size, then −0.55·size, then +0.25·size around the tilt, and is back at rest
        // after 1.5 s. For size 6 that is +6, −3.3 and +1.5 degrees.
        Anim(rotate, RotateTransform.AngleProperty, loop,
             K(0, tilt), K(t, tilt), K(t + 0.3, tilt + size), K(t + 0.7, tilt - size * 0.55), K(t + 1.1, tilt + size * 0.25), K(t + 1.5, tilt), K(loop, tilt));
    }

    // Fades a scene in at the start of its loop and out at the end, so the restart doesn't jump.
    private static void Cycle(UIElement scene, double loop)
    {
        // Fades in over 0.3 s and out between loop − 0.5 and loop − 0.2, then stays hidden. Scenes
        // put their jump-back keyframes in that last 0.2 s; for example, in a 6.6 s loop the stage
        // is hidden from 6.4 s, when ReorderScene snaps its cards back.
        Anim(scene, OpacityProperty, loop,
             K(0, 0), K(0.3, 1), K(loop - 0.5, 1), K(loop - 0.2, 0), K(loop, 0));
    }

    // Press and hold a photo, draw a circle on it in the editor, save, and the mark shows on the photo.
    private FrameworkElement MarkupScene()
    {
        var cards = CardFills();
        var canvas = Screen();
        // Every part goes on stage, a full-size canvas over the wallpaper, so Cycle fades the
        // whole scene, pointer included, while the wallpaper stays.
        var stage = new Canvas { Width = W, Height = H };
        canvas.Children.Add(stage);
        Cycle(stage, 7.2);
        Line(stage);
        LooseCard(stage, cards[0], Slots[0], Tilts[0]);
        var (heldCard, _, heldSway) = LooseCard(stage, cards[1], Slots[1], Tilts[1]);
        LooseCard(stage, cards[2], Slots[2], Tilts[2]);

        // The held photo gives a little under the press.
        var pressed = new ScaleTransform(1, 1, CardW / 2, 0);
        ((TransformGroup)heldCard.RenderTransform).Children.Insert(0, pressed);
        // The squash transform is placed first in the held card's group, so it scales about the
        // pin before the tilt and translate. The card eases down to 0.93 while the pointer holds
        // it from 1.0 to 1.7 s, then springs back.
        foreach (var prop in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
            Anim(pressed, prop, 7.2,
                 K(0, 1), K(1.0, 1), K(1.7, 0.93), K(1.85, 1, Out), K(7.2, 1));

        // The circle drawn in the editor, shown on the photo once it's saved.
        var inkColour = MediaColor.FromRgb(0xE5, 0x38, 0x3B);
        var mark = new Ellipse { Width = 26, Height = 18, Stroke = new SolidColorBrush(inkColour), StrokeThickness = 2, Opacity = 0 };
        // The 26 × 18 ellipse at (31, 21) is centred on the 88 × 60 card at (44, 30). It is a
        // child of the card, so it tilts and swings with it.
        Canvas.SetLeft(mark, 31);
        Canvas.SetTop(mark, 21);
        heldCard.Children.Add(mark);
        // Appears at 4.45–4.6 s, just after the editor has faded out between 4.2 and 4.4 s.
        Anim(mark, OpacityProperty, 7.2,
             K(0, 0), K(4.45, 0), K(4.6, 1), K(7.2, 1));

        // The updated photo swings as it's put back.
        Swing(heldSway, 7.2, 4.45, Tilts[1], 5);

        // The opened screenshot inside the editor window.
        var artboard = new Grid { Margin = new Thickness(10, 30, 10, 10) };
        // The artboard fills the 230 × 118 editor inside its margins, from (10, 30) to (220, 108).
        // Its centre, (115, 69), is the centre of the pen's ellipse.
        artboard.Children.Add(new MediaRectangle { Fill = cards[1], RadiusX = 4, RadiusY = 4 });

        // The pen's path: an ellipse around the middle of the picture, as points.
        var trace = new List<Point>();
        // 73 points for 72 steps of 5 degrees, with the last point equal to the first. The ellipse
        // spans x 79.5–150.5 and y 45.5–92.5, inside the artboard.
        for (var i = 0; i <= 72; i++)
        {
            var angle = 2 * Math.PI * i / 72;
            trace.Add(new Point(115 + 35.5 * Math.Cos(angle), 69 + 23.5 * Math.Sin(angle)));
        }
        // lengths[i] is the distance along the polyline from the start to point i, with lengths[0]
        // = 0. total, the last entry, is the whole path, about 187 pixels for these radii.
        var lengths = new double[trace.Count];
        for (var i = 1; i < trace.Count; i++)
            lengths[i] = lengths[i - 1] + (trace[i] - trace[i - 1]).Length;
        var total = lengths[^1];

        var figure = new PathFigure { StartPoint = trace[0] };
        // The PolyLineSegment takes every point after the first, since the figure's StartPoint
        // already holds trace[0].
        figure.Segments.Add(new PolyLineSegment(trace.GetRange(1, trace.Count - 1), true));

        // One dash and one gap, each a little over a third of the path; moving the offset draws the stroke in.
        var dash = total / 3 + 1;

        // WPF measures dash lengths and offset in multiples of StrokeThickness, here 3. A dash of
        // total/3 + 1 units is total + 3 pixels, longer than the path, and the gap is the same.
        // With the offset at one full dash the path starts inside the gap and nothing shows.
        var trail = new MediaPath
        {
            Data = new PathGeometry([figure]),
            Stroke = new SolidColorBrush(inkColour),
            StrokeThickness = 3,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeDashArray = new DoubleCollection { dash, dash },
            StrokeDashOffset = dash,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Between 2.3 and 3.3 s the offset falls linearly by total/3 units, which is total pixels,
        // so the visible stroke grows in step with the pointer. It then drifts to 0, which keeps
        // the whole ellipse covered.
        Anim(trail, MediaPath.StrokeDashOffsetProperty, 7.2,
             K(0, dash), K(2.3, dash), K(3.3, dash - total / 3, Linear), K(7.2, 0));

        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 9, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Each value packs red, green and blue into one 24-bit number. Shifting by 16 and 8 and
        // casting to byte keeps the low 8 bits each time, so 0x123456 would give 0x12, 0x34 and
        // 0x56.
        foreach (var dot in new[] { 0xE5383B, 0x2B2E40, 0x5B6CF5, 0x3CB371 })
            dots.Children.Add(new Ellipse { Width = 11, Height = 11, Fill = new SolidColorBrush(MediaColor.FromRgb((byte)(dot >> 16), (byte)(dot >> 8), (byte)dot)), Margin = new Thickness(0, 0, 6, 0) });

        // All children share one grid cell, stacked in order: background, colour dots, artboard,
        // then the trail on top. The trail's left/top alignment keeps its points in the editor's
        // own coordinates, which the pointer maths assumes.
        var editor = new Grid { Width = 230, Height = 118, Opacity = 0 };
        editor.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(dark ? MediaColor.FromRgb(0x2C, 0x2C, 0x30) : Colors.White),
            BorderBrush = new SolidColorBrush(MediaColor.FromArgb(0x30, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 4, Direction = 270, Opacity = 0.25 },
        });
        editor.Children.Add(dots);
        editor.Children.Add(artboard);
        editor.Children.Add(trail);

        // The editor window opens after the press and closes once the drawing is saved.
        var editorScale = new ScaleTransform(0.9, 0.9, 115, 59);
        // The pivot (115, 59) is the middle of the 230 × 118 window, so it opens and closes about
        // its centre. The scale is 1 from 2.05 to 4.2 s, which is needed for the pointer, placed
        // with unscaled coordinates, to follow the stroke.
        editor.RenderTransform = editorScale;
        // (440 − 230) / 2 = 105 centres the editor horizontally on the screen.
        Canvas.SetLeft(editor, 105);
        Canvas.SetTop(editor, 54);
        Panel.SetZIndex(editor, 60);
        stage.Children.Add(editor);
        // Opens from 1.8 s, right after the hold is released at 1.7 s. It stays until 4.2 s and is
        // gone by 4.4 s.
        Anim(editor, OpacityProperty, 7.2,
             K(0, 0), K(1.8, 0), K(2, 1), K(4.2, 1), K(4.4, 0), K(7.2, 0));
        foreach (var prop in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
            Anim(editorScale, prop, 7.2,
                 K(0, 0.9), K(1.8, 0.9), K(2.05, 1, Out), K(4.2, 1), K(4.4, 0.95), K(7.2, 0.9));

        // Ctrl+S, to save the drawing.
        var saveHint = Keycaps("Ctrl", "S");
        Canvas.SetLeft(saveHint, 180);
        Canvas.SetTop(saveHint, 146);
        saveHint.Opacity = 0;
        Panel.SetZIndex(saveHint, 61);
        stage.Children.Add(saveHint);
        // Ctrl+S shows from 3.6 s, after the stroke, until just after the editor closes.
        Anim(saveHint, OpacityProperty, 7.2,
             K(0, 0), K(3.6, 0), K(3.75, 1), K(4.3, 1), K(4.5, 0), K(7.2, 0));

        // Pointer: press and hold the photo, then draw the circle in the editor and move away.
        var (pointer, press) = Pointer(stage);
        // restY is 30 below the card's top, about the middle of its 60-pixel height. CardTop(220)
        // = 37, so the pointer rests at 67.
        var (heldSlot, restY) = (Slots[1], CardTop(Slots[1]) + 30);
        var editorX = Canvas.GetLeft(editor);
        var editorY = Canvas.GetTop(editor);    // the trace is drawn in the editor's coordinates
        // The pointer reaches the held card by 0.9 s and stays through the hold. By 2.3 s it is on
        // the first trace point shifted by the editor's position: (105 + 150.5, 54 + 69) = (255.5,
        // 123).
        var pointerX = new List<Frame> { K(0, 330), K(0.9, heldSlot), K(1.7, heldSlot), K(2.3, editorX + trace[0].X) };
        var pointerY = new List<Frame> { K(0, 160), K(0.9, restY), K(1.7, restY), K(2.3, editorY + trace[0].Y) };
        // Every second point gets a key at 2.3 + lengths[i] / total, spreading the drawing over
        // one second by distance rather than by point count. i reaches 72, the closing point, so
        // the last key falls at 3.3 s.
        for (var i = 2; i < trace.Count; i += 2)
        {
            var at = 2.3 + 1.0 * lengths[i] / total;
            pointerX.Add(K(at, editorX + trace[i].X, Linear));
            pointerY.Add(K(at, editorY + trace[i].Y, Linear));
        }
        // After drawing, the pointer leaves toward the bottom right by 3.9 s and drifts back to
        // (330, 160), its position at the start of the loop.
        pointerX.AddRange(new[] { K(3.9, 360), K(7.2, 330) });
        pointerY.AddRange(new[] { K(3.9, 165), K(7.2, 160) });
        Anim(pointer, TranslateTransform.XProperty, 7.2, [.. pointerX]);
        Anim(pointer, TranslateTransform.YProperty, 7.2, [.. pointerY]);
        // The two presses match the hold on the card (1.0–1.7 s) and the pen stroke (2.3–3.3 s).
        Press(press, 7.2, (1, 1.7), (2.3, 3.3));

        return canvas;
    }

    private FrameworkElement ReorderScene()
    {
        var cards = CardFills();
        var canvas = Screen();
        var stage = new Canvas { Width = W, Height = H };
        canvas.Children.Add(stage);
        Cycle(stage, 6.6);

        // Three photos on the rope; the first is carried to the far end and the others slide over to make room.
        Line(stage);
        // From left to right the cards start as the carried one (fill 1) at slot 0, fill 0 at slot
        // 1 and fill 2 at slot 2. The carried card is added last so it draws above the others as
        // it passes over them.
        var (_, firstShift, firstSway) = LooseCard(stage, cards[0], Slots[1], Tilts[1]);
        var (_, thirdShift, thirdSway) = LooseCard(stage, cards[2], Slots[2], Tilts[2]);
        var (carriedCard, carriedShift, carriedSway) = LooseCard(stage, cards[1], Slots[0], Tilts[0]);

        // The carried photo lifts off, travels to the last slot and settles there.
        var lift = CardTop(Slots[2]) - CardTop(Slots[0]);
        // The carried card moves Slots[2] − Slots[0] = 220 to the right between 1.0 and 2.8 s. It
        // snaps back between 6.4 and 6.45 s, while Cycle has the stage hidden.
        Anim(carriedShift, TranslateTransform.XProperty, 6.6,
             K(0, 0), K(1.0, 0), K(2.8, Slots[2] - Slots[0]), K(6.4, Slots[2] - Slots[0]), K(6.45, 0), K(6.6, 0));
        // It lifts 8 pixels, travels, then drops onto the rope with a slight overshoot. lift =
        // CardTop(330) − CardTop(110) is 0 because the rope is symmetric.
        Anim(carriedShift, TranslateTransform.YProperty, 6.6,
             K(0, 0), K(1.0, 0), K(1.2, -8, Out), K(2.8, lift - 8), K(3.05, lift, Bounce), K(6.4, lift), K(6.45, 0), K(6.6, 0));

        // Slightly see-through while it's carried, then a swing once it's hung again.
        Anim(carriedCard, OpacityProperty, 6.6,
             K(0, 1), K(1.0, 1), K(1.1, 0.85), K(2.8, 0.85), K(2.9, 1), K(6.6, 1));
        Swing(carriedSway, 6.6, 2.85, Tilts[0], 6);

        // Moves a card one slot left, by Slots[1] − Slots[0] = 110, and changes its height by
        // step, the rope's height difference between the two spots. From 220 to 110, step = 34.75
        // − 37 = −2.25; from 330 to 220 it is +2.25.
        void Slide(TranslateTransform move, RotateTransform rotate, double from, double start, double tilt)
        {
            var to = from - (Slots[1] - Slots[0]);
            var step = CardTop(to) - CardTop(from);
            Anim(move, TranslateTransform.XProperty, 6.6,
                 K(0, 0), K(start, 0), K(start + 0.4, -(Slots[1] - Slots[0]), Out), K(6.4, -(Slots[1] - Slots[0])), K(6.45, 0), K(6.6, 0));
            Anim(move, TranslateTransform.YProperty, 6.6,
                 K(0, 0), K(start, 0), K(start + 0.4, step, Out), K(6.4, step), K(6.45, 0), K(6.6, 0));
            Swing(rotate, 6.6, start + 0.25, tilt, 4);
        }
        // The middle card slides at 1.5 s as the carried card passes, and the right card at 2.0 s,
        // before the drop at 2.8 s frees the last slot.
        Slide(firstShift, firstSway, Slots[1], 1.5, Tilts[1]);
        Slide(thirdShift, thirdSway, Slots[2], 2.0, Tilts[2]);

        // Grab the first photo, hold it all the way along the rope and let go at the last slot.
        var (pointer, press) = Pointer(stage);
        // Both are 30 below the card's top, mid-card, matching the carried card's grab point.
        var fromY = CardTop(Slots[0]) + 30;
        var toY = CardTop(Slots[2]) + 30;
        Anim(pointer, TranslateTransform.XProperty, 6.6,
             K(0, 330), K(0.9, Slots[0]), K(1.0, Slots[0]), K(2.8, Slots[2]), K(3.0, Slots[2]), K(4.1, 300), K(6.6, 330));
        Anim(pointer, TranslateTransform.YProperty, 6.6,
             K(0, 160), K(0.9, fromY), K(1.0, fromY), K(2.8, toY), K(3.0, toY), K(4.1, 165), K(6.6, 160));
        // One press, held from pickup at 1.0 s to the drop at 2.8 s.
        Press(press, 6.6, (1, 2.8));

        return canvas;
    }

    // A photo is dragged from the rope into a folder window, then a picture from the folder
    // is dragged up to the top of the screen and hangs on the rope.
    private FrameworkElement FolderScene()
    {
        // Gives the folder's tiles at x = 226, 274 and 322. Adding 17, half a tile's 34 width,
        // gives the tile centres the pointer aims at.
        double tileX(int i) => 226 + i * 48;
        var cards = CardFills();
        var canvas = Screen();
        var stage = new Canvas { Width = W, Height = H };

        // Adds a 34 × 26 thumbnail with its top at 126, plus a grey caption bar under it, to
        // stage. It returns the thumbnail so its opacity can be animated.
        MediaRectangle Tile(Brush fill, int i)
        {
            var tile = new MediaRectangle { Width = 34, Height = 26, RadiusX = 3, RadiusY = 3, Fill = fill, Stroke = new SolidColorBrush(MediaColor.FromArgb(0x30, 0, 0, 0)), StrokeThickness = 0.8 };
            Canvas.SetLeft(tile, tileX(i));
            Canvas.SetTop(tile, 126);
            stage.Children.Add(tile);

            var caption = new MediaRectangle { Width = 28, Height = 3, RadiusX = 1.5, RadiusY = 1.5, Fill = new SolidColorBrush(MediaColor.FromArgb(0x50, 0x80, 0x80, 0x90)) };
            Canvas.SetLeft(caption, tileX(i) + 3);
            Canvas.SetTop(caption, 157);
            stage.Children.Add(caption);
            return tile;
        }

        canvas.Children.Add(stage);
        Cycle(stage, 9.4);

        // The folder window, with its name in the corner.
        var folderTile = new Grid { Width = 206, Height = 72 };
        folderTile.Children.Add(new Border { CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(dark ? MediaColor.FromRgb(0x2C, 0x2C, 0x30) : MediaColor.FromRgb(0xFB, 0xFB, 0xFD)), BorderBrush = new SolidColorBrush(MediaColor.FromArgb(0x30, 0, 0, 0)), BorderThickness = new Thickness(1), Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.22 } });
        var folderCaption = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(9, 6, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        folderCaption.Children.Add(new TextBlock { Text = "\uE8B7", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 11, Foreground = new SolidColorBrush(MediaColor.FromRgb(0xF2, 0xB7, 0x2E)), Margin = new Thickness(0, 1, 5, 0) });
        folderCaption.Children.Add(new TextBlock
        {
            Text = Loc.L("Pictures", "Imágenes", "Images"),
            FontFamily = Theme.Font,
            FontSize = 10.5,
            Foreground = Text,
        });
        folderTile.Children.Add(folderCaption);
        // The folder window spans x 214–420 and y 100–172.
        Canvas.SetLeft(folderTile, 214);
        Canvas.SetTop(folderTile, 100);
        stage.Children.Add(folderTile);

        Tile(new LinearGradientBrush(MediaColor.FromRgb(0x7E, 0xE0, 0xC0), MediaColor.FromRgb(0x2F, 0x9E, 0x8A), 90), 0);
        Tile(cards[1], 1);
        // The third tile has the same fill as the photo dragged off the rope. It is hidden until
        // that photo is dropped; the first two are already in the folder.
        var newTile = Tile(cards[2], 2);

        // Added after the folder window and tiles, so the rope and cards draw above them.
        Line(stage);
        // The card at slot 0 (fill 2) is dragged into the folder. The card at slot 2 (fill 1)
        // matches the picture brought up from tile 1 and stays hidden until it is hung.
        var (dragCard, dragShift, _) = LooseCard(stage, cards[2], Slots[0], Tilts[0]);
        LooseCard(stage, cards[0], Slots[1], Tilts[1]);
        var (hungCard, hungShift, hungSway) = LooseCard(stage, cards[1], Slots[2], Tilts[2]);

        // The dragged photo leaves the rope and shows up as a file in the folder.
        Anim(dragCard, OpacityProperty, 9.4,
             K(0, 1), K(1, 1), K(1.05, 0.45), K(2.3, 0.45), K(2.65, 0), K(9.2, 0), K(9.25, 1), K(9.4, 1));
        // The rope copy sinks 30 pixels and vanishes between 2.3 and 2.65 s. It returns between
        // 9.2 and 9.25 s, while Cycle has the stage faded out.
        Anim(dragShift, TranslateTransform.YProperty, 9.4,
             K(0, 0), K(2.3, 0), K(2.65, 30, In), K(9.2, 30), K(9.25, 0), K(9.4, 0));
        // The new file appears between 2.3 and 2.5 s, as the press carrying the photo ends over
        // the folder.
        Anim(newTile, OpacityProperty, 9.4,
             K(0, 0), K(2.3, 0), K(2.5, 1), K(9.4, 1));

        // The picture brought up from the folder drops onto the rope and swings to rest.
        hungCard.Opacity = 0;
        Anim(hungCard, OpacityProperty, 9.4,
             K(0, 0), K(5.4, 0), K(5.5, 1), K(9.4, 1));
        // Appears at 5.4 s, 18 pixels above its spot, drops into place with an overshoot by 5.8 s,
        // and swings from 5.7 s.
        Anim(hungShift, TranslateTransform.YProperty, 9.4,
             K(0, -18), K(5.4, -18), K(5.8, 0, Bounce), K(9.4, 0));
        Swing(hungSway, 9.4, 5.7, Tilts[2], 6);

        // The top edge lights up when the picture reaches it.
        var edge = new MediaRectangle { Width = W, Height = 3, Fill = Accent, Opacity = 0 };
        stage.Children.Add(edge);
        // Lit from 4.6 to 4.95 s, while the pointer waits at y = 2 on the top edge.
        Anim(edge, OpacityProperty, 9.4,
             K(0, 0), K(4.5, 0), K(4.6, 0.9), K(4.95, 0.9), K(5.2, 0), K(9.4, 0));

        var grabX = Slots[0];
        var grabY = CardTop(Slots[0]) + 30;
        // Both Y targets are 139, the tile top 126 plus half of 26. The pointer therefore drops on
        // the new tile's centre (339, 139) and picks up from tile 1's centre (291, 139).
        var folderX = tileX(2) + 17;
        const double folderY = 139;
        var pictureX = tileX(1) + 17;
        const double pictureY = 139;
        var hangX = Slots[2];
        var hangY = CardTop(Slots[2]) + 28;
        // Kept as arrays because the carried copies below reuse them through Shift to track the
        // pointer exactly. The path grabs at slot 0, reaches the folder by 2.3 s, picks up the
        // picture at 3.6 s, reaches the top edge at 4.6 s, then moves to slot 2 and releases at
        // 5.4 s.
        Frame[] pointerX =
        [
            K(0, 160), K(0.9, grabX), K(1, grabX), K(2.3, folderX), K(2.6, folderX), K(3.4, pictureX), K(3.6, pictureX),
            K(4.6, 300), K(4.95, 300), K(5.4, hangX), K(5.7, hangX), K(7, 150), K(9.4, 160),
        ];
        Frame[] pointerY =
        [
            K(0, 160), K(0.9, grabY), K(1, grabY), K(2.3, folderY), K(2.6, folderY), K(3.4, pictureY), K(3.6, pictureY),
            K(4.6, 2), K(4.95, 2), K(5.4, hangY), K(5.7, hangY), K(7, 160), K(9.4, 160),
        ];

        var (pointer, press) = Pointer(stage);
        Anim(pointer, TranslateTransform.XProperty, 9.4, pointerX);
        Anim(pointer, TranslateTransform.YProperty, 9.4, pointerY);
        Press(press, 9.4, (1.0, 2.3), (3.6, 5.4));   // drag the photo into the folder, then the picture up to the top

        // The photo carried under the pointer into the folder.
        var drag = Card(cards[2], CardW, CardH);
        drag.Children.RemoveAt(1);                            // no clothespin while it's being carried
        var movedDrag = new TranslateTransform();
        drag.RenderTransform = movedDrag;
        drag.Opacity = 0;
        Panel.SetZIndex(drag, 90);
        stage.Children.Add(drag);
        // The carried copy shows at 0.85 only during the first press, from 1.05 to 2.3 s, and is
        // gone by 2.42 s.
        Anim(drag, OpacityProperty, 9.4,
             K(0, 0), K(1, 0), K(1.05, 0.85), K(2.3, 0.85), K(2.42, 0), K(9.4, 0));
        // Offsets of −44 and −30 keep the pointer at the card's horizontal centre, 30 below its
        // top, the same grab point used on the rope.
        Anim(movedDrag, TranslateTransform.XProperty, 9.4, Shift(pointerX, -(CardW / 2)));
        Anim(movedDrag, TranslateTransform.YProperty, 9.4, Shift(pointerY, -30));

        // The picture carried up from the folder.
        var picture = new MediaRectangle { Width = 34, Height = 26, RadiusX = 3, RadiusY = 3, Fill = cards[1], Opacity = 0 };
        var pictureMove = new TranslateTransform();
        picture.RenderTransform = pictureMove;
        Panel.SetZIndex(picture, 90);
        stage.Children.Add(picture);
        Anim(picture, OpacityProperty, 9.4,
             K(0, 0), K(3.6, 0), K(3.65, 0.85), K(5.4, 0.85), K(5.5, 0), K(9.4, 0));
        // Offsets of −17 and −13 centre the 34 × 26 picture on the pointer.
        Anim(pictureMove, TranslateTransform.XProperty, 9.4, Shift(pointerX, -17));
        Anim(pictureMove, TranslateTransform.YProperty, 9.4, Shift(pointerY, -13));

        return canvas;
    }

    /// <summary>
    /// Builds a horizontal row of keycaps, one per part, in the same style as the hotkey keycaps in
    /// RevealScene.
    /// </summary>
    private StackPanel Keycaps(params string[] parts)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var part in parts)
            row.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(9, 3, 9, 4),
                Margin = new Thickness(0, 0, 6, 0),
                Background = new SolidColorBrush(dark ? MediaColor.FromRgb(0x3A, 0x3A, 0x40) : Colors.White),
                BorderBrush = new SolidColorBrush(MediaColor.FromArgb(0x40, 0, 0, 0)),
                BorderThickness = new Thickness(1, 1, 1, 2.5),
                Child = new TextBlock { Text = part, FontFamily = Theme.Font, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Text },
            });
        return row;
    }

    private FrameworkElement PrintScreenScene()
    {
        var cards = CardFills();
        var canvas = Screen();
        Sway(Line(canvas, (Slots[0], cards[0], Tilts[0]), (Slots[1], cards[1], Tilts[1])));

        // A PrtScn keycap that gets pressed.
        var keycap = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(22, 12, 22, 16),
            Background = new LinearGradientBrush(MediaColor.FromRgb(0xFF, 0xFF, 0xFF), MediaColor.FromRgb(0xEE, 0xEE, 0xF6), 90),
            BorderBrush = new SolidColorBrush(MediaColor.FromArgb(0x40, 0, 0, 0)),
            BorderThickness = new Thickness(1, 1, 1, 4),
            Child = new TextBlock
            {
                Text = "PrtScn",
                FontFamily = Theme.Font,
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(MediaColor.FromRgb(0x15, 0x16, 0x2C)),
            },
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        // The key is pressed by squashing its height about its centre, set by
        // RenderTransformOrigin, and nudging it 3 pixels down between 0.5 and 0.75 s.
        var press = new ScaleTransform();
        var pressDown = new TranslateTransform();
        var move = new TransformGroup();
        move.Children.Add(press);
        move.Children.Add(pressDown);
        keycap.RenderTransform = move;
        Canvas.SetLeft(keycap, 162);
        Canvas.SetTop(keycap, 116);
        Panel.SetZIndex(keycap, 60);
        canvas.Children.Add(keycap);

        // Only the vertical scale is animated; the horizontal scale stays 1.
        foreach (var axis in new[] { ScaleTransform.ScaleYProperty })
            Anim(press, axis, 4.2,
                 K(0, 1), K(0.5, 1), K(0.6, 0.9), K(0.75, 1, Out), K(4.2, 1));
        Anim(pressDown, TranslateTransform.YProperty, 4.2,
             K(0, 0), K(0.5, 0), K(0.6, 3), K(0.75, 0, Out), K(4.2, 0));

        // The key press takes a screenshot: a flash, and the new photo flies onto the line.
        Flash(canvas, 4.2, 0.7);
        // The flash at 0.7 s and fly-in at 0.8 s follow the key press. In the 4.2 s loop the card
        // lands at 1.7 s, settles by 3.6 s and fades out from 3.6 s.
        FlyIn(canvas, 4.2, 0.8, Slots[2], Tilts[2], cards[2]);

        return canvas;
    }

    private FrameworkElement InboxScene()
    {
        // Has no Screen wallpaper, only a transparent canvas, so the panel background shows
        // through. If AppIcon returns null the scene stays empty.
        var canvas = new Canvas { Width = W, Height = H };

        var icon = InboxDialog.AppIcon();
        if (icon is not null)
        {
            var picture = new Image { Source = icon, Width = 96, Height = 96 };
            var bob = new TranslateTransform();
            picture.RenderTransform = bob;
            // Bobs 7 pixels up and back down, a full cycle taking 2.8 s with AutoReverse.
            bob.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -7, TimeSpan.FromSeconds(1.4))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });

            // (440 − 96) / 2 = 172 centres the 96-pixel icon horizontally.
            Canvas.SetLeft(picture, (W - picture.Width) / 2);
            Canvas.SetTop(picture, 40);
            canvas.Children.Add(picture);
        }

        return canvas;
    }
}
