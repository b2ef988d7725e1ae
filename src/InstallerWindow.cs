/*
 * A borderless WPF window runs Hangshot's install or uninstall flow as a series of pages drawn
 * into one reused body panel and one button row. Each page method clears and refills those two
 * panels through Page and Buttons, and a button's click calls the next page method directly, so
 * moving between pages is plain method calls with no page stack. The choices made on a page are
 * kept in fields, so Back and Next show them as they were set. Install and Uninstall await the
 * Installer with busy set, so Escape and the close glyph are ignored while work runs. Progress is
 * reported through a closure that Progress returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Hangshot;

/// <summary>
/// The in-app wizard for installing and removing Hangshot: one window that walks through the
/// same pages a normal installer would. It draws its own rounded card with a drop shadow, a
/// custom close button, and tooltips on hover.
/// </summary>
internal sealed class InstallerWindow : Window
{
    /// <summary>
    /// The constructor's last step uses this to open on either the welcome page or the uninstall
    /// confirmation.
    /// </summary>
    public enum Mode { Setup, Uninstall }

    // Geometry.
    private const double Radius = 18; // card corners
    /// <summary>
    /// The card is inset by this much on every side, so the 580-wide window leaves a 552-wide card,
    /// the width the header canvas is drawn at. Page also reuses it as the gap under the check
    /// badge.
    /// </summary>
    private const double ShadowRoom = 14; // transparent gutter the shadow needs

    private readonly Mode mode;
    /// <summary>
    /// Read once, so every brush built in this window follows the theme in effect when the window
    /// opened.
    /// </summary>
    private readonly bool dark = Theme.IsDark;
    /// <summary>
    /// Shared by every page: Page clears and refills it, so it only ever holds the current page's
    /// content.
    /// </summary>
    private readonly StackPanel body = new();
    /// <summary>
    /// Holds the current page's actions; Buttons replaces its children and Progress empties it
    /// while work runs.
    /// </summary>
    private readonly StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly Border close;

    /// <summary>
    /// True only while Install or Uninstall awaits the Installer; the close glyph and Escape check
    /// it so the window can't be closed mid-operation.
    /// </summary>
    private bool busy;

    // Choices carried from the options page to the final install step.
    private string folder;
    // An existing desktop shortcut turns the option on once, so an update keeps the shortcut
    // instead of defaulting it off, while Back and Next keep whatever the user chose.
    private bool startMenu = true, desktop = Installer.HasDesktopShortcut, signIn = true, openWhenDone = true;
    /// <summary>
    /// Null when nothing is installed; Welcome and Choices use that to tell a fresh install from an
    /// update or reinstall.
    /// </summary>
    private readonly Installer.Installed installed = Installer.Current();
    /// <summary>
    /// Uninstall options, kept across Back from a failed removal the same way the install choices
    /// are.
    /// </summary>
    private bool keepCaptures = true, removeSettings;

    /// <summary>
    /// Re-read from Theme on each access rather than cached.
    /// </summary>
    private Brush Text => Theme.Primary;
    private Brush Subtle => Theme.Secondary;

    public InstallerWindow(Mode mode)
    {
        this.mode = mode;
        // An existing install keeps its folder; otherwise the installer's default is offered, and
        // a fresh install can change it on the welcome page.
        folder = installed?.Folder ?? Installer.DefaultFolder;
        // Each Loc.L call here and below passes the English, Spanish and French text.
        Title = mode == Mode.Setup ? Loc.L("Hangshot Setup", "Instalación de Hangshot", "Installation de Hangshot") : Loc.L("Uninstall Hangshot", "Desinstalar Hangshot", "Désinstaller Hangshot");
        Width = 580;
        // Only the width is fixed; the height follows whichever page is showing, which is why the
        // root's clip is rebuilt on every size change.
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None; // no system title bar; the card carries its own close button
        // Together with the transparent background this lets the shadow gutter and the rounded
        // corners show what's behind the window.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        // If no icon comes back, the window keeps its default icon.
        if (InboxDialog.AppIcon() is { } icon) Icon = icon;

        // Header banner on top, then the content area with the page body, a 24-high spacer and the
        // button row.
        StackPanel pages = new();
        var header = Header();
        pages.Children.Add(header);
        StackPanel content = new() { Margin = new Thickness(36, 22, 36, 26) };
        content.Children.Add(body);
        content.Children.Add(new Border { Height = 24 });
        content.Children.Add(buttons);
        pages.Children.Add(content);

        close = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(8),
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 10, 10, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent,
            ToolTip = Loc.L("Close", "Cerrar", "Fermer"),
            Child = new Path
            {
                Data = Geometry.Parse("M 11,11 L 21,21 M 21,11 L 11,21"),
                // The dark header needs a light glyph, or the button can't be seen on it.
                Stroke = dark ? Text : new SolidColorBrush(Color.FromRgb(42, 44, 72)),
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            },
        };
        // A low-alpha dark tint as the hover highlight, cleared again on leave.
        close.MouseEnter += (_, _) => close.Background = new SolidColorBrush(Color.FromArgb(34, 21, 22, 44));
        close.MouseLeave += (_, _) => close.Background = Brushes.Transparent;
        // Handling the press keeps it from bubbling further; the close itself happens on release.
        close.MouseLeftButtonDown += (_, e) => e.Handled = true;
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (!busy) Close(); };

        // Round the whole window at its real rectangle rather than giving the card its own
        // rounded background: a background repaints at layout size until it's re-measured, so
        // it trailed the window while it grew. The clip always matches the actual bounds, and
        // the HWND is transparent at its corners, so the rounding shows straight through.
        Grid root = new();
        // The clip is rebuilt from the new size each time, with the card's corner radius, so a
        // taller or shorter page still gets rounded corners at its real edges.
        root.SizeChanged += (_, e) => root.Clip = new RectangleGeometry(new Rect(e.NewSize), Radius, Radius);
        root.Children.Add(pages);
        root.Children.Add(close);

        // The card's ShadowRoom margin keeps the shadow that Theme.WithShadow adds inside the
        // transparent window.
        Content = Theme.WithShadow(new Border
        {
            Background = new SolidColorBrush(dark ? Color.FromRgb(36, 37, 44) : Color.FromRgb(249, 249, 251)),
            CornerRadius = new CornerRadius(Radius),
            Margin = new Thickness(ShadowRoom),
            Child = root,
        }, 22, 5, dark ? 0.45 : 0.18);
        // Pixel-snap the card's edges to whole device pixels, so its corners match the
        // window's exactly.
        UseLayoutRounding = true;

        // Drag the window by the header.
        header.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };

        // Escape acts like the close glyph and is ignored the same way while busy.
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape && !busy) Close(); };

        // Only now, with body and buttons already in the tree, is the first page filled in.
        if (mode == Mode.Setup) Welcome(); else ConfirmUninstall();
    }

    // MARK: Pages

    private void Welcome()
    {
        var fresh = installed is null;
        // The same version already installed reads as a reinstall and a different one as an
        // update; with nothing installed it's a plain install.
        var action = !fresh
            ? (installed.Version == Installer.Version ? Loc.L("Reinstall Hangshot", "Reinstalar Hangshot", "Réinstaller Hangshot") : Loc.L("Update Hangshot", "Actualizar Hangshot", "Mettre à jour Hangshot"))
            : Loc.L("Install Hangshot", "Instalar Hangshot", "Installer Hangshot");
        // An update names both the installed version and the new one.
        var what = !fresh
            ? Loc.L($"Version {installed.Version} is installed. This puts version {Installer.Version} in its place and keeps your settings and captures.", $"La versión {installed.Version} está instalada. Esto la sustituye por la versión {Installer.Version} y conserva tus ajustes y capturas.", $"La version {installed.Version} est installée. Elle sera remplacée par la version {Installer.Version}, en gardant vos réglages et captures.")
            : Loc.L("Every screenshot and recording you take hangs on a line at the top of your screen. Out of sight, always within reach.", "Cada captura y grabación que hagas se cuelga en un tendedero arriba de tu pantalla. Fuera de la vista, siempre a mano.", "Chaque capture et enregistrement que vous faites s’accroche à une corde en haut de votre écran. Hors de vue, toujours à portée.");

        Page(action, what);

        // Fresh install: show where it goes, with a way to change it. Updates keep their folder.
        if (fresh)
        {
            // Top margin reuses Radius (18) as spacing above the row.
            var folderRow = new Grid { Margin = new Thickness(0, Radius, 0, 0) };
            folderRow.ColumnDefinitions.Add(new ColumnDefinition());
            // The first column takes the remaining width for the path; the second fits the Change
            // button.
            folderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var pick = new StackPanel();
            pick.Children.Add(Label(Loc.L("Install to", "Instalar en", "Installer dans"), 13, FontWeights.SemiBold, Text));
            // Keeps a reference so the Change handler can update the shown path.
            var path = Label(folder, 12.5, FontWeights.Normal, Subtle);
            path.TextTrimming = TextTrimming.CharacterEllipsis;
            pick.Children.Add(path);
            folderRow.Children.Add(pick);

            var change = Button(Loc.L("Change…", "Cambiar…", "Modifier…"), primary: false, click: () =>
            {
                Microsoft.Win32.OpenFolderDialog dialog = new()
                {
                    Title = Loc.L("Choose where to install", "Elige dónde instalar", "Choisissez où installer"),
                };
                // Cancelling the dialog leaves the folder as it was.
                if (dialog.ShowDialog(this) != true) return;
                // They pick a parent folder; Hangshot gets its own directory inside it, the
                // way an installer would, so the app never lands loose in someone's Documents.
                folder = System.IO.Path.Combine(dialog.FolderName, "Hangshot");
                // Only the label is updated here; the new folder reaches Installer.Install through
                // the field.
                path.Text = folder;
            });
            change.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(change, 1);
            folderRow.Children.Add(change);

            body.Children.Add(folderRow);
        }

        // Cancel closes directly: no work has started yet, so busy is still false.
        Buttons(Button(Loc.L("Cancel", "Cancelar", "Annuler"), primary: false, click: Close),
                Button(Loc.L("Next", "Siguiente", "Suivant"), primary: true, click: Choices));
    }

    private void Choices()
    {
        // Each Option starts from its field's current value, so coming back here shows what was
        // chosen before.
        Page(Loc.L("A few choices", "Unas cuantas opciones", "Quelques choix"), Loc.L("You can change these later in Settings.", "Puedes cambiarlas luego en la configuración.", "Vous pourrez les changer plus tard dans les paramètres."));

        body.Children.Add(new Border { Height = 10 });
        body.Children.Add(Option(Loc.L("Add to the Start menu", "Añadir al menú Inicio", "Ajouter au menu Démarrer"), null, startMenu, v => startMenu = v));
        body.Children.Add(Option(Loc.L("Add a shortcut to the desktop", "Añadir un acceso directo al escritorio", "Ajouter un raccourci sur le Bureau"), null, desktop, v => desktop = v));
        body.Children.Add(Option(Loc.L("Open when I sign in to Windows", "Abrir al iniciar sesión en Windows", "Ouvrir à l’ouverture de session Windows"), Loc.L("So your captures always have somewhere to hang.", "Para que tus capturas siempre tengan dónde colgarse.", "Pour que vos captures aient toujours où s’accrocher."), signIn, v => signIn = v));

        var note = Label(Loc.L("By installing, you agree to the ", "Al instalar, aceptas la ", "En installant, vous acceptez la "), 12, FontWeights.Normal, Subtle);
        note.Margin = new Thickness(0, 16, 0, 0);
        // The link is added as an inline after the note text, with a period after it, so it reads
        // as one sentence.
        var link = new Hyperlink(new Run(Loc.L("Hangshot license", "licencia de Hangshot", "licence de Hangshot"))) { Foreground = Accent, Cursor = System.Windows.Input.Cursors.Hand };
        link.Click += (_, _) => Legal.Show();
        note.Inlines.Add(link);
        note.Inlines.Add(".");
        body.Children.Add(note);

        // The Install button's label follows whether a copy is already installed.
        Buttons(Button(Loc.L("Back", "Atrás", "Retour"), primary: false, click: Welcome),
                Button(installed is null ? Loc.L("Install", "Instalar", "Installer") : Loc.L("Update", "Actualizar", "Mettre à jour"), primary: true, click: Install));
    }

    /// <summary>
    /// async void because it runs as a click action that nothing awaits; every exception is caught
    /// inside so none escape.
    /// </summary>
    private async void Install()
    {
        // Progress clears the buttons, so from here the only ways out are the close glyph and
        // Escape, both blocked by busy.
        var update = Progress(Loc.L("Installing…", "Instalando…", "Installation…"), Loc.L("Putting Hangshot in place.", "Colocando Hangshot.", "Mise en place de Hangshot."));
        busy = true;
        try
        {
            // The Progress<double> is created on the UI thread, so its reports are posted back to
            // that thread and the callback can set the bar's width directly.
            await Installer.Install(new Installer.Options(folder, startMenu, desktop, signIn), new Progress<double>(update));
            // Cleared before the next page on both paths, so the result and failure pages can be
            // closed.
            busy = false;
            Done();
        }
        catch (Exception ex)
        {
            busy = false;
            Log.Write($"Install failed: {ex}");
            // Access-denied errors get a hint to pick a folder inside the user's own folder;
            // anything else shows the exception's own message. Back returns to Choices with the
            // fields as they were.
            Failed(Loc.L("Hangshot couldn't be installed", "No se pudo instalar Hangshot", "Hangshot n’a pas pu être installé"), ex is UnauthorizedAccessException ? Loc.L("That folder needs administrator rights. Go back and choose a folder in your own user folder.", "Esa carpeta necesita permisos de administrador. Vuelve y elige una carpeta dentro de tu carpeta de usuario.", "Ce dossier nécessite des droits d’administrateur. Revenez en arrière et choisissez un dossier dans votre dossier utilisateur.") : ex.Message, Choices);
        }
    }

    private void Done()
    {
        Page(Loc.L("Hangshot is ready", "Hangshot está listo", "Hangshot est prêt"), Loc.L("It lives in the corner of the taskbar. Take a screenshot and watch it hang, or rest the pointer at the top of the screen to bring the line down.", "Vive en la esquina de la barra de tareas. Haz una captura y mira cómo se cuelga, o apoya el puntero arriba de la pantalla para bajar el tendedero.", "Il se trouve dans le coin de la barre des tâches. Faites une capture et regardez-la s’accrocher, ou posez le pointeur en haut de l’écran pour faire descendre la corde."), check: true);
        body.Children.Add(new Border { Height = 8 });
        // openWhenDone starts true, so the app opens unless the user turns this off.
        body.Children.Add(Option(Loc.L("Open Hangshot now", "Abrir Hangshot ahora", "Ouvrir Hangshot maintenant"), null, openWhenDone, v => openWhenDone = v));
        Buttons(Button(Loc.L("Finish", "Terminar", "Terminer"), primary: true, click: () =>
        {
            // Hidden first so the window disappears at once while the launch runs.
            Hide();
            if (openWhenDone)
                // Launch off the UI thread, then close the dialog once the launch has run.
                System.Threading.Tasks.Task.Run(() => Installer.Launch(folder)).ContinueWith(_ => Dispatcher.Invoke(Close));
            else Close();
        }));
    }

    private void ConfirmUninstall()
    {
        Page(Loc.L("Uninstall Hangshot?", "¿Desinstalar Hangshot?", "Désinstaller Hangshot ?"), Loc.L("Hangshot will close, and your Windows screenshot setting goes back to how it was before.", "Hangshot se cerrará, y tu ajuste de capturas de Windows vuelve a como estaba antes.", "Hangshot va se fermer, et votre réglage de captures Windows reviendra à son état d’avant."));
        body.Children.Add(new Border { Height = 10 });
        // Counted when the page is built; the keep-captures row only appears when there is
        // something to keep.
        var held = Installer.HeldCaptures();
        if (held > 0)
            body.Children.Add(Option(Loc.L("Keep my captures", "Conservar mis capturas", "Garder mes captures"), Loc.L($"Moves the {held} captures Hangshot is holding to Pictures, Screenshots.", $"Mueve las {held} capturas que guarda Hangshot a Imágenes, Capturas de pantalla.", $"Déplace les {held} captures gardées par Hangshot dans Images, Captures d’écran."), keepCaptures, v => keepCaptures = v));
        body.Children.Add(Option(Loc.L("Also remove my settings", "Eliminar también mis ajustes", "Supprimer aussi mes réglages"), Loc.L("Leave this off to pick up where you left off if you install it again.", "Déjalo desactivado para seguir donde lo dejaste si lo vuelves a instalar.", "Laissez désactivé pour reprendre là où vous en étiez si vous le réinstallez."), removeSettings, v => removeSettings = v));
        Buttons(Button(Loc.L("Cancel", "Cancelar", "Annuler"), primary: false, click: Close),
                Button(Loc.L("Uninstall", "Desinstalar", "Désinstaller"), primary: true, click: Uninstall));
    }

    private async void Uninstall()
    {
        var update = Progress(Loc.L("Uninstalling…", "Desinstalando…", "Désinstallation…"), Loc.L("Removing Hangshot.", "Eliminando Hangshot.", "Suppression de Hangshot."));
        busy = true;
        try
        {
            // The count is taken again here, so keepCaptures, which stays true when its row was
            // hidden, only asks for a move when captures are actually held.
            await Installer.Uninstall(new Installer.RemoveOptions(keepCaptures && Installer.HeldCaptures() > 0, removeSettings), new Progress<double>(update));
            busy = false;
            Page(Loc.L("Hangshot has been removed", "Hangshot se ha eliminado", "Hangshot a été supprimé"), Loc.L("Your Windows screenshot setting is back to how it was. Thanks for giving Hangshot a try.", "Tu ajuste de capturas de Windows ha vuelto a como estaba. Gracias por probar Hangshot.", "Votre réglage de captures Windows est revenu à son état d’origine. Merci d’avoir essayé Hangshot."), check: true);
            Buttons(Button(Loc.L("Close", "Cerrar", "Fermer"), primary: true, click: Close));
        }
        catch (Exception ex)
        {
            busy = false;
            Log.Write($"Uninstall failed: {ex}");
            // Back returns to the confirmation page, which rebuilds from the current field values.
            Failed(Loc.L("Hangshot couldn't be fully removed", "No se pudo eliminar Hangshot por completo", "Hangshot n’a pas pu être entièrement supprimé"), ex.Message, ConfirmUninstall);
        }
    }

    // MARK: Parts

    private void Page(string title, string text, bool check = false)
    {
        // Only the body is cleared; each caller sets the button row itself afterwards.
        body.Children.Clear();
        if (check)
        {
            // A green badge with the mark pops in over the finished install, so the page
            // lands with something instead of plain text. Pivoted from its own middle so the
            // scale grows it in place rather than from the top-left corner.
            Grid badge = new()
            {
                Width = 44,
                Height = 44,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, ShadowRoom),
            };
            badge.Children.Add(new Ellipse { Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94)) });
            badge.Children.Add(new Path
            {
                Data = Geometry.Parse("M 13,23 L 19.5,29.5 L 31,16"),
                Stroke = Brushes.White, StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            });
            // The transform's center 22,22 is half the badge's 44 size. It starts at 0.6 scale,
            // and one animation drives both X and Y so the badge stays round.
            badge.RenderTransform = new ScaleTransform(0.6, 0.6, 22, 22);
            // BackEase with amplitude 0.5 overshoots a little past 1 before settling.
            DoubleAnimation grow = new(0.6, 1, TimeSpan.FromSeconds(0.35)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 } };
            badge.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            badge.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            body.Children.Add(badge);
        }
        // Title at 22 and subtitle at 13.5 with a 20 line height, both wrapping through Label.
        body.Children.Add(Label(title, 22, FontWeights.SemiBold, Text));
        var sub = Label(text, 13.5, FontWeights.Normal, Subtle);
        sub.Margin = new Thickness(0, 8, 0, 0);
        sub.LineHeight = 20;
        body.Children.Add(sub);
        // Each page fades in instead of replacing the last with a hard cut.
        body.Opacity = 0;
        // From 0 each time, as the last page's held animation would otherwise keep it at 1.
        body.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.2)));
    }

    private void Failed(string title, string message, Action back)
    {
        // The error shows as a plain page, with Back leading to whichever page the caller passes
        // in.
        Page(title, message);
        Buttons(Button(Loc.L("Back", "Atrás", "Retour"), primary: false, click: back), Button(Loc.L("Close", "Cerrar", "Fermer"), primary: true, click: Close));
    }

    private Action<double> Progress(string title, string text)
    {
        Page(title, text);
        // A quiet gradient bar. The fill's width is the track's width times the fraction,
        // clamped to the track.
        Border track = new()
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 22, 0, 0),
            Background = new SolidColorBrush(dark ? Color.FromArgb(48, 255, 255, 255) : Color.FromArgb(22, 0, 0, 0)),
        };
        // Starts at zero width and is sized only by the returned callback.
        Border fill = new()
        {
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 0,
            Background = new LinearGradientBrush(Color.FromRgb(91, 108, 245), Color.FromRgb(139, 92, 246), 0),
        };
        track.Child = fill;
        body.Children.Add(track);
        buttons.Children.Clear(); // nothing to do while it runs
        // Example: in a 480-wide track (552 card minus 36 margins on each side), a report of 0.25
        // sets 120, and a report of 1.3 clamps to a full 480. Before the track is laid out
        // ActualWidth is 0, so the fill stays empty.
        return fraction => fill.Width = Math.Max(0, track.ActualWidth * Math.Clamp(fraction, 0, 1));
    }

    private void Buttons(params UIElement[] list)
    {
        buttons.Children.Clear();
        // Added in the given order, so the last one, the primary action at each call site, lands
        // rightmost.
        foreach (var b in list) buttons.Children.Add(b);
    }

    /// <summary>
    /// Every label wraps, so long translations flow onto extra lines instead of being cut off at
    /// the card's edge.
    /// </summary>
    private TextBlock Label(string text, double size, FontWeight weight, Brush brush) =>
        new() { Text = text, FontFamily = Theme.Font, FontSize = size, FontWeight = weight, Foreground = brush, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// A Border drawn as a button: the primary one uses the same blue-to-violet gradient as the
    /// progress fill with white semibold text; the other gets a faint tint and the theme's text
    /// color.
    /// </summary>
    private Border Button(string text, bool primary, Action click)
    {
        var border = new Border
        {
            Background = primary
                ? new LinearGradientBrush(Color.FromRgb(91, 108, 245), Color.FromRgb(139, 92, 246), 0)
                : new SolidColorBrush(dark ? Color.FromArgb(38, 255, 255, 255) : Color.FromArgb(18, 0, 0, 0)),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(20, 8, 20, 9),
            Margin = new Thickness(10, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = text, FontFamily = Theme.Font, FontSize = 13.5, FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal, Foreground = primary ? Brushes.White : Text },
        };
        // Hover feedback dims the whole button.
        border.MouseEnter += (_, _) => border.Opacity = 0.88;
        border.MouseLeave += (_, _) => border.Opacity = 1;
        border.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // The action runs on release over the button; both events are marked handled so they don't
        // bubble further.
        border.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return border;
    }

    // A row with a title, an optional description, and a toggle switch.
    private UIElement Option(string title, string description, bool on, Action<bool> changed)
    {
        // The transparent background makes the whole row hit-testable, gaps included, so a click
        // anywhere across it toggles the switch.
        Grid row = new() { Margin = new Thickness(0, 8, 0, 8), Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel words = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        words.Children.Add(Label(title, 14, FontWeights.Normal, Text));
        if (description != null)
        {
            var d = Label(description, 12, FontWeights.Normal, Subtle);
            d.Margin = new Thickness(0, 2, 0, 0);
            words.Children.Add(d);
        }
        row.Children.Add(words);

        // At 0 the knob sits at the left of the 40-wide track; a shift of 20 moves it to the right
        // end.
        var knobShift = new TranslateTransform(on ? 20 : 0, 0);
        var knob = new Ellipse { Width = 12, Height = 12, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4, 0, 0, 0), RenderTransform = knobShift };
        var track = new Border { Width = 40, Height = 20, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = knob, VerticalAlignment = VerticalAlignment.Center };

        // A local function over on, track and knob, so the colors always match the current state
        // when it runs.
        void Paint()
        {
            track.Background = on ? Accent : Brushes.Transparent;
            track.BorderBrush = on ? Accent : Subtle;
            knob.Fill = on ? Brushes.White : Subtle;
        }
        Paint();
        Grid.SetColumn(track, 1);
        row.Children.Add(track);

        row.MouseLeftButtonDown += (_, e) => e.Handled = true;
        row.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // Flips the captured parameter in place, so each click toggles from the last state;
            // the caller's field is updated through changed.
            on = !on;
            Paint();
            // Animates from wherever the knob is now to the new end over 0.15 s.
            knobShift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(on ? 20 : 0, TimeSpan.FromSeconds(0.15)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            changed(on);
        };
        return row;
    }

    // The banner with the line of captures.
    private FrameworkElement Header()
    {
        // 552 is the card's inner width (580 minus twice ShadowRoom), so the banner fills it edge
        // to edge.
        Canvas canvas = new() { Width = 552, Height = 150, ClipToBounds = true };

        // Gradient backdrop.
        canvas.Background = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1),
            GradientStops = { new GradientStop(dark ? Color.FromRgb(42, 47, 74) : Color.FromRgb(201, 211, 255), 0), new GradientStop(dark ? Color.FromRgb(58, 44, 69) : Color.FromRgb(246, 217, 231), 1) },
        };

        // The line the captures hang from.
        PathFigure line = new() { StartPoint = new System.Windows.Point(-4, 22) };
        // The control point sits at the center x of 276, so the curve sags evenly to its lowest
        // point mid-banner.
        line.Segments.Add(new QuadraticBezierSegment(new System.Windows.Point(276, 46), new System.Windows.Point(556, 22), true));
        canvas.Children.Add(new Path { Data = new PathGeometry(new[] { line }), Stroke = new SolidColorBrush(Color.FromArgb(176, 112, 116, 152)), StrokeThickness = 1.4 });

        // One fill per tile, in the order of xs.
        Brush[] brushes =
        {
            new LinearGradientBrush(Color.FromRgb(123, 92, 214), Color.FromRgb(255, 138, 107), 90),
            new LinearGradientBrush(Color.FromRgb(43, 46, 64), Color.FromRgb(26, 27, 36), 90),
            new LinearGradientBrush(Color.FromRgb(250, 250, 252), Color.FromRgb(226, 229, 239), 90),
        };
        // Three tiles centered at 156, 276 and 396, 120 apart.
        double[] xs = { 156, 276, 396 };
        double[] tilts = { -3, 1, 4 };
        for (int i = 0; i < 3; i++)
        {
            // Hang each thumbnail off the line at its own x.
            double t = xs[i] / 552.0;
            // A quadratic curve with both ends at 22 and its control at 46 has y = 22 + 48t(1−t);
            // t is x over the banner width, and the final 2 nudges it down. Example: the middle
            // tile at 276 gives t = 0.5 and 22 + 12 + 2 = 36.
            double lineY = 22 + 48 * t * (1 - t) + 2;

            var tile = new System.Windows.Controls.Canvas { Width = 96, Height = 66 };
            Rectangle picture = new()
            {
                Width = 96, Height = 64, RadiusX = 9, RadiusY = 9,
                Fill = brushes[i],
                Stroke = new SolidColorBrush(Color.FromArgb(224, 255, 255, 255)), StrokeThickness = 3,
                Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 4, Direction = 270, Opacity = 0.25 },
            };
            tile.Children.Add(picture);
            // The peg: its left of 45 plus half its 6 width centers it at 48 on the 96-wide tile,
            // and a top of -8 raises it above the tile so it overlaps the line.
            Rectangle clip = new() { Width = 6, Height = 16, RadiusX = 2, RadiusY = 2, Fill = new LinearGradientBrush(Color.FromRgb(184, 184, 184), Color.FromRgb(240, 240, 240), 0) };
            Canvas.SetLeft(clip, 45);
            Canvas.SetTop(clip, -8);
            tile.Children.Add(clip);

            // Rock on the clip like a real peg.
            RotateTransform swing = new(tilts[i], 48, 0);
            // The rotation pivots at 48,0, the tile's top center under the peg. Each tile rocks 2
            // degrees either side of its own tilt, and each one-way swing takes 1.6, 1.85 or 2.1
            // s, so the three drift out of step.
            tile.RenderTransform = swing;
            swing.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(tilts[i] - 2, tilts[i] + 2, TimeSpan.FromSeconds(1.6 + 0.25 * i)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });

            // Offset by half the 96 width so the tile centers on its x.
            Canvas.SetLeft(tile, xs[i] - 48);
            Canvas.SetTop(tile, lineY + 4);
            canvas.Children.Add(tile);
        }

        return canvas;
    }

    /// <summary>
    /// Static and shared; the toggle switches and the license link both use it.
    /// </summary>
    private static readonly SolidColorBrush Accent = new(Color.FromRgb(91, 108, 245));
}
